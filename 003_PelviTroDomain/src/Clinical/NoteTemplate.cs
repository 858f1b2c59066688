using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Clinical;

/// <summary>A reusable clinical note text in Albanian and English.</summary>
public sealed class NoteTemplate : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string BodySq { get; set; } = string.Empty;

    public string BodyEn { get; set; } = string.Empty;

    public int SortOrder { get; set; }
}
