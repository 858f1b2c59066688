/*
 * Recall operations keyed to an as-of date: listing due recalls, generating them, sending
 * reminders and reconciling, plus a conversion summary.
 */
using PelviTro.Domain.Clinical;
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IRecallService
{
    // The recalls due as of `asOf`.
    Task<IReadOnlyList<DueRecall>> DueAsync(DateOnly asOf, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a count, as do the reminder and reconcile calls.
    /// </summary>
    Task<int> GenerateDueAsync(DateOnly asOf, CancellationToken cancellationToken = default);

    Task<int> SendRemindersAsync(DateOnly asOf, CancellationToken cancellationToken = default);

    Task<int> ReconcileAsync(DateOnly asOf, CancellationToken cancellationToken = default);

    Task<RecallConversion> ConversionAsync(CancellationToken cancellationToken = default);
}
