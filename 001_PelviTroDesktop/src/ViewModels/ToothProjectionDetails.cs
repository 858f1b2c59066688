using PelviTro.Domain.Charting;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// The per-tooth reading the profile's chart-change lines use: a whole-tooth condition, or the
/// newest surface condition standing on each single surface.
/// </summary>
public static class ToothProjectionDetails
{
    extension(ToothProjection p)
    {
        /// <summary>True when the tooth's top condition covers the whole tooth (crown, implant, missing ...).</summary>
        public bool IsWhole => ToothConditions.IsWhole(p.Top);

        public ToothCondition WholeCondition => p.Top;

        /// <summary>Each single surface with the newest surface entry that covers it.</summary>
        public IReadOnlyDictionary<ToothSurface, ToothChartEntry> Surfaces
        {
            get
            {
                var map = new Dictionary<ToothSurface, ToothChartEntry>();
                foreach (var e in p.Existing.Concat(p.Planned).Concat(p.Completed).OrderBy(e => e.Sequence))
                {
                    if (ToothConditions.IsWhole(e.Condition)) continue;
                    foreach (var s in new[] { ToothSurface.Mesial, ToothSurface.Distal, ToothSurface.Buccal, ToothSurface.Lingual, ToothSurface.Occlusal })
                        if (e.Surfaces.HasFlag(s)) map[s] = e;
                }
                return map;
            }
        }
    }
}
