using System;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Audit actor — the logged-in user's display name, "Sistemi" until one is set.
/// </summary>
public sealed class AuditActor
{
    /// <summary>Who authored / performed the current action — "Sistemi" when no user is set.</summary>
    public string Name { get; private set; } = "Sistemi";

    /// <summary>
    /// A null or whitespace name is ignored, so the previous name stays in place.
    /// </summary>
    public void Set(string displayName)
    {
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            Name = displayName.Trim();
        }
    }
}

/// <summary>
/// The logged-in user's id.
/// </summary>
public sealed class CurrentUser
{
    /// <summary>Null before login or after <see cref="Clear"/>.</summary>
    public Guid? UserId { get; private set; }

    /// <summary>
    /// Guid.Empty is stored as null, so it reads the same as no user being signed in.
    /// </summary>
    public void Set(Guid userId) => UserId = userId == Guid.Empty ? null : userId;

    public void Clear() => UserId = null;
}
