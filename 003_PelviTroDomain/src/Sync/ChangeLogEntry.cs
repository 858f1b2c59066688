using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Sync;

/// <summary>
/// An immutable outbox row: one clinic-data insert/update/delete, written inside the
/// same transaction as the change itself, which is what makes sync resumable after a
/// crash. <see cref="Seq"/> is the BIGSERIAL/rowid cursor the pull endpoint needs.
/// </summary>
public sealed class ChangeLogEntry : Entity, IClinicOwned
{
    /// <summary>The clinic whose change this is — the partition key the push/pull endpoints filter on.</summary>
    public Guid ClinicId { get; set; }

    /// <summary>Which entity changed (e.g. <c>patients</c>, <c>treatments</c>).</summary>
    public string EntityType { get; set; } = string.Empty;

    /// <summary>Operation: <c>i</c>nsert / <c>u</c>pdate / <c>d</c>elete.</summary>
    public string Op { get; set; } = string.Empty;

    /// <summary>Monotonic order — <c>AUTOINCREMENT</c> (SQLite rowid) / <c>GENERATED AS IDENTITY</c> (PG bigint). Cursor.</summary>
    public long Seq { get; set; }

    /// <summary>When the change was recorded (UTC).</summary>
    public DateTimeOffset At { get; set; }

    /// <summary>The touched row's id — GUID text / PG uuid on both engines.</summary>
    public string EntityId { get; set; } = string.Empty;

    /// <summary>JSON of the full row, or null for delete. The top-level <c>id</c>, <c>clinic_id</c>,
    /// and every <c>*_id</c> FK are GUID strings.</summary>
    public string? Payload { get; set; }
}
