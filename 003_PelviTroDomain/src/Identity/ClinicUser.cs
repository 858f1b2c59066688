using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Identity;

/// <summary>A clinic login with its role.</summary>
public sealed class ClinicUser : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public string Username { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    /// <summary>A built-in role key ("dentist", "reception" ...) or a custom one.</summary>
    public string RoleKey { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;

    /// <summary>The location the user normally works at.</summary>
    public Guid? HomeLocationId { get; set; }
}
