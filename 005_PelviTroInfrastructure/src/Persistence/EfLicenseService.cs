/*
 * Issues, activates, renews and revokes clinic license grants, and produces signed entitlement
 * blobs for them. IssueAsync stores only a SHA-256 hash of a random activation code, so
 * ActivateAsync must be given the exact code to find the grant. Activate, Renew and
 * CurrentBlobFileAsync all go through SignAndStampAsync, which builds the payload from the
 * tenant's status, modules and open plan and moves the grant's ValidUntil forward.
 * SignAndStampAsync only changes the tracked grant, so each of those callers saves afterwards.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Identity;
using PelviTro.Domain.Licensing;
using PelviTro.Domain.Tenancy;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Online-side entitlement issuance. Activate, Renew and CurrentBlobFileAsync sign a
/// payload under the online server's ILicenseSigningKey. Trial tenants get fourteen-day
/// leases, everyone else ninety; lapsed licenses resume on the next renewal because
/// ValidUntil re-extends from now.
/// </summary>
public sealed class EfLicenseService(
    PelviTroDbContext db,
    TimeProvider clock,
    IPlatformAudit audit,
    ILicenseSigningKey signingKey) : ILicenseService
{
    private const int OnpremLeaseDays = 90;
    private const int TrialLeaseDays = 14;

    /// <summary>Mints a fresh grant for the clinic and returns its activation code.</summary>
    public async Task<string> IssueAsync(
        Guid clinicId,
        string actor,
        Guid? platformUserId = null,
        CancellationToken ct = default)
    {
        // Throws for an unknown clinic or a clinic without a tenant. It does not return null for
        // them.
        var clinic = await db.Clinics.FirstOrDefaultAsync(c => c.Id == clinicId, ct)
            ?? throw new InvalidOperationException($"clinic {clinicId} does not exist");
        if (clinic.TenantId == Guid.Empty)
        {
            throw new InvalidOperationException($"clinic {clinicId} has no tenant");
        }
        var now = clock.GetUtcNow();
        var code = GenerateCode();
        // ValidUntil starts at the 90-day lease whatever the tenant's status. GraceDays is set to
        // the 14-day value, and later payloads copy that value. Only the hash is kept, so the
        // returned code cannot be recovered later.
        db.LicenseGrants.Add(new LicenseGrant
        {
            TenantId = clinic.TenantId, ClinicId = clinicId, KeyHash = Hash(code), IssuedById = platformUserId,
            IssuedAt = now, ValidUntil = now.AddDays(OnpremLeaseDays),
            GraceDays = TrialLeaseDays, Revoked = false, LastRenewedAt = null,
        });
        await audit.WriteAsync("license.issued", clinic.TenantId, $"clinic {clinicId}", actor, platformUserId, ct);
        return code;
    }

    public async Task<string?> ActivateAsync(string code, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }
        // Only surrounding whitespace is removed before hashing. The hash covers case and the
        // dashes, so "abcd-…" or a code without dashes will not match.
        var hash = Hash(code.Trim());
        var grant = await db.LicenseGrants.FirstOrDefaultAsync(g => g.KeyHash == hash && !g.Revoked, ct);
        if (grant is null)
        {
            return null;
        }
        var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.Id == grant.TenantId, ct);
        if (tenant is null || tenant.Status == TenantStatus.Churned)
        {
            return null;
        }
        // Passing stampIssuedAt true resets IssuedAt to now. That makes this grant the newest one
        // for LatestGrantAsync.
        var blob = await SignAndStampAsync(grant, tenant, stampIssuedAt: true, ct);
        await db.SaveChangesAsync(ct);
        return blob;
    }

    public async Task<string?> RenewAsync(Guid clinicId, CancellationToken ct = default)
    {
        // Uses the newest non-revoked grant even if it was never activated. Renewing it sets
        // LastRenewedAt, so afterwards CurrentBlobFileAsync also accepts it.
        var grant = await LatestGrantAsync(clinicId, activatedOnly: false, ct);
        if (grant is null)
        {
            return null;
        }
        var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.Id == grant.TenantId, ct);
        if (tenant is null || tenant.Status == TenantStatus.Churned)
        {
            return null;
        }
        var blob = await SignAndStampAsync(grant, tenant, stampIssuedAt: false, ct);
        await db.SaveChangesAsync(ct);
        return blob;
    }

    public async Task RevokeAsync(
        Guid grantId,
        string actor,
        Guid? platformUserId = null,
        CancellationToken ct = default)
    {
        var grant = await db.LicenseGrants.FirstOrDefaultAsync(g => g.Id == grantId, ct);
        // An unknown grant id is ignored without an audit entry.
        if (grant is null)
        {
            return;
        }
        grant.Revoked = true;
        await audit.WriteAsync("license.revoked", grant.TenantId, $"grant {grantId}", actor, platformUserId, ct);
    }

    public async Task<string?> CurrentBlobFileAsync(Guid clinicId, CancellationToken ct = default)
    {
        // Only grants that already carry LastRenewedAt qualify. Each call signs a fresh blob and
        // extends ValidUntil, just as a renewal does.
        var grant = await LatestGrantAsync(clinicId, activatedOnly: true, ct);
        if (grant is null)
        {
            return null;
        }
        var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.Id == grant.TenantId, ct);
        if (tenant is null || tenant.Status == TenantStatus.Churned)
        {
            return null;
        }
        var blob = await SignAndStampAsync(grant, tenant, stampIssuedAt: false, ct);
        await db.SaveChangesAsync(ct);
        return blob;
    }

    private async Task<string> SignAndStampAsync(
        LicenseGrant grant, Tenant tenant, bool stampIssuedAt, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        // For a trial tenant, ValidUntil becomes now + 14 days; for any other status it becomes
        // now + 90 days. The value is recomputed from now on every call, so a lapsed grant becomes
        // current again.
        var lease = tenant.Status == TenantStatus.Trial ? TrialLeaseDays : OnpremLeaseDays;
        var validUntil = now.AddDays(lease);
        var modules = GrantedModules(tenant);
        var planKey = await PlanKeyAsync(tenant.Id, ct);
        var blob = LicenseCodec.Sign(
            new LicensePayload(tenant.Id, grant.ClinicId, planKey, modules, now, validUntil, grant.GraceDays),
            signingKey.PrivateKeyPem);
        if (stampIssuedAt)
        {
            grant.IssuedAt = now;
        }
        // These changes are only tracked here; the caller's SaveChangesAsync persists them.
        grant.ValidUntil = validUntil;
        grant.LastRenewedAt = now;
        return blob;
    }

    /// <summary>All permission modules minus the ones the platform disabled for the tenant.</summary>
    private static string[] GrantedModules(Tenant tenant)
    {
        // Matching is ordinal and case-sensitive after trimming. For example, "Billing, Reports"
        // disables exactly "Billing" and "Reports", but not "billing".
        var disabled = SplitCsv(tenant.PlatformDisabledModules);
        return PermissionModules.All.Where(m => !disabled.Contains(m)).ToArray();
    }

    private async Task<string> PlanKeyAsync(Guid tenantId, CancellationToken ct)
    {
        // Takes an open subscription, meaning one whose EndedOn is null. If there is none, or its
        // plan row is missing, the plan key is an empty string.
        var open = await db.Subscriptions.FirstOrDefaultAsync(s => s.TenantId == tenantId && s.EndedOn == null, ct);
        if (open is null)
        {
            return string.Empty;
        }
        var plan = await db.Plans.FirstOrDefaultAsync(p => p.Id == open.PlanId, ct);
        return plan?.Key ?? string.Empty;
    }

    private async Task<LicenseGrant?> LatestGrantAsync(Guid clinicId, bool activatedOnly, CancellationToken ct)
    {
        // Loads every non-revoked grant for the clinic, then filters and orders them in memory.
        var grants = await db.LicenseGrants
            .Where(g => g.ClinicId == clinicId && !g.Revoked)
            .ToListAsync(ct);
        // With activatedOnly false, every loaded grant passes the filter. When grants share an
        // IssuedAt, the query sets no order among them.
        return grants.Where(g => !activatedOnly || g.LastRenewedAt is not null)
            .OrderByDescending(g => g.IssuedAt)
            .FirstOrDefault();
    }

    private static HashSet<string> SplitCsv(string csv) =>
        string.IsNullOrWhiteSpace(csv)
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(
                csv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
                StringComparer.Ordinal);

    private static string Hash(string raw) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));

    /// <summary>No ambiguous glyphs (0/O, 1/I) — codes are typed by hand.</summary>
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// <summary>16 chars grouped 4-4-4-4 so the code is readable aloud.</summary>
    private static string GenerateCode()
    {
        var chars = new char[16];
        for (var i = 0; i < chars.Length; i++)
        {
            // GetInt32 gives a uniform index into the 31-symbol alphabet, so a code has 31^16
            // possible values.
            chars[i] = CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)];
        }
        var raw = new string(chars);
        // Adds a dash after every fourth character, giving 19 characters such as
        // XXXX-XXXX-XXXX-XXXX. The dashes are part of the hashed code.
        return $"{raw[..4]}-{raw[4..8]}-{raw[8..12]}-{raw[12..]}";
    }
}
