namespace PelviTro.Domain.Tenancy;

/// <summary>Any entity that belongs to a clinic tenant. Apply the global query filter to all of these.</summary>
public interface IClinicOwned
{
    /// <summary>
    /// Settable so the tenant id can be stamped on create.
    /// </summary>
    Guid ClinicId { get; set; }
}
