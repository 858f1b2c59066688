using Microsoft.EntityFrameworkCore;
using PelviTro.Domain.Charting;
using PelviTro.Domain.Patients;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>Seeds representative odontogram conditions for the first demo patient so the chart renders populated. Idempotent.</summary>
public static class ChartDemoSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        // Only the first patient named "Elira" gets a chart; with no such patient the seed does
        // nothing, so PatientSeed must run before this.
        var patient = db.Patients.FirstOrDefault(p => p.FirstName == "Elira");
        if (patient is null) return;
        // Any existing chart row for the patient skips the whole seed, including the bridge span.
        if (db.ChartEntries.Any(e => e.PatientId == patient.Id)) return; // idempotent

        // A fixed timestamp keeps every seeded row on the same set time, so repeated fresh seeds
        // produce identical charts.
        var set = new DateTimeOffset(2026, 6, 20, 10, 0, 0, TimeSpan.Zero);
        // Versions count up across both loops: the eight baseline rows take 1–8, and the bridge
        // rows take 9–11.
        long ver = 1;

        foreach (var (code, cond, layer, surface) in Baseline)
            db.ChartEntries.Add(new ToothChartEntry(code, cond, layer, surface, set, ver++, null)
            {
                PatientId = patient.Id,
            });

        // A bridge span 35–33: every row of the span carries the shared bridge group id.
        var bridgeId = Guid.NewGuid();
        // All three span rows share one bridge id, which ties the abutments and the pontic into a
        // single bridge.
        foreach (var (code, cond) in BridgeSpan)
            db.ChartEntries.Add(new ToothChartEntry(code, cond, ChartLayer.Existing, ToothSurface.None, set, ver++, bridgeId)
            {
                PatientId = patient.Id,
            });

        // One save for baseline and bridge together, so the chart is either fully written or not
        // at all.
        db.SaveChanges();
    }

    // A mix of charting + plan + existing pieces across both arches.
    private static readonly (string Code, ToothCondition Condition, ChartLayer Layer, ToothSurface Surface)[] Baseline =
    {
        ("16", ToothCondition.Caries, ChartLayer.Existing, ToothSurface.Mesial),
        ("26", ToothCondition.Filling, ChartLayer.Existing, ToothSurface.None),
        ("36", ToothCondition.Crown, ChartLayer.Planned, ToothSurface.Mesial | ToothSurface.Occlusal),
        ("46", ToothCondition.ToExtract, ChartLayer.Existing, ToothSurface.None),
        ("21", ToothCondition.Implant, ChartLayer.Existing, ToothSurface.Mesial),
        ("24", ToothCondition.RootCanal, ChartLayer.Existing, ToothSurface.None),
        ("23", ToothCondition.Missing, ChartLayer.Existing, ToothSurface.None),
        ("38", ToothCondition.Caries, ChartLayer.Planned, ToothSurface.None),
    };

    // Abutments on 35 and 33, a pontic on 34.
    private static readonly (string Code, ToothCondition Condition)[] BridgeSpan =
    {
        ("35", ToothCondition.Bridge),
        ("34", ToothCondition.Pontic),
        ("33", ToothCondition.Bridge),
    };
}
