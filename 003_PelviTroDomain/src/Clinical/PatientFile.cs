using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Clinical;

/// <summary>A stored document/image of a patient, optionally tied to a visit and a tooth.</summary>
public sealed class PatientFile : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid PatientId { get; set; }

    public Guid? VisitId { get; set; }

    /// <summary>The name as the user gave it.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>Path relative to the files directory.</summary>
    public string StoredName { get; set; } = string.Empty;

    public PatientFileKind Kind { get; set; }

    public long SizeBytes { get; set; }

    public DateTimeOffset AddedAt { get; set; }

    /// <summary>FDI tooth number ("11") or null.</summary>
    public string? Fdi { get; set; }

    /// <summary>Drawn annotations as JSON, or null.</summary>
    public string? Annotations { get; set; }
}
