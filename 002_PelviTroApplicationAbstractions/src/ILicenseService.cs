/*
 * Contract for the license lifecycle of a clinic: issuing a code, activating, renewing, revoking a
 * grant and reading the clinic's current blob file.
 */
namespace PelviTro.Application.Abstractions;

public interface ILicenseService
{
    // `platformUserId` voorkomt de FK als `actor` geen platformgebruiker is.
    Task<string> IssueAsync(Guid clinicId, string actor, Guid? platformUserId = null, CancellationToken ct = default);
    /// <summary>
    /// Activation, renewal and the blob lookup return nullable strings, so callers must handle an
    /// empty result.
    /// </summary>
    Task<string?> ActivateAsync(string code, CancellationToken ct = default);
    Task<string?> RenewAsync(Guid clinicId, CancellationToken ct = default);
    Task RevokeAsync(Guid grantId, string actor, Guid? platformUserId = null, CancellationToken ct = default);
    Task<string?> CurrentBlobFileAsync(Guid clinicId, CancellationToken ct = default);
}
