namespace PelviTro.Domain.Identity;

/// <summary>Direction of a role↔permission change in the audit trail.</summary>
public enum RbacChange { Grant, Revoke }
