/*
 * Immutable license data: plan, module list, validity window from issue to expiry, and machine
 * fingerprints.
 */
namespace PelviTro.Infrastructure.Licensing;

/// <summary>
/// Generated equality compares both lists by reference unless their type overrides Equals.
/// </summary>
public sealed record KeygenDataset(
    string LicenseId,
    string PlanKey,
    System.Collections.Generic.IReadOnlyList<string> Modules,
    System.DateTimeOffset Issued,
    System.DateTimeOffset Expiry,
    System.Collections.Generic.IReadOnlyList<string> MachineFingerprints);
