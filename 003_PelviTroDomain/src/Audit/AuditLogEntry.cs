using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Audit;

/// <summary>One forensic log line: who did what to which record, when.</summary>
public sealed class AuditLogEntry : Entity, IClinicOwned
{
    /// <summary>
    /// The constructor leaves ClinicId unset; it is assigned separately from the other fields.
    /// </summary>
    public AuditLogEntry(DateTimeOffset at, string actor, string action, string entityType, string? entityId, string? summary)
    {
        At = at;
        Actor = actor;
        Action = action;
        EntityType = entityType;
        EntityId = entityId;
        Summary = summary;
    }

    /// <summary>
    /// The owning clinic, as required by IClinicOwned.
    /// </summary>
    public Guid ClinicId { get; set; }

    public DateTimeOffset At { get; set; }

    public string Actor { get; set; }

    public string Action { get; set; }

    public string EntityType { get; set; }

    public string? EntityId { get; set; }

    public string? Summary { get; set; }
}
