using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Identity;
using PelviTro.Domain.Tenancy;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Creates a tenant from the platform layer: owner, tenant (trial or active), its first clinic,
/// the open subscription on the chosen plan and the clinic's first Admin user with a one-time
/// password. Each act is written to the platform audit.
/// </summary>
public sealed class EfPlatformProvisioning(
    PelviTroDbContext db,
    TimeProvider clock,
    IPasswordHasher hasher,
    IPlatformAudit audit,
    AuditActor auditActor) : IPlatformProvisioning
{
    /// <summary>The role key of a clinic's first user.</summary>
    private const string AdminRole = "admin";

    public async Task<ProvisionTenantResult> ProvisionAsync(
        ProvisionTenantInput input, string actor, Guid? platformUserId = null, CancellationToken ct = default)
    {
        var key = (input.PlanKey ?? string.Empty).Trim();
        var plan = await db.Plans.FirstOrDefaultAsync(p => p.Key == key, ct)
            ?? throw new InvalidOperationException($"plan '{key}' does not exist");

        var now = clock.GetUtcNow();
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        var owner = new Owner { Name = input.OwnerName.Trim() };
        // The fiscal preconfig is kept only when any of its fields was given.
        var preconfig = !string.IsNullOrWhiteSpace(input.VatNumber) || !string.IsNullOrWhiteSpace(input.FiscalNumber)
            || input.VatRegime != 0;
        var tenant = new Tenant
        {
            Name = input.TenantName.Trim(),
            OwnerId = owner.Id,
            Status = input.StartAsTrial ? TenantStatus.Trial : TenantStatus.Active,
            TrialEndsOn = input.StartAsTrial ? today.AddDays(input.TrialDays) : null,
            CreatedAt = now,
            PreconfigEnabled = preconfig,
            PreconfigClinicLegalName = preconfig ? input.ClinicLegalName : null,
            PreconfigVatNumber = preconfig ? input.VatNumber : null,
            PreconfigFiscalNumber = preconfig ? input.FiscalNumber : null,
            PreconfigVatRegime = preconfig ? input.VatRegime : null,
        };
        var clinic = new Clinic
        {
            TenantId = tenant.Id,
            OwnerId = owner.Id,
            Name = input.ClinicName.Trim(),
            LegalName = string.IsNullOrWhiteSpace(input.ClinicLegalName) ? null : input.ClinicLegalName.Trim(),
        };
        var password = TemporaryPassword.New();
        var admin = new ClinicUser
        {
            ClinicId = clinic.Id,
            Username = input.AdminUsername.Trim(),
            DisplayName = input.AdminDisplayName.Trim(),
            RoleKey = AdminRole,
            PasswordHash = hasher.Hash(password),
            IsActive = true,
        };
        db.Owners.Add(owner);
        db.Tenants.Add(tenant);
        db.Clinics.Add(clinic);
        db.Subscriptions.Add(new Subscription
        {
            TenantId = tenant.Id,
            PlanId = plan.Id,
            Price = plan.MonthlyPrice,
            StartedOn = today,
            BillingCycle = string.IsNullOrWhiteSpace(input.BillingCycle) ? "monthly" : input.BillingCycle,
        });
        db.Users.Add(admin);

        // The audit write saves the whole tenant with it.
        var detail = input.StartAsTrial
            ? $"{tenant.Name} · {plan.Key} · trial → {tenant.TrialEndsOn:yyyy-MM-dd}"
            : $"{tenant.Name} · {plan.Key}";
        await audit.WriteAsync("tenant.created", tenant.Id, detail, actor, platformUserId, ct);
        return new ProvisionTenantResult(tenant.Id, clinic.Id, admin.Username, password);
    }

    public async Task<string> ResetClinicAdminPasswordAsync(Guid clinicId, CancellationToken ct = default)
    {
        var clinic = await db.Clinics.FirstOrDefaultAsync(c => c.Id == clinicId, ct)
            ?? throw new InvalidOperationException($"clinic {clinicId} does not exist");
        // Users are clinic-scoped and the platform has no current clinic, so the filter is lifted
        // and the deleted flag checked by hand.
        var admin = (await db.Users.IgnoreQueryFilters()
                .Where(u => u.ClinicId == clinicId && !u.IsDeleted && u.RoleKey == AdminRole)
                .ToListAsync(ct))
            .OrderBy(u => u.Username, StringComparer.Ordinal)
            .FirstOrDefault()
            ?? throw new InvalidOperationException($"clinic {clinicId} has no admin user");
        var password = TemporaryPassword.New();
        admin.PasswordHash = hasher.Hash(password);
        await audit.WriteAsync("tenant.admin-password-reset", clinic.TenantId, $"{clinic.Name}: {admin.Username}", auditActor.Name, null, ct);
        return password;
    }
}
