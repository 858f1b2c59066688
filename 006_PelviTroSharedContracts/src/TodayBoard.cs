namespace PelviTro.Shared.Contracts;

/// <summary>O quadro do dia: agenda, sala de espera e os totais do dia.</summary>
public sealed record TodayBoard(
    IReadOnlyList<TodayAppointment> Schedule,
    IReadOnlyList<TodayWaiting> Waiting,
    int Booked, int InTreatment, int WaitingCount, int Done, int NoShow,
    decimal ToCollect);

/// <summary>Marcação do dia: quando, quem, o quê e em que estado.</summary>
public sealed record TodayAppointment(
    Guid Id, Guid PatientId, DateTimeOffset Start, string PatientName, string? Reason, int Status);

/// <summary>Doente na sala de espera.</summary>
public sealed record TodayWaiting(
    Guid PatientId, string PatientName, string Initials, string Detail, decimal Balance);
