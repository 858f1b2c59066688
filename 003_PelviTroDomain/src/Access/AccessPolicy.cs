using PelviTro.Domain.Identity;

namespace PelviTro.Domain.Access;

/// <summary>
/// Resolves overrides and role grants. Deny-wins means Deny > Allow > Grant.
/// `rolePermissions` resolves a role key to its permission keys (injected so Domain stays storage-free).
/// Licensing seam: module entitlement (the *ceiling*) is checked first and acts as an absolute Deny.
/// Own-data export always bypasses this entitlement seam.
/// </summary>
public sealed class AccessPolicy : IAccessPolicy
{
    private readonly IModuleEntitlement _entitlement;
    private readonly Func<string, IReadOnlySet<string>> _rolePermissions;
    private readonly TimeProvider _clock;

    public AccessPolicy(
        IModuleEntitlement entitlement,
        Func<string, IReadOnlySet<string>> rolePermissions,
        TimeProvider? clock = null)
    {
        _entitlement = entitlement;
        _rolePermissions = rolePermissions;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Order matters: own-data export, then the license ceiling, then Deny, Allow and role grants;
    /// the first check that decides returns, so no later grant can lift an earlier refusal.
    /// </summary>
    public bool Can(AccessSubject user, string permission, AccessScope scope)
    {
        // Own-data export is never module-gated and bypasses the entitlement seam entirely.
        // Evaluated before all deny-wins.
        if (permission == "data.export.own")
        {
            return true;
        }

        var now = _clock.GetUtcNow();
        var module = PermissionModules.ModuleFor(permission);
        // Permission keys with no module prefix cannot be entitlement-checked and pass through.
        if (module is not null && !_entitlement.IsEntitled(scope, module))
        {
            // A module the clinic is not entitled to refuses even when an unexpired Allow override
            // or role grant would match.
            return false;
        }

        // (a) explicit Deny on a scope covering the target, unless expired.
        foreach (var o in user.Overrides)
        {
            // Permission keys compare ordinally, so case differences never match; a null ExpiresAt
            // never expires.
            if (o.Effect == OverrideEffect.Deny
                && string.Equals(o.Permission, permission, StringComparison.Ordinal)
                && !IsExpired(o.ExpiresAt, now)
                && o.Scope.Covers(scope))
            {
                return false;
            }
        }

        // (b) explicit Allow on a scope covering the target, unless expired.
        foreach (var o in user.Overrides)
        {
            // This runs only after no Deny matched, so an Allow at a broad scope cannot beat a
            // Deny at a narrower one covering the same target.
            if (o.Effect == OverrideEffect.Grant
                && string.Equals(o.Permission, permission, StringComparison.Ordinal)
                && !IsExpired(o.ExpiresAt, now)
                && o.Scope.Covers(scope))
            {
                return true;
            }
        }

        // (c) role permission on an unexpired role whose scope covers the target.
        foreach (var r in user.Roles)
        {
            if (IsExpired(r.ExpiresAt, now) || !r.Scope.Covers(scope))
            {
                continue;
            }

            // The role lookup runs only for unexpired roles whose scope covers the target, and the
            // first one containing the permission ends the scan.
            if (_rolePermissions(r.RoleKey).Contains(permission))
            {
                return true;
            }
        }

        // A user with no overrides and no roles is refused every permission except own-data
        // export.
        return false;
    }

    /// <summary>
    /// Expiry is inclusive: an entry expiring exactly at now already counts as expired.
    /// </summary>
    private static bool IsExpired(DateTimeOffset? expiresAt, DateTimeOffset now) =>
        expiresAt is { } t && t <= now;
}
