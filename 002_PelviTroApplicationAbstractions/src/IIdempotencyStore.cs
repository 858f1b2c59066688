namespace PelviTro.Application.Abstractions;

/// <summary>Idempotency across method/path/body; the middleware replays or conflicts.</summary>
public interface IIdempotencyStore
{
    /// <summary>The stored response for <paramref name="key"/>, or null if none exists.</summary>
    Task<IdempotentResponse?> TryGetAsync(Guid clinicId, string key, CancellationToken ct = default);

    /// <summary>Store a fresh response for <paramref name="key"/> and return it (conflict recheck happens in the middleware).</summary>
    Task<IdempotentResponse> SaveAsync(Guid clinicId, string key, string method, string path,
                                       int status, string? body, TimeSpan ttl, CancellationToken ct = default);
}
