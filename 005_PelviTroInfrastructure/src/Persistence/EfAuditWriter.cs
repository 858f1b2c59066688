using PelviTro.Application.Abstractions;
using PelviTro.Domain.Audit;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>Writes an <see cref="AuditLogEntry"/> row on each mutating operation.</summary>
public sealed class EfAuditWriter : IAuditWriter
{
    private readonly PelviTroDbContext _db;
    private readonly TimeProvider _clock;
    private readonly AuditActor _actor;

    /// <summary>Convenience: a writer with a fixed actor (defaults to <c>"Sistemi"</c>).</summary>
    public EfAuditWriter(PelviTroDbContext db, TimeProvider clock, string actor = "Sistemi")
        : this(db, clock, Fixed(actor)) { }

    /// <summary>A writer that resolves the actor per audit call from the shared <see cref="AuditActor"/>.</summary>
    public EfAuditWriter(PelviTroDbContext db, TimeProvider clock, AuditActor actor)
    {
        _db = db;
        _clock = clock;
        _actor = actor;
    }

    /// <summary>
    /// Builds an AuditActor whose name is set once, so every entry from this writer carries the
    /// same actor.
    /// </summary>
    private static AuditActor Fixed(string name)
    {
        var a = new AuditActor();
        a.Set(name);
        return a;
    }

    /// <inheritdoc />
    public async Task WriteAsync(string action, string entityType, string? entityId, string? summary,
        CancellationToken ct = default)
    {
        // The actor name is read at write time, so a shared AuditActor changed between calls is
        // reflected per entry.
        _db.AuditLog.Add(new AuditLogEntry(_clock.GetUtcNow(), _actor.Name, action, entityType, entityId, summary));
        // Each entry is saved on its own, after the caller's change has already been saved. An
        // audit failure does not roll back that change.
        await _db.SaveChangesAsync(ct);
    }
}
