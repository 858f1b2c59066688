namespace PelviTro.Shared.Contracts;

/// <summary>One audit-trail entry as the audit log lists it.</summary>
public sealed record AuditItem(
    DateTimeOffset At,
    string Actor,
    string Action,
    string EntityType,
    string Summary);

/// <summary>One page of audit entries; <c>Total</c> counts every entry that matched the filter.</summary>
public sealed record AuditPage(IReadOnlyList<AuditItem> Items, int Total);
