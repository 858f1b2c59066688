namespace PelviTro.Shared.Contracts;

/// <summary>One clinic user for the user-management list.</summary>
public sealed record UserListItem(
    string DisplayName,
    string Username,
    string RoleKey,
    bool IsActive,
    Guid Id,
    Guid? HomeLocationId);
