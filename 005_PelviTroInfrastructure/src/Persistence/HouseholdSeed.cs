using Microsoft.EntityFrameworkCore;
using PelviTro.Domain.Patients;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Dev/demo seed for the household feature. Runs after the patient seed so
/// patients #4 and #5 already exist; links them under a single
/// "Familja Rama" household and labels #4 as #5's child.
/// Idempotent — does nothing once any household exists.
/// </summary>
public static class HouseholdSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        if (db.Households.Any()) return;

        // Codes 5 and 4 are the patients the patient seed creates; if either is missing the seed
        // quietly does nothing.
        var blerim = db.Patients.FirstOrDefault(p => p.Code == PatientCode.From(5));
        var vlora = db.Patients.FirstOrDefault(p => p.Code == PatientCode.From(4));
        if (blerim is null || vlora is null) return;

        var family = new Household { Name = "Familja Rama" };
        db.Households.Add(family);
        // Saving first makes sure family.Id is set before the patients are linked to it.
        db.SaveChanges();

        blerim.HouseholdId = family.Id;
        vlora.HouseholdId = family.Id;
        // Vlora is recorded as Blerim's dependant through GuardianPatientId.
        vlora.GuardianPatientId = blerim.Id;
        db.SaveChanges();
    }
}
