using PelviTro.Domain.Lab;
using PelviTro.Domain.Patients;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Dev/demo seed: lab orders at each step of the workflow. Runs after the patient seed; a patient
/// that is not there is skipped. Idempotent — does nothing once any lab case exists.
/// </summary>
public static class LabCaseSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        if (db.LabCases.Any()) return;

        var now = DateTimeOffset.UtcNow;
        // (patient code seq, description, vendor, status, cost, days since sent; null = not sent)
        (int Seq, string What, string Vendor, LabCaseStatus Status, decimal Cost, int? SentDaysAgo)[] plan =
        [
            (2, "Kurorë metal-qeramikë · 11", "Dental Ceram", LabCaseStatus.InProgress, 120m, 3),
            (3, "Kurorë zirkoni · 26", "ProLab", LabCaseStatus.Received, 180m, 9),
            (5, "Urë 3 njësi · 45-47", "Dental Ceram", LabCaseStatus.Sent, 360m, 1),
            (4, "Pllakë nate", "ProLab", LabCaseStatus.Draft, 60m, null),
        ];

        foreach (var (seq, what, vendor, status, cost, sent) in plan)
        {
            var patient = db.Patients.FirstOrDefault(p => p.Code == PatientCode.From(seq));
            if (patient is null) continue;
            db.LabCases.Add(new LabCase
            {
                PatientId = patient.Id,
                Description = what,
                Vendor = vendor,
                Status = status,
                Cost = cost,
                SentAt = sent is { } d ? now.AddDays(-d) : null,
            });
        }
        db.SaveChanges();
    }
}
