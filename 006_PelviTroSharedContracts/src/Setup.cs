/*
 * Records describe the first clinic setup: a request with the clinic, owner and demo-seeding
 * details, and its result.
 */
namespace PelviTro.Shared.Contracts;

/// <summary>Initial clinic setup request body.</summary>
public sealed record SetupRequest(
    Guid ClinicId,
    string ClinicName,
    string LegalName,
    string Address,
    string VatNumber,
    string Currency,
    string OwnerDisplayName,
    string OwnerUsername,
    string OwnerPassword,
    bool SeedDemo);

/// <summary>
/// Carries only identifiers back, without the owner's password.
/// </summary>
public sealed record SetupResult(Guid ClinicId, string OwnerUsername);
