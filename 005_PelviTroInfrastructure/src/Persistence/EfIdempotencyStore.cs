/*
 * Stores one response per clinic and key so a repeated request can be answered with the saved
 * status and body. TryGetAsync returns a stored response only while it has not expired. SaveAsync
 * inserts a new record; if the save throws a DbUpdateException, it returns whatever record is
 * already stored for that key. Both use the injected clock for expiry.
 */
namespace PelviTro.Infrastructure.Persistence;

using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Idempotency;

/// <summary>EF Core idempotency store.</summary>
public sealed class EfIdempotencyStore : IIdempotencyStore
{
    private readonly PelviTroDbContext _db;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Without a clock argument, system time is used; tests can pass a fixed TimeProvider.
    /// </summary>
    public EfIdempotencyStore(PelviTroDbContext db, TimeProvider? clock = null) { _db = db; _clock = clock ?? TimeProvider.System; }

    public async Task<IdempotentResponse?> TryGetAsync(Guid clinicId, string key, CancellationToken ct = default)
    {
        var rec = await _db.Set<IdempotencyRecord>().AsNoTracking()
            .FirstOrDefaultAsync(r => r.ClinicId == clinicId && r.Key == key, ct);
        // Expiry is inclusive: a record saved at 10:00 with a 24-hour ttl is no longer returned at
        // 10:00 the next day.
        if (rec is null || rec.ExpiresAt <= _clock.GetUtcNow()) return null;   // expired ⇒ treat as fresh
        return new IdempotentResponse(rec.ResponseStatus, rec.ResponseBody);
    }

    public async Task<IdempotentResponse> SaveAsync(Guid clinicId, string key, string method, string path,
        int status, string body, TimeSpan ttl, CancellationToken ct = default)
    {
        var now = _clock.GetUtcNow();
        _db.Set<IdempotencyRecord>().Add(new IdempotencyRecord
        {
            ClinicId = clinicId, Key = key, Method = method, Path = path,
            ResponseStatus = status, ResponseBody = body, CreatedAt = now, ExpiresAt = now.Add(ttl),
        });
        try
        {
            await _db.SaveChangesAsync(ct);
            return new IdempotentResponse(status, body);
        }
        catch (DbUpdateException)
        {
            // Lost the race: another in-flight request with the same key saved first.
            // The change tracker still holds OUR add; a follow-up save would re-try it.
            // Detach it, then return the response that was saved first.
            foreach (var tracked in _db.ChangeTracker.Entries<IdempotencyRecord>()
                .Where(e => e.State == EntityState.Added).ToList())
                tracked.State = EntityState.Detached;
            // If nothing is found after the failure, the caller's own status and body come back
            // even though they were not stored.
            var existing = await _db.Set<IdempotencyRecord>().AsNoTracking()
                .FirstOrDefaultAsync(r => r.ClinicId == clinicId && r.Key == key, ct);
            return existing is null ? new IdempotentResponse(status, body) : new IdempotentResponse(existing.ResponseStatus, existing.ResponseBody);
        }
    }
}
