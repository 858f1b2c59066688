/*
 * Applies a batch of incoming change rows and returns a push response.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface ISyncApplier
{
    Task<SyncPushResponse> ApplyAsync(IReadOnlyList<ChangeRow> changes, CancellationToken ct = default);
}
