using System;

namespace PelviTro.Shared.Contracts;

/// <summary>Provider column header for the calendar's provider strip.</summary>
public sealed record CalendarProvider(Guid Id, string Name, string Initials);

/// <summary>Appointment block in the calendar grid.</summary>
public sealed record CalendarAppointment(
    Guid Id,
    Guid PatientId,
    string PatientName,
    Guid? ProviderId,
    DateTimeOffset Start,
    int DurationMinutes,
    int Status,
    string Reason);
