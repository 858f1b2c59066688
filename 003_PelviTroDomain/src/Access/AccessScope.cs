namespace PelviTro.Domain.Access;

/// <summary>
/// A node of the tenancy hierarchy (<see cref="ScopeKind"/>). The ids down to the node's own level
/// name it and its ancestors; ids below it are ignored.
/// </summary>
public readonly record struct AccessScope(
    ScopeKind Kind,
    Guid? OwnerId = null,
    Guid? ClinicId = null,
    Guid? LocationId = null)
{
    /// <summary>
    /// True when <paramref name="target"/> is this node or lies below it: the target is at the same
    /// level or narrower and agrees on every id down to this node's level. Platform covers everything.
    /// </summary>
    public bool Covers(AccessScope target) =>
        Kind <= target.Kind
        && (Kind < ScopeKind.Owner || OwnerId == target.OwnerId)
        && (Kind < ScopeKind.Clinic || ClinicId == target.ClinicId)
        && (Kind < ScopeKind.Location || LocationId == target.LocationId);
}
