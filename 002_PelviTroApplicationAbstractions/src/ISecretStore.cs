namespace PelviTro.Application.Abstractions;

// A per-appliance secret key/value store.
public interface ISecretStore
{
    // The stored secret for `key`, or null when absent.
    string? Get(string key);

    // Store `value` under `key`, replacing any existing secret.
    void Set(string key, string value);

    // Remove `key`'s secret.
    void Delete(string key);

    // Diagnostic backend name. Never a secret value.
    string BackendName { get; }
}
