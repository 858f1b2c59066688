/*
 * Runs setup from one SetupRequest and reports the outcome as a SetupResult.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

// First-run setup.
public interface ISetupService
{
    Task<SetupResult> CompleteAsync(SetupRequest request, CancellationToken ct = default);
}
