using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Read side of licence grants, kept apart from the issuing and revoking commands.
/// </summary>
public interface ILicenseQueries
{
    // `tenantId` filtert handmatig uitgegeven sleutels; `null` het platform-overzicht.
    Task<IReadOnlyList<LicenseGrantItem>> GrantsAsync(Guid? tenantId = null, CancellationToken ct = default);
}
