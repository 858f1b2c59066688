using System.Collections.Generic;

namespace PelviTro.Shared.Contracts;

/// <summary>A clinic custom role and its granted permission keys.</summary>
public sealed record CustomRoleItem(
    string RoleKey,
    string Name,
    IReadOnlyList<string> Permissions,
    string? ClonedFrom);
