using PelviTro.Domain.Charting;
using PelviTro.Domain.Clinical;
using PelviTro.Domain.Prescriptions;

namespace PelviTro.Infrastructure.Persistence;

/// A realistic visit record behind the first demo patients, seeded once per patient and
/// only while that patient has no completed visit yet (so re-runs are no-ops). It gives
/// the odontogram real, positional marks from completed visits and gives the demo's
/// draft prescriptions the visit they were pulled from: the visit history joins them
/// by VisitId, so without this a fresh database shows a visit card with no
/// prescription attached.
public static class VisitHistorySeed
{
    // The first practice's demo patients (first name matches); a row that doesn't
    // resolve on this database — a differently-seeded clinic — is simply skipped.
    private static readonly Demo[] Visits =
    [
        new Demo("Arta",
                 "Ekzaminim + higjienë. Karies në 36 (mezio-okluzal); mbushje kompozite në 46 (okluzale).",
                 [("36", ToothCondition.Caries, ToothSurface.Mesial | ToothSurface.Occlusal),
                  ("46", ToothCondition.Filling, ToothSurface.Occlusal)]),
        new Demo("Vlora",
                 "Kontroll rutinë. Mbushje kompozite në 16 (okluzale); kurorë metal-qeramikë në 26.",
                 [("16", ToothCondition.Filling, ToothSurface.Occlusal),
                  ("26", ToothCondition.Crown, ToothSurface.None)]),
        new Demo("Driton",
                 "Endodonti në 11. Kurorë e planifikuar.",
                 [("11", ToothCondition.Filling, ToothSurface.Occlusal)]),
    ];

    private sealed record Demo(string FirstName, string Note, (string Fdi, ToothCondition Condition, ToothSurface Surface)[] Chart);

    public static void Seed(PelviTroDbContext db)
    {
        // Chart sequence starts at 1 on every run and is shared across all demo patients seeded in
        // that run, so marks are ordered within it.
        long chartSeq = 1;

        // Visits are location-scoped; anchor this one on the deterministic first
        // location (the same database also holds synced visits of other locations).
        var anchorLocation = db.Locations.AsEnumerable()
            .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
            .Select(l => (Guid?)l.Id)
            .FirstOrDefault();

        foreach (var demo in Visits)
        {
            // Matches by first name only, so with several patients of the same first name
            // whichever the query returns first receives the history.
            var patient = db.Patients.FirstOrDefault(p => p.FirstName == demo.FirstName);
            if (patient is null) continue;
            if (db.VisitDrafts.Any(v => v.PatientId == patient.Id && v.Status == VisitStatus.Completed))
                continue; // already has history

            // Six days back puts the visit in the past so it shows as history rather than today's
            // visit.
            var when = DateTimeOffset.UtcNow.AddDays(-6);
            // Links the patient's lowest-numbered invoice if one exists; otherwise the visit has
            // no invoice.
            var invoiceId = db.Invoices.Where(i => i.PatientId == patient.Id)
                .OrderBy(i => i.Number).Select(i => (Guid?)i.Id).FirstOrDefault();

            var visit = new VisitDraft
            {
                PatientId = patient.Id,
                Notes = demo.Note,
                CartJson = "[]",
                BaselineSeq = 0,
                Status = VisitStatus.Completed,
                StartedAt = when,
                UpdatedAt = when,
                CompletedAt = when,
                InvoiceId = invoiceId,
                LocationId = anchorLocation,
            };
            db.VisitDrafts.Add(visit);
            // Saved per patient, so a failure later in the loop leaves earlier patients' visits in
            // place and the next run skips them.
            db.SaveChanges(); // allocates the visit id the marks and the prescription point at

            // Attach an un-attached prescription of the patient to this visit (the
            // "Vizita e sotme" card joins by VisitId). A prescription already bound to
            // another visit, e.g. by synced history, is left alone.
            var rx = db.Prescriptions.Where(p => p.PatientId == patient.Id && p.VisitId == null)
                .OrderBy(p => p.IssuedOn).FirstOrDefault();
            if (rx is not null) rx.VisitId = visit.Id;

            // This visit's own session marks on the chart.
            foreach (var (fdi, condition, surface) in demo.Chart)
            {
                db.ChartEntries.Add(new ToothChartEntry(fdi, condition, ChartLayer.Completed, surface, when, chartSeq++)
                {
                    PatientId = patient.Id,
                    VisitId = visit.Id,
                });
            }

            // Saves the prescription link and the chart marks together.
            db.SaveChanges();
        }
    }
}
