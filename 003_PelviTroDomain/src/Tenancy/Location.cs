using PelviTro.Domain.Common;

namespace PelviTro.Domain.Tenancy;

/// <summary>
/// A branch under a tenant clinic — one chair install at a physical site. IClinicOwned with
/// ClinicId = the cloud parent, so the partition cap check and the sync both see it.
/// </summary>
public sealed class Location : Entity, IClinicOwned
{
    /// <summary>Display name — the workstation's own pick, not platform-controlled. Required.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Registered chair count.</summary>
    public int Chairs { get; set; } = 1;

    /// <summary>The owning clinic partition's id — IClinicOwned's sync key.</summary>
    public Guid ClinicId { get; set; }

    /// <summary>Postal or site address — operational; the legal VAT address lives on the invoice,
    /// not here. Optional.</summary>
    public string? Address { get; set; }

    /// <summary>Weekly operating hours as free text. Optional.</summary>
    public string? OpeningHours { get; set; }
}
