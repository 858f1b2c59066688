using PelviTro.Application.Abstractions;

namespace PelviTro.Infrastructure.Persistence;

public static class DemoSeed
{
    public static void SeedClinicalDemo(PelviTroDbContext db, IPasswordHasher hasher, string filesDir)
    {
        // The order matters: later seeds read rows made by earlier ones, such as patients before
        // appointments and charts, and locations before MaterialSeed.AssignLocations.
        UserSeed.Seed(db, hasher);
        ClinicSettingsSeed.Seed(db);
        BankAccountSeed.Seed(db);
        ServiceCatalogSeed.Seed(db);
        BillToCompanySeed.Seed(db);
        PatientSeed.Seed(db);
        MedicalHistorySeed.Seed(db);
        HouseholdSeed.Seed(db);
        AppointmentSeed.Seed(db);
        ReportsDemoSeed.Seed(db);
        MaterialSeed.Seed(db);
        LabCaseSeed.Seed(db);
        CommsSeed.Seed(db);
        CashboxSeed.Seed(db);
        AuditSeed.Seed(db);
        ExpenseSeed.Seed(db);
        RecallSeed.Seed(db);
        PrescriptionSeed.Seed(db);
        LocationSeed.Seed(db);
        SchedulingSeed.Seed(db, hasher);
        MaterialSeed.AssignLocations(db);
        WaitlistSeed.Seed(db);
        NoteTemplateSeed.Seed(db);
        PatientFileSeed.Seed(db, filesDir);
        VisitHistorySeed.Seed(db);
        // The chart runs last and needs the patient "Elira" seeded by PatientSeed.
        ChartDemoSeed.Seed(db);
    }

    // Seeds the FULL demo world: the clinical data for the first clinic, then the platform
    // registry with the equivalent second one. Opening that second clinic shows real
    // records, so the co-working demo never falls back to showing another clinic's data. The
    // clinical seed is unchanged in its entirety, which is exactly why this is a separate call
    // rather than a mode flag; the single-clinic model and its tests keep their one thing seeded.
    public static void SeedAll(PelviTroDbContext db, IPasswordHasher hasher, string filesDir)
    {
        // Platform seeding runs only after the clinical data for the first clinic is in place.
        SeedClinicalDemo(db, hasher, filesDir);
        PlatformSeed.Seed(db);
        PlatformUserSeed.Seed(db, hasher); // independent of SeedClinicalDemo's UserSeed (it no-ops on a present table)
    }
}
