using PelviTro.Domain.Tenancy;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>Idempotent seed of owners → tenants → clinics → home subscriptions (only when the table is empty).</summary>
public static class PlatformSeed
{
    /// <summary>The seeded <b>Prime Dental Group</b>'s first clinic — what the demo rows attach to.</summary>
    public static readonly Guid DemoClinic = Guid.Parse("11111111-1111-1111-1111-111111111111");

    /// <summary>
    /// Runs the full seed on a fresh database, then repairs clinics that have no tenant; if tenants
    /// already exist, it only repairs them.
    /// </summary>
    public static void Seed(PelviTroDbContext db)
    {
        if (db.Tenants.Any()) { BackfillOrphanClinics(db); return; }

        // Trial end dates and subscription start dates are both based on today's UTC date.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var now = DateTimeOffset.UtcNow;
        // The plans must exist before the Single lookups below. Single throws if a key is missing
        // or appears twice.
        PlanCatalogSeed.Seed(db);
        var solo = db.Plans.Single(p => p.Key == "solo");
        var clinic = db.Plans.Single(p => p.Key == "clinic");
        var group = db.Plans.Single(p => p.Key == "group");

        // The first clinic uses the fixed DemoClinic id that the demo rows attach to. Every other
        // clinic gets a new Version 7 GUID.
        SeedTenant(db, "Prime Dental Group", group, TenantStatus.Active, now, today, [DemoClinic, Guid.CreateVersion7(), Guid.CreateVersion7()]);
        SeedTenant(db, "Bardha Dent", solo, TenantStatus.Active, now, today, [Guid.CreateVersion7()]);
        SeedTenant(db, "Prishtina Ortho", clinic, TenantStatus.Trial, now, today, [Guid.CreateVersion7(), Guid.CreateVersion7()], trialEndsOn: today.AddDays(14));
        // Positional arguments: trialEndsOn = none, suspendedAt = now, then the reason.
        SeedTenant(db, "Peja Smile", solo, TenantStatus.Suspended, now, today, [Guid.CreateVersion7()], default, now, "non-payment");

        // One SaveChanges covers every owner, tenant, clinic and subscription.
        db.SaveChanges();
        // A clinic made before the registry (the first-run setup's) joins Prime Dental Group.
        BackfillOrphanClinics(db);
    }

    /// <summary>Creates a tenant (+ owner + N clinics + a home subscription). A pre-existing clinic with
    /// the same id is only re-pointed to the new owner and tenant.</summary>
    private static void SeedTenant(PelviTroDbContext db, string name, Plan plan, TenantStatus status,
        DateTimeOffset now, DateOnly today, Guid[] clinicIds, DateOnly? trialEndsOn = null, DateTimeOffset? suspendedAt = null, string? suspendReason = null)
    {
        // owner.Id is read right after the owner is created, so Owner must give itself an id on
        // construction instead of waiting for the database.
        var owner = new Owner { Name = name };
        db.Owners.Add(owner);
        var tenant = new Tenant { OwnerId = owner.Id, Name = name, Status = status, CreatedAt = now, TrialEndsOn = trialEndsOn, SuspendedAt = suspendedAt, SuspendReason = suspendReason };
        db.Tenants.Add(tenant);

        // A tenant with one clinic names it after the tenant. With several clinics, the names are
        // suffixed "— 1", "— 2", and so on.
        for (var i = 0; i < clinicIds.Length; i++)
        {
            // Lets a clinic that already exists under a fixed id be adopted instead of inserted
            // twice.
            var existing = db.Clinics.FirstOrDefault(c => c.Id == clinicIds[i]);
            if (existing is not null) { existing.OwnerId = owner.Id; existing.TenantId = tenant.Id; continue; }
            db.Clinics.Add(new Clinic { Id = clinicIds[i], OwnerId = owner.Id, TenantId = tenant.Id, Name = clinicIds.Length == 1 ? name : $"{name} — {i + 1}" });
        }

        // The subscription price is copied from the plan at seed time. Later changes to the plan's
        // price do not reach it.
        db.Subscriptions.Add(new Subscription
        {
            TenantId = tenant.Id, PlanId = plan.Id, Price = plan.MonthlyPrice, StartedOn = today, BillingCycle = "monthly",
        });
    }

    /// <summary>Self-heal for databases seeded before multi-tenancy: clinics without a tenant are attached
    /// to the existing <b>Prime Dental Group</b> tenant.</summary>
    private static void BackfillOrphanClinics(PelviTroDbContext db)
    {
        // A TenantId of Guid.Empty marks a clinic that was created before tenants existed.
        var orphans = db.Clinics.Where(c => c.TenantId == Guid.Empty).ToList();
        if (orphans.Count == 0) return;
        // If the named tenant is absent, orphans stay unassigned and nothing is saved.
        var tenant = db.Tenants.FirstOrDefault(t => t.Name == "Prime Dental Group");
        if (tenant is null) return;
        foreach (var c in orphans) c.TenantId = tenant.Id;
        db.SaveChanges();
    }
}
