namespace PelviTro.Domain.Access;

/// <summary>Role default is GRANT; overrides may then grant or deny per scope node.</summary>
public enum OverrideEffect { Grant = 0, Deny = 1 }
