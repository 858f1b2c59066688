namespace PelviTro.Domain.Access;

/// <summary>The tenancy hierarchy, numbered top-down so ordinal comparison is "broader".</summary>
public enum ScopeKind { Platform = 0, Owner = 1, Clinic = 2, Location = 3 }
