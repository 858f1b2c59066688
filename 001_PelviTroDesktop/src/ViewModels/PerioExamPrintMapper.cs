using System.Globalization;
using System.Text.Json;
using PelviTro.Domain.Charting;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// Turns a stored perio-exam payload into the printable sheet. The payload is a JSON object keyed
/// by FDI, one entry per tooth: B and L (three depths each), BopB, BopL, Rec, Mob, Furc. The figures
/// are the visit's perio tab's: a depth of 0 is not probed, and a tooth without a probed site is
/// printed as not probed.
/// </summary>
public static class PerioExamPrintMapper
{
    static readonly string[] Grades = ["0", "I", "II", "III"];
    static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    sealed record ToothSnap(int[]? B, int[]? L, bool[]? BopB, bool[]? BopL, int Rec, int Mob, int Furc);

    public static PerioExamPrint Build(string payload, string patientName)
    {
        Dictionary<string, ToothSnap>? teeth = null;
        try { teeth = JsonSerializer.Deserialize<Dictionary<string, ToothSnap>>(payload, Opts); }
        catch (JsonException) { }
        teeth ??= [];

        var sites = new List<PerioSite>();
        var rows = new List<PerioToothRow>();
        foreach (var (fdi, t) in teeth)
        {
            var b = t.B ?? []; var l = t.L ?? [];
            if (!b.Concat(l).Any(p => p > 0))
            {
                rows.Add(new PerioToothRow(fdi, "", "", "", "", "", "", false, "X"));
                continue;
            }
            sites.AddRange(b.Select((p, i) => new PerioSite(p, t.BopB is { } bb && i < bb.Length && bb[i])));
            sites.AddRange(l.Select((p, i) => new PerioSite(p, t.BopL is { } bl && i < bl.Length && bl[i])));
            var cal = b.Concat(l).DefaultIfEmpty(0).Max() + t.Rec;
            rows.Add(new PerioToothRow(fdi, string.Join(" ", b), string.Join(" ", l),
                t.Rec.ToString(CultureInfo.InvariantCulture), cal.ToString(CultureInfo.InvariantCulture),
                "M" + Grades[Math.Clamp(t.Mob, 0, 3)], t.Furc > 0 ? "F" + Grades[Math.Clamp(t.Furc, 0, 3)] : "—", true));
        }

        var stats = VisitViewModel.ProbedStats(sites);
        var allTeeth = teeth.Values.ToList();
        var summary = new PerioExamSummary(
            stats.MeanPpd.ToString("0.0", CultureInfo.InvariantCulture) + " mm",
            stats.BopPercent.ToString("0", CultureInfo.InvariantCulture) + "%",
            stats.DeepSites.ToString(CultureInfo.InvariantCulture),
            allTeeth.Count(t => t.Mob > 0).ToString(CultureInfo.InvariantCulture),
            allTeeth.Count(t => t.Furc > 0).ToString(CultureInfo.InvariantCulture));
        // Quadrants 1-2 (and 5-6 primary) are upper, 3-4 (7-8) lower.
        static bool Upper(string fdi) => fdi.Length > 0 && fdi[0] is '1' or '2' or '5' or '6';
        return new PerioExamPrint(patientName, summary,
            rows.Where(r => Upper(r.Fdi)).ToList(), rows.Where(r => !Upper(r.Fdi)).ToList());
    }
}
