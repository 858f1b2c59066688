using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface ILicenseState
{
    // Pure: verify the offline blob signature and read its claims (plan, limits,
    // features, expiry). Returns a non-enforcing snapshot — any failure (bad
    // signature, malformed blob) yields an inactive snapshot rather than throwing.
    LicenseSnapshot Evaluate(string blob, DateTimeOffset now);
}
