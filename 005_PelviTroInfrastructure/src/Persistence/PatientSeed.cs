/*
 * Adds six demo patients to an empty patient table, building each through New, which sets the
 * fields, assigns a code from a sequence number, marks the patient active and refreshes its search
 * key. The prescription and file seeds in this folder look these rows up by first name and skip
 * any patient they cannot find.
 */
using PelviTro.Domain.Patients;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>Idempotent, realistic demo patients (only when the table is empty). Albanian-region names/IDs.</summary>
public static class PatientSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        // Any existing patient, seeded or real, stops the whole seed.
        if (db.Patients.Any()) return;

        // The last argument, 1 to 6 in list order, is the only input to each patient's code, so
        // reordering rows changes which code each patient receives.
        var seed = new[]
        {
            New("Arta",   "Krasniqi", Gender.Female, new DateOnly(1989, 3, 12),  "+383 44 123 456", "1234567890", "Penicilinë",   0m,                  new DateOnly(2026, 6, 20), 1),
            New("Driton", "Hoxha",    Gender.Male,   new DateOnly(1975, 11, 2),  "+383 44 234 567", "2345678901", null,            120.00m,            new DateOnly(2026, 6, 18), 2),
            New("Elira",  "Berisha",  Gender.Female, new DateOnly(1996, 7, 21),  "+383 45 345 678", "3456789012", "Lateks",       0m,                  new DateOnly(2026, 5, 30), 3),
            New("Vlora",  "Gashi",    Gender.Female, new DateOnly(2001, 1, 9),   "+383 44 456 789", "4567890123", null,            45.50m,             new DateOnly(2026, 6, 25), 4),
            New("Blerim", "Rama",     Gender.Male,   new DateOnly(1968, 9, 15),  "+383 49 567 890", "5678901234", "Aspirinë",     380.00m,            new DateOnly(2026, 4, 10), 5),
            // Duplicate of #1 with the same phone written differently — data-quality flag for merge review.
            New("Arta",   "Krasniqi", Gender.Female, new DateOnly(1989, 3, 12),  "+38344123456",   "1234567890", null,            0m,                  new DateOnly(2026, 2, 2),  6),
        };

        db.Patients.AddRange(seed);
        db.SaveChanges();
    }

    /// <summary>
    /// Balance and allergies pass through unchecked. A zero balance and a null allergy list are
    /// both valid values here.
    /// </summary>
    private static Patient New(string first, string last, Gender gender, DateOnly dob, string phone,
        string nationalId, string? allergies, decimal balance, DateOnly lastVisit, int seq)
    {
        var p = new Patient
        {
            Code = PatientCode.From(seq),
            FirstName = first,
            LastName = last,
            Gender = gender,
            DateOfBirth = dob,
            Phone = phone,
            NationalId = nationalId,
            Allergies = allergies,
            Balance = balance,
            LastVisit = lastVisit,
            Status = PatientStatus.Active,
        };
        // Called only after every field is assigned, so whatever it derives reflects the final
        // values rather than defaults.
        p.RefreshSearchKey();
        return p;
    }
}
