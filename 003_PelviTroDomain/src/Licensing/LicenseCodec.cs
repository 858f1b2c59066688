using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelviTro.Shared.Contracts;

namespace PelviTro.Domain.Licensing;

/// <summary>
/// The offline licence blob: <c>base64url(claims JSON) "." base64url(RSA SHA-256 PKCS#1 signature)</c>,
/// the signature taken over the ASCII of the first segment. Claims: <c>tid</c>, <c>cid</c>,
/// <c>plan</c>, <c>mods</c>, <c>iat</c>, <c>exp</c> (Unix seconds) and <c>grace</c> (days).
/// </summary>
public static class LicenseCodec
{
    /// <summary>
    /// The issuer's RSA public key (SPKI PEM) that blobs are checked against. The program holds
    /// none, so while it is empty every blob is refused.
    /// </summary>
    private const string IssuerPublicKeyPem = "";

    /// <summary>
    /// Signs the payload with the issuer's PKCS#8 private key PEM. Without a key nothing can be signed.
    /// </summary>
    public static string Sign(LicensePayload payload, string privateKeyPem)
    {
        if (string.IsNullOrWhiteSpace(privateKeyPem))
            throw new InvalidOperationException("No license signing key configured.");

        var claims = JsonSerializer.SerializeToUtf8Bytes(new Claims(
            payload.TenantId, payload.ClinicId, payload.PlanKey, payload.Modules,
            payload.IssuedAt.ToUnixTimeSeconds(), payload.ValidUntil.ToUnixTimeSeconds(), payload.GraceDays));
        var body = Base64Url(claims);

        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        var signature = rsa.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return body + "." + Base64Url(signature);
    }

    /// <summary>
    /// True with the payload only when the blob's signature verifies against the issuer's public
    /// key; false on any malformed, forged or unverifiable blob.
    /// </summary>
    public static bool TryVerify(string blob, out LicensePayload? payload)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(IssuerPublicKeyPem) || string.IsNullOrWhiteSpace(blob))
            return false;

        try
        {
            var parts = blob.Trim().Split('.');
            if (parts.Length != 2)
                return false;

            // The signature is checked over the still-encoded first segment, so the claims are
            // read only after it verifies.
            using var rsa = RSA.Create();
            rsa.ImportFromPem(IssuerPublicKeyPem);
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), FromBase64Url(parts[1]),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return false;

            var c = JsonSerializer.Deserialize<Claims>(FromBase64Url(parts[0]));
            if (c is null)
                return false;
            payload = new LicensePayload(c.tid, c.cid, c.plan ?? string.Empty, c.mods ?? [],
                DateTimeOffset.FromUnixTimeSeconds(c.iat), DateTimeOffset.FromUnixTimeSeconds(c.exp), c.grace);
            return true;
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException or ArgumentException)
        {
            payload = null;
            return false;
        }
    }

    private sealed record Claims(Guid tid, Guid cid, string? plan, string[]? mods, long iat, long exp, int grace);

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        var b64 = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
    }
}
