namespace PelviTro.Application.Abstractions;

/// <summary>
/// Without a configured key, nothing can be signed.
/// </summary>
public interface ILicenseSigningKey
{
    // RSA private key PEM or empty if not configured.
    string PrivateKeyPem { get; }
}
