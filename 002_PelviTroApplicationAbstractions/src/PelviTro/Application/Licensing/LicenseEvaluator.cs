using PelviTro.Application.Abstractions;
using PelviTro.Domain.Licensing;
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Licensing;

public sealed class LicenseEvaluator : ILicenseState
{
    // A license "issued at" days from now means the workstation's own clock lags the issuer — tolerate a
    // day; above that the blob is corrupt/forged rather than merely ahead by the clock.
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromHours(24);
    // empty = an unpinned deployment: no binding check.
    private readonly Guid _installClinicId;
    public LicenseEvaluator(Guid installClinicId = default) => _installClinicId = installClinicId;

    public LicenseSnapshot Evaluate(string? blob, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(blob))
            return new LicenseSnapshot(LicenseStatus.Unlicensed, null, null, null);

        if (!LicenseCodec.TryVerify(blob, out var payload) || payload is null)
            return new LicenseSnapshot(LicenseStatus.Invalid, null, null, null);

        // With a pinned install id, a validly signed license for another clinic is still Invalid.
        if (_installClinicId != Guid.Empty && payload.ClinicId != _installClinicId)
            return new LicenseSnapshot(LicenseStatus.Invalid, payload, null, null);

        // ValidUntil is the last valid moment; the following GraceDays days are Grace, then Expired.
        if (payload.IssuedAt > now + ClockRollbackTolerance)
            return new LicenseSnapshot(LicenseStatus.Invalid, payload, null, null); // issued "in the future" = corrupt/forged

        var graceEnd = payload.ValidUntil + TimeSpan.FromDays(payload.GraceDays);
        // The displayed dates are UTC calendar days, so they can differ by one from the local
        // date.
        var validUntil = DateOnly.FromDateTime(payload.ValidUntil.UtcDateTime);
        var graceUntil = DateOnly.FromDateTime(graceEnd.UtcDateTime);

        // Both boundaries are inclusive: ValidUntil 1 March with GraceDays 7 stays Valid through
        // 1 March, Grace through 8 March, then Expired.
        var status = now <= payload.ValidUntil ? LicenseStatus.Valid
            : now <= graceEnd ? LicenseStatus.Grace
            : LicenseStatus.Expired;

        return new LicenseSnapshot(status, payload, validUntil, graceUntil);
    }
}
