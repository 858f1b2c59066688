namespace PelviTro.Domain.Common;

/// <summary>
/// Base of every persisted entity: a client-made id, a version that sync compares
/// (last writer wins) and a soft-delete flag (a tombstone that sync propagates).
/// </summary>
public abstract class Entity
{
    /// <summary>Set on construction, so a row has its id before it is saved or synced.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Stamped on save: 1 on insert, +1 on every update or tombstone.</summary>
    public long Version { get; set; }

    /// <summary>True for a tombstone; the query filter hides it.</summary>
    public bool IsDeleted { get; set; }
}
