using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Scheduling;

/// <summary>
/// One patient's booking at a UTC start. The end is Start plus DurationMinutes, so moving Start
/// keeps the length.
/// </summary>
public sealed class Appointment : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    /// <summary>Workstation partition. Null on rows created before the locations partition arrived.</summary>
    public Guid? LocationId { get; set; }

    public Guid PatientId { get; set; }

    /// <summary>
    /// Nullable, so a booking can exist before any provider is attached.
    /// </summary>
    public Guid? ProviderId { get; set; }

    /// <summary>Appointment start time, UTC.</summary>
    public DateTimeOffset Start { get; set; }

    /// <summary>Length of the appointment in minutes; must be positive.</summary>
    public int DurationMinutes { get; set; }

    public AppointmentStatus Status { get; set; }

    public string? Reason { get; set; }
}
