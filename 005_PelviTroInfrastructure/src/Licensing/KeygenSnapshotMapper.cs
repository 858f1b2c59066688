using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Licensing;

/// <summary>
/// Turns a verified Keygen dataset into the local <see cref="LicenseSnapshot"/>
/// the app gates on. Pure and side-effect free so the rules are unit-testable.
/// </summary>
public static class KeygenSnapshotMapper
{
    /// <summary>
    /// Issue dates up to a day ahead of the local clock are tolerated; beyond that the clock is
    /// treated as set back.
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromHours(24);

    public static LicenseSnapshot Map(
        KeygenDataset dataset,
        string currentFingerprint,
        int graceDays,
        DateTimeOffset now)
    {
        // Built before the checks so even an Invalid snapshot still carries the license details.
        var payload = ToPayload(dataset, graceDays);

        // Fail closed when the bound fingerprint is missing from this machine.
        if (dataset.MachineFingerprints.Count == 0 ||
            !dataset.MachineFingerprints.Contains(currentFingerprint, StringComparer.OrdinalIgnoreCase))
        {
            return new LicenseSnapshot(LicenseStatus.Invalid, payload, null, null);
        }

        // A copy replayed onto a clock set far in the past shows an issue date
        // in the future — roll back, treated as invalid.
        if (dataset.Issued > now + ClockRollbackTolerance)
        {
            return new LicenseSnapshot(LicenseStatus.Invalid, payload, null, null);
        }

        // Grace ends graceDays after expiry; e.g. expiry 1 Mar 12:00 UTC with 7 grace days gives 8
        // Mar 12:00 UTC.
        var wall = dataset.Expiry + TimeSpan.FromDays(graceDays);
        var expiresUtcDate = DateOnly.FromDateTime(dataset.Expiry.UtcDateTime);
        var graceUtcDate = DateOnly.FromDateTime(wall.UtcDateTime);

        // Both bounds are inclusive: exactly at expiry is still Valid, exactly at the grace end
        // is still Grace.
        var status =
            now <= dataset.Expiry ? LicenseStatus.Valid :
            now <= wall ? LicenseStatus.Grace :
            LicenseStatus.Expired;

        return new LicenseSnapshot(status, payload, expiresUtcDate, graceUtcDate);
    }

    private static LicensePayload ToPayload(KeygenDataset dataset, int graceDays)
    {
        // A non-Guid license id leaves id as Guid.Empty rather than failing the mapping.
        Guid.TryParse(dataset.LicenseId, out var id); // empty when not a Guid

        return new LicensePayload(
            TenantId: id,
            ClinicId: Guid.Empty,
            PlanKey: string.IsNullOrWhiteSpace(dataset.PlanKey) ? "keygen" : dataset.PlanKey,
            Modules: dataset.Modules.ToArray(),
            IssuedAt: dataset.Issued,
            ValidUntil: dataset.Expiry,
            GraceDays: graceDays
        );
    }
}
