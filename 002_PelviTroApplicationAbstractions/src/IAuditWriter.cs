namespace PelviTro.Application.Abstractions;

/// <summary>Appends to the tamper-evident audit chain. Inside the current transaction.</summary>
public interface IAuditWriter
{
    /// <summary>
    /// This writes inside the caller's transaction, so a rollback also discards the audit entry.
    /// </summary>
    Task WriteAsync(string action, string entityType, string entityId, string summary, CancellationToken ct = default);
}
