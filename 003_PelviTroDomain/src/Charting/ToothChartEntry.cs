/*
 * Holds one charted condition for a tooth, keyed by its Fdi string and tied to a clinic, patient
 * and optional visit, with layer, surfaces, timestamp, sequence and optional span group.
 */
using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Charting;

public sealed class ToothChartEntry : Entity, IClinicOwned
{
    public string Fdi { get; set; } = string.Empty;
    /// <summary>
    /// Leaves every property at its default, with Fdi empty rather than null.
    /// </summary>
    public ToothChartEntry() { }

    /// <summary>
    /// ClinicId, PatientId and VisitId are not set here; callers assign them after construction.
    /// </summary>
    public ToothChartEntry(string fdi, ToothCondition condition, ChartLayer layer, ToothSurface surfaces,
                           DateTimeOffset recordedAt, long sequence, Guid? spanGroup = null)
    {
        Fdi = fdi;
        Condition = condition;
        Layer = layer;
        Surfaces = surfaces;
        RecordedAt = recordedAt;
        Sequence = sequence;
        SpanGroup = spanGroup;
    }

    public Guid ClinicId { get; set; }
    public Guid PatientId { get; set; }
    public Guid? VisitId { get; set; }
    public ToothCondition Condition { get; set; }
    public ChartLayer Layer { get; set; }
    public ToothSurface Surfaces { get; set; }
    public DateTimeOffset RecordedAt { get; set; }
    public long Sequence { get; set; }
    public Guid? SpanGroup { get; set; }
}
