/*
 * Adds three subscription plans, keyed solo, clinic and group, to an empty plan table.
 * PlatformSeed calls it and then loads each plan by Key with Single, so these keys must stay
 * present and unique.
 */
using PelviTro.Domain.Tenancy;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>Idempotent seed of the subscription plan catalog (only when the table is empty).</summary>
public static class PlanCatalogSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        // Any existing plan skips all three.
        if (db.Plans.Any()) return;

        db.Plans.AddRange(
            new Plan { Key = "solo",   DisplayName = "Solo",   MonthlyPrice = 49m, MaxClinics = 1,  MaxUsers = 1,
                IncludedModules = "patients,billing,scheduling,charting,prescriptions" },
            new Plan { Key = "clinic", DisplayName = "Clinic", MonthlyPrice = 99m, MaxClinics = 1,  MaxUsers = 10,
                IncludedModules = "patients,billing,scheduling,charting,prescriptions,inventory,lab,comms,reports,recalls" },
            new Plan { Key = "group",  DisplayName = "Group",  MonthlyPrice = 199m, MaxClinics = 10, MaxUsers = 50,
                IncludedModules = "patients,billing,scheduling,charting,prescriptions,inventory,lab,comms,reports,recalls,cashbox,expenses" });

        db.SaveChanges();
    }
}
