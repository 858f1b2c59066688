namespace PelviTro.Domain.Access;

/// <summary>The user as the access policy sees them: per-permission overrides and scoped roles.</summary>
public sealed record AccessSubject(
    IReadOnlyList<PermissionOverride> Overrides,
    IReadOnlyList<RoleAssignment> Roles);

/// <summary>An explicit grant or deny of one permission at a scope; a null expiry never expires.</summary>
public sealed record PermissionOverride(
    string Permission,
    OverrideEffect Effect,
    AccessScope Scope,
    DateTimeOffset? ExpiresAt = null);

/// <summary>A role held at a scope; a null expiry never expires.</summary>
public sealed record RoleAssignment(
    string RoleKey,
    AccessScope Scope,
    DateTimeOffset? ExpiresAt = null);
