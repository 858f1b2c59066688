using System.Security.Cryptography;
using System.Text;
using PelviTro.Application.Abstractions;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// AES-GCM with a per-machine 256-bit key kept in a key file in the data directory (made on first
/// use). A protected value reads <c>enc1:</c> + base64(nonce | tag | ciphertext).
/// </summary>
public sealed class DataProtector(string dataDirectory) : ISecretProtector
{
    public const string KeyFileName = "secret-protector.key";
    private const string Prefix = "enc1:";
    private const int KeyBytes = 32;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    private readonly string _keyPath = Path.Combine(dataDirectory, KeyFileName);
    private readonly object _gate = new();
    private byte[]? _key;

    public string? Protect(string? plaintext)
    {
        if (plaintext is null) return null;
        var plain = Encoding.UTF8.GetBytes(plaintext);
        var blob = new byte[NonceBytes + TagBytes + plain.Length];
        var nonce = blob.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagBytes);
        aes.Encrypt(nonce, plain, blob.AsSpan(NonceBytes + TagBytes), blob.AsSpan(NonceBytes, TagBytes));
        return Prefix + Convert.ToBase64String(blob);
    }

    /// <summary>
    /// Throws <see cref="CryptographicException"/> for a value this protector did not make (or
    /// made with another machine's key).
    /// </summary>
    public string? Unprotect(string? stored)
    {
        if (stored is null) return null;
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
            throw new CryptographicException("The value is not a protected secret.");
        byte[] blob;
        try { blob = Convert.FromBase64String(stored[Prefix.Length..]); }
        catch (FormatException e) { throw new CryptographicException("The protected secret is malformed.", e); }
        if (blob.Length < NonceBytes + TagBytes)
            throw new CryptographicException("The protected secret is malformed.");
        var plain = new byte[blob.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(Key(), TagBytes);
        aes.Decrypt(blob.AsSpan(0, NonceBytes), blob.AsSpan(NonceBytes + TagBytes), blob.AsSpan(NonceBytes, TagBytes), plain);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>The machine key: read from the key file, or made and written on first use.</summary>
    private byte[] Key()
    {
        lock (_gate)
        {
            if (_key is not null) return _key;
            if (File.Exists(_keyPath))
            {
                var stored = File.ReadAllBytes(_keyPath);
                if (stored.Length != KeyBytes)
                    throw new CryptographicException("The secret protector key file is malformed.");
                return _key = stored;
            }
            var key = RandomNumberGenerator.GetBytes(KeyBytes);
            Directory.CreateDirectory(Path.GetDirectoryName(_keyPath)!);
            File.WriteAllBytes(_keyPath, key);
            return _key = key;
        }
    }
}
