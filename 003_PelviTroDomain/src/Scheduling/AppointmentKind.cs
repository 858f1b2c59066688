namespace PelviTro.Domain.Scheduling;

/// <summary>
/// What an appointment is for. Drives the calendar colour and any kind-specific rules — a cosmetic visit, for
/// example, always needs patient consent. <see cref="Default"/> is the plain "booked" slot (amber).
/// </summary>
public enum AppointmentKind
{
    /// <summary>
    /// Zero is the plain slot, so an unset kind gets the default colour.
    /// </summary>
    Default = 0,
    Recall,
    Crown,
    Endo,
    Filling,
    Consult,
    Surgery,
    Cosmetic,
}
