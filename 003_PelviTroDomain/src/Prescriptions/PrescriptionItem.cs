using PelviTro.Domain.Common;

namespace PelviTro.Domain.Prescriptions;

/// <summary>One drug line of a <see cref="Prescription"/>.</summary>
public sealed class PrescriptionItem : Entity
{
    public Guid PrescriptionId { get; set; }

    /// <summary>
    /// The line number inside the prescription named by PrescriptionId.
    /// </summary>
    public int LineNo { get; set; }

    public string DrugName { get; set; } = string.Empty;

    public string? Dosage { get; set; }

    public string? Frequency { get; set; }

    public string? Duration { get; set; }

    public int? Quantity { get; set; }

    public string? Instructions { get; set; }
}
