using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Clinical;

/// <summary>One recorded periodontal exam; the measurements are kept as a JSON payload.</summary>
public sealed class PerioExam : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid PatientId { get; set; }

    public Guid? VisitDraftId { get; set; }

    public DateTimeOffset RecordedAt { get; set; }

    public string Payload { get; set; } = string.Empty;
}
