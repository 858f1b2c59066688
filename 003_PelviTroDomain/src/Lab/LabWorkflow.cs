namespace PelviTro.Domain.Lab;

/// <summary>
/// Lab-case transitions: Draft → Sent → InProgress → Received → Fitted. Fitted and Cancelled are
/// terminal; any other status may be cancelled or moved straight to another status.
/// </summary>
public static class LabWorkflow
{
    private static bool IsTerminal(LabCaseStatus status) => status is LabCaseStatus.Fitted or LabCaseStatus.Cancelled;

    /// <summary>The next step, or null for a terminal status.</summary>
    public static LabCaseStatus? Next(LabCaseStatus status) => status switch
    {
        LabCaseStatus.Draft => LabCaseStatus.Sent,
        LabCaseStatus.Sent => LabCaseStatus.InProgress,
        LabCaseStatus.InProgress => LabCaseStatus.Received,
        LabCaseStatus.Received => LabCaseStatus.Fitted,
        _ => null,
    };

    /// <summary>True when a case may go from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public static bool CanMoveTo(LabCaseStatus from, LabCaseStatus to) => from != to && !IsTerminal(from);
}
