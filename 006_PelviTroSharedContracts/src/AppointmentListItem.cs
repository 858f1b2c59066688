namespace PelviTro.Shared.Contracts;

/// <summary>One appointment of a calendar day. <c>Status</c> is the int of <c>AppointmentStatus</c>.</summary>
public sealed record AppointmentListItem(
    Guid Id,
    DateTimeOffset Start,
    int DurationMinutes,
    int Status,
    string PatientName,
    string? Reason);
