namespace PelviTro.Shared.Contracts;

/// <summary>
/// One patient on the recall (preventive) rota.
/// </summary>
public sealed record DueRecall(
    Guid PatientId,
    string PatientName,
    DateOnly DueOn,
    int DaysOverdue);
