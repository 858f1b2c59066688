namespace PelviTro.Domain.Scheduling;

/// <summary>Lifecycle of a booked appointment. Booked → CheckedIn → InChair → Completed, or NoShow / Cancelled.</summary>
public enum AppointmentStatus
{
    Booked,
    /// <summary>
    /// Confirmed sits between Booked and CheckedIn; NoShow and Cancelled are terminal.
    /// </summary>
    Confirmed,
    CheckedIn,
    InChair,
    Completed,
    NoShow,
    Cancelled,
}
