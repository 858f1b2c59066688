/*
 * Reads a license certificate by stripping its armor lines, base64-decoding a JSON envelope with
 * alg, enc and sig fields, and checking the Ed25519 signature over the prefixed enc text before
 * enc itself is decoded into a dataset. TryParseAndVerify is the only entry point and calls
 * StripPem, VerifySignature and ReadDataset in that order; ReadDataset reads every timestamp
 * through TryDate. Any exception from decoding or JSON access is caught and reported as false with
 * a null dataset.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace PelviTro.Infrastructure.Licensing;

/// <summary>
/// Parses and verifies a Keygen v1 <c>ed25519</c> license file (PEM wrapping a
/// base64 JSON document) offline against the pinned verify key. This is
/// cryptographic signature verification, not encryption.
/// </summary>
public static class KeygenLicenseFile
{
    // Domain-separation prefix signed together with the enc payload.
    private const string SigningPrefix = "license/";

    /// <summary>
    /// Verifies the Ed25519 signature over the enc bytes and returns the decoded
    /// dataset. False on any malformed or mismatched input.
    /// </summary>
    public static bool TryParseAndVerify(string certificate, string publicKeyHex, out KeygenDataset? dataset)
    {
        dataset = null;
        if (string.IsNullOrWhiteSpace(certificate) || string.IsNullOrWhiteSpace(publicKeyHex))
            return false;

        try
        {
            var b64 = StripPem(certificate);
            var envelopeJson = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            using var envelope = JsonDocument.Parse(envelopeJson);
            var root = envelope.RootElement;

            // GetString throws if a field is present but not a JSON string, and the outer catch
            // turns that into false.
            var alg = root.TryGetProperty("alg", out var a) ? a.GetString() : null;
            var enc = root.TryGetProperty("enc", out var e) ? e.GetString() : null;
            var sig = root.TryGetProperty("sig", out var s) ? s.GetString() : null;

            // Only this exact algorithm string is accepted, and the check runs before any crypto
            // work.
            if (alg != "base64+ed25519" || string.IsNullOrEmpty(enc) || string.IsNullOrEmpty(sig))
                return false;

            // The signature is checked before enc is decoded, so the dataset JSON is only parsed
            // once it has been authenticated.
            if (!VerifySignature(enc, sig, publicKeyHex))
                return false; // tampered

            // The signature covers the base64 enc text itself, not these decoded bytes.
            var datasetJson = Encoding.UTF8.GetString(Convert.FromBase64String(enc));
            dataset = ReadDataset(datasetJson);
            return dataset is not null;
        }
        catch
        {
            dataset = null;
            return false;
        }
    }

    private static bool VerifySignature(string enc, string sigB64, string publicKeyHex)
    {
        byte[] pub;
        try { pub = Convert.FromHexString(publicKeyHex.Trim()); }
        catch (FormatException) { return false; }
        // Ed25519 public keys are 32 bytes, which is 64 hex characters; any other length is
        // rejected rather than passed to the signer.
        if (pub.Length != 32) return false;

        // Malformed base64 throws FormatException here, which is not caught locally but by the
        // catch in TryParseAndVerify.
        var sig = Convert.FromBase64String(sigB64);
        if (sig.Length != 64) return false;

        // The signed message is "license/" followed by the enc string, encoded as ASCII.
        var message = Encoding.ASCII.GetBytes(SigningPrefix + enc);
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(pub, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(sig);
    }

    private static KeygenDataset? ReadDataset(string datasetJson)
    {
        using var doc = JsonDocument.Parse(datasetJson);
        var root = doc.RootElement;

        if (!root.TryGetProperty("meta", out var meta)) return null;
        if (!TryDate(meta, "issued", out var issued)) return null; // fail closed without meta.issued
        // The return value is ignored, so a missing or unparsable meta expiry leaves expiryMeta at
        // default, which the expiry selection below treats as absent.
        TryDate(meta, "expiry", out var expiryMeta);

        if (!root.TryGetProperty("data", out var data)) return null;
        // A missing or null id becomes an empty string rather than failing.
        var licenseId = data.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "";

        string? planKey = null;
        var hasAttrExpiry = false;
        var expiryAttr = default(DateTimeOffset);
        if (data.TryGetProperty("attributes", out var attrs))
        {
            hasAttrExpiry = TryDate(attrs, "expiry", out expiryAttr);
            if (attrs.TryGetProperty("metadata", out var md) &&
                md.ValueKind == JsonValueKind.Object &&
                md.TryGetProperty("plan", out var plan))
            {
                planKey = plan.GetString();
            }
        }

        // Compare both expiries and use the EARLIER one.
        DateTimeOffset expiry;
        // If the meta expiry is ten days before the attribute expiry, the meta one is used; with
        // only one of them present, that one is used.
        if (expiryMeta != default && hasAttrExpiry)
            expiry = expiryMeta < expiryAttr ? expiryMeta : expiryAttr;
        else if (expiryMeta != default)
            expiry = expiryMeta;
        else if (hasAttrExpiry)
            expiry = expiryAttr;
        else
            return null; // fail closed: no expiry bound

        var modules = new List<string>();
        var fingerprints = new List<string>();
        if (root.TryGetProperty("included", out var included) && included.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in included.EnumerateArray())
            {
                var type = item.TryGetProperty("type", out var t) ? t.GetString() : null;
                if (!item.TryGetProperty("attributes", out var ia)) continue;

                // Entitlement codes are trimmed and lowercased, while machine fingerprints are
                // only trimmed, so their case is kept. Items without attributes are skipped.
                if (type == "entitlements" && ia.TryGetProperty("code", out var code) && code.GetString() is { } c)
                    modules.Add(c.Trim().ToLowerInvariant());
                else if (type == "machines" && ia.TryGetProperty("fingerprint", out var fp) && fp.GetString() is { } f)
                    fingerprints.Add(f.Trim());
            }
        }

        return new KeygenDataset(licenseId, planKey, modules, issued, expiry, fingerprints);
    }

    private static bool TryDate(JsonElement obj, string name, out DateTimeOffset value)
    {
        value = default;
        if (!obj.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return false;
        // A string with no offset is read as UTC, and one with an offset is converted, so
        // 12:00+02:00 becomes 10:00 UTC.
        return DateTimeOffset.TryParse(el.GetString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);
    }

    private static string StripPem(string pem)
    {
        var sb = new StringBuilder();
        // Trimming each piece also drops the trailing carriage return of CRLF lines; lines
        // beginning with five dashes are the BEGIN and END markers and are skipped.
        foreach (var line in pem.Split('\n'))
        {
            var t = line.Trim();
            if (t.Length == 0 || t.StartsWith("-----")) continue;
            sb.Append(t);
        }
        return sb.ToString();
    }
}
