using System.Diagnostics.CodeAnalysis;

namespace PelviTro.Application.Abstractions;

// Encrypts operational secrets (API tokens) before they are stored.
public interface ISecretProtector
{
    /// <summary>
    /// Null input gives null output; otherwise the result is never null.
    /// </summary>
    [return: NotNullIfNotNull(nameof(plaintext))]
    string? Protect(string? plaintext);
    [return: NotNullIfNotNull(nameof(stored))]
    string? Unprotect(string? stored);
}
