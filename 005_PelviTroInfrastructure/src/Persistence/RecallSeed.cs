using Microsoft.EntityFrameworkCore;
using PelviTro.Domain.Recalls;

namespace PelviTro.Infrastructure.Persistence;

public static class RecallSeed
{
    /// <summary>Ensure a default recall rule (idempotent).</summary>
    public static RecallRule EnsureRule(PelviTroDbContext db)
    {
        var rule = db.RecallRules.FirstOrDefault();
        if (rule is not null) return rule;
        rule = new RecallRule { Name = "Kontroll 6-mujor", IntervalMonths = 6, Active = true };
        db.RecallRules.Add(rule);
        db.SaveChanges();
        return rule;
    }

    /// <summary>
    /// Demo recall rows (only when none exist): a spread of overdue / due /
    /// upcoming patients. Due dates are relative to today so the data
    /// always reads sensibly.
    /// </summary>
    public static void Seed(PelviTroDbContext db)
    {
        // Any existing recall row skips the whole seed, so partial demo data is never topped up.
        if (db.PatientRecalls.Any()) return;

        var patients = db.Patients.OrderBy(p => p.Code).ToList();
        if (patients.Count == 0) return;

        // Only reached when there are patients, so an empty database gets no default rule from
        // this path.
        var rule = EnsureRule(db);
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // due-by offsets relative to today: -34/-12 overdue, -3/0 due, +28 upcoming
        var dueOffsets = new[] { -34, -12, -3, 0, 28 };
        var now = DateTimeOffset.UtcNow;

        var rows = new List<PatientRecall>();
        // At most five rows: patients beyond the offsets get no recall, and fewer patients just
        // drop the later offsets.
        for (var i = 0; i < patients.Count && i < dueOffsets.Length; i++)
        {
            // Example: today 2024-03-10 with offset -34 gives a due date of 2024-02-05.
            var due = today.AddDays(dueOffsets[i]);
            var row = new PatientRecall
            {
                PatientId = patients[i].Id,
                RuleId = rule.Id,
                DueOn = due,
                LastVisit = due.AddMonths(-rule.IntervalMonths),
            };
            // Indexes 3 and 4 keep the default status and leave every timestamp null.
            switch (i)
            {
                case 0: // reminded, booked and converted
                    row.Status = RecallStatus.Converted;
                    // Timestamps run reminded, then booked, then converted, so each row keeps that
                    // order.
                    row.RemindedAt = now.AddDays(-20);
                    row.BookedAt = now.AddDays(-14);
                    row.ConvertedAt = now.AddDays(-7);
                    break;
                case 1: // booked
                    row.Status = RecallStatus.Booked;
                    row.RemindedAt = now.AddDays(-10);
                    row.BookedAt = now.AddDays(-3);
                    break;
                case 2: // reminded
                    row.Status = RecallStatus.Reminded;
                    row.RemindedAt = now.AddDays(-5);
                    break;
            }
            rows.Add(row);
        }
        db.PatientRecalls.AddRange(rows);
        db.SaveChanges();
    }
}
