using System.Text.Json;
using System.Text.Json.Serialization;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;
using PelviTro.Shared.Contracts;
using Microsoft.EntityFrameworkCore;

namespace PelviTro.Infrastructure.Persistence;

/// Applies one pushed batch of change-log rows into this clinic's database, as
/// last-writer-wins by <see cref="Entity.Version" />, with ClinicId never taken
/// from the wire — it's forced to the live clinic context.
///
/// Deletes replicate: a payload-less delete row makes the applier load the existing
/// row including its tombstone and soft-delete it if it is still live. With
/// journaling on, the applied delete is journaled like any other change, so it
/// flows back out to the other clients on their next pull.
public sealed class SyncApplier : ISyncApplier
{
    // JournalChanges is the caller's gate: a SyncApplier is scoped to one request
    // (and one clinic), so the caller decides whether applied rows are journaled.
    private readonly PelviTroDbContext _db;
    private readonly IClinicContext _clinic;

    /// <summary>
    /// The flags are set on the shared context for its whole scope, so any other save through the
    /// same context in this request is also treated as a sync apply.
    /// </summary>
    public SyncApplier(PelviTroDbContext db, IClinicContext clinic, bool journalApplied = true)
    {
        _db = db;
        _clinic = clinic;
        _db.JournalChanges = journalApplied;
        _db.ApplyingSync = true;
    }

    /// <summary>
    /// Case-insensitive names let payloads from clients with a different casing policy bind;
    /// ignoring cycles keeps navigation back-references from failing deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>The synced entity types a client may push, by EntityType name. Only
    /// these are written: a pushed Users row or a ChangeLogEntry payload is never
    /// written directly by entity type, so a malicious or malformed push can't forge
    /// accounts or alter the journal. ClinicSettings is deliberately absent — it is a
    /// singleton both devices already seed, and disjoint GUIDs would mint a second row
    /// per device.</summary>
    private static readonly Dictionary<string, Type> Syncable = new(StringComparer.Ordinal)
    {
        ["Patient"] = typeof(PelviTro.Domain.Patients.Patient),
        ["Appointment"] = typeof(PelviTro.Domain.Scheduling.Appointment),
        ["Invoice"] = typeof(PelviTro.Domain.Billing.Invoice),
        ["Payment"] = typeof(PelviTro.Domain.Billing.Payment),
        ["Prescription"] = typeof(PelviTro.Domain.Prescriptions.Prescription),
        ["ToothChartEntry"] = typeof(PelviTro.Domain.Charting.ToothChartEntry),
        ["Material"] = typeof(PelviTro.Domain.Inventory.Material),
        ["StockMovement"] = typeof(PelviTro.Domain.Inventory.StockMovement),
        ["LabCase"] = typeof(PelviTro.Domain.Lab.LabCase),
        ["PatientRecall"] = typeof(PelviTro.Domain.Recalls.PatientRecall),
        ["RecallRule"] = typeof(PelviTro.Domain.Recalls.RecallRule),
        ["SentMessage"] = typeof(PelviTro.Domain.Comms.SentMessage),
        ["MessageTemplate"] = typeof(PelviTro.Domain.Comms.MessageTemplate),
        ["OptInState"] = typeof(PelviTro.Domain.Comms.OptInState),
        ["Expense"] = typeof(PelviTro.Domain.Expenses.Expense),
        ["WaitlistEntry"] = typeof(PelviTro.Domain.Scheduling.WaitlistEntry),
        ["BlockedTime"] = typeof(PelviTro.Domain.Scheduling.BlockedTime),
        ["NoteTemplate"] = typeof(PelviTro.Domain.Clinical.NoteTemplate),
        ["PatientFile"] = typeof(PelviTro.Domain.Clinical.PatientFile),
        ["VisitDraft"] = typeof(PelviTro.Domain.Clinical.VisitDraft),
        ["Location"] = typeof(PelviTro.Domain.Tenancy.Location),
        ["ServiceCatalogItem"] = typeof(PelviTro.Domain.Billing.ServiceCatalogItem),
        ["BillToCompany"] = typeof(PelviTro.Domain.Billing.BillToCompany),
        ["ClinicBankAccount"] = typeof(PelviTro.Domain.Tenancy.ClinicBankAccount),
    };

    /// <summary>
    /// Resolved once because the entity type is only known at run time; the generic query is closed
    /// per type in FindIncludingTombstonesAsync.
    /// </summary>
    private static readonly System.Reflection.MethodInfo QueryOneMethod =
        typeof(SyncApplier).GetMethod(nameof(QueryOneAsync), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;

    public async Task<SyncPushResponse> ApplyAsync(IReadOnlyList<ChangeRow> changes, CancellationToken ct = default)
    {
        // The signed-in clinic is the authority; everything else is set by this code.
        var clinicId = _clinic.CurrentClinicId
            ?? throw new InvalidOperationException("No clinic in context for a sync push.");

        var applied = 0;
        var skipped = 0;

        // Applied in the client's sequence order, so a later change to the same entity in one
        // batch sees the earlier one through the change tracker.
        foreach (var change in changes.OrderBy(c => c.Seq))
        {
            // Only the synced entity types are writable from the wire — anything else
            // (Users, ChangeLogEntry, unknown tables) is skipped.
            if (!Syncable.TryGetValue(change.EntityType, out var type) ||
                !Guid.TryParse(change.EntityId, out var id))
            {
                skipped++;
                continue;
            }

            // Includes soft-deleted rows: a pushed delete must find — and replay —
            // the existing tombstone rather than recreate the entity.
            var existing = await FindIncludingTombstonesAsync(type, id, ct);

            // The lookup ignores every query filter, the clinic one included, so a row
            // owned by another clinic is never updated, tombstoned or re-homed here.
            if (existing is IClinicOwned existingOwned && existingOwned.ClinicId != clinicId)
            {
                skipped++;
                continue;
            }

            // A delete change carries no payload: it tombstones the existing row if
            // that row is still live; anything else without a payload is skipped.
            if (string.IsNullOrWhiteSpace(change.Payload))
            {
                // Deleting an already-tombstoned row counts as skipped, so replaying the same
                // delete is a no-op and its version never climbs twice.
                if (change.Op == "delete" && existing is not null && !existing.IsDeleted)
                {
                    existing.IsDeleted = true;
                    // Bumping the version lets this tombstone win against an older update for the
                    // same row arriving later.
                    existing.Version++;
                    applied++;
                }
                else
                    skipped++;
                continue;
            }

            Entity? incoming;
            try
            {
                // A payload whose JSON is of some other Entity subtype, or not an entity, ends up
                // null and is skipped below.
                incoming = JsonSerializer.Deserialize(change.Payload, type, Json) as Entity;
            }
            catch (JsonException)
            {
                skipped++;
                continue;
            }

            // The payload's Id must match the row's EntityId, so a change row can't write to a
            // different entity than the one it names.
            if (incoming is null || incoming.Id != id)
            {
                skipped++;
                continue;
            }

            // Never trust the wire's tenancy.
            if (incoming is IClinicOwned owned) owned.ClinicId = clinicId;

            if (existing is null)
            {
                _db.Add(incoming);
                applied++;
            }
            else if (incoming.Version <= existing.Version)
            {
                skipped++; // existing row is at least as new
            }
            else
            {
                // Copies scalar values only; ClinicId was already forced above, so the stored
                // owner stays the live clinic.
                _db.Entry(existing).CurrentValues.SetValues(incoming);
                applied++;
            }
        }

        // One save for the whole batch: if it throws, none of the batch's changes are saved.
        await _db.SaveChangesAsync(ct);

        // The cursor is the highest journal sequence after the save, 0 for an empty journal; with
        // journaling on it includes the entries just written for this batch.
        var cursor = _db.ChangeLog.Any() ? _db.ChangeLog.Max(c => c.Seq) : 0L;
        return new SyncPushResponse(applied, skipped, cursor);
    }

    // The change tracker holds a tracked (but not yet saved) row ahead of the DB, so a
    // second change row for the same entity in one batch might not be in the DB yet —
    // check the tracker first before falling back to a query that ignores the filter.
    private async Task<Entity?> FindIncludingTombstonesAsync(Type type, Guid id, CancellationToken ct)
    {
        // Matches the exact CLR type, so a tracked row of another entity type sharing the GUID is
        // not returned.
        var tracked = _db.ChangeTracker.Entries<Entity>()
            .FirstOrDefault(e => e.Metadata.ClrType == type && e.Entity.Id == id);
        if (tracked is not null) return tracked.Entity;

        return await (Task<Entity?>)QueryOneMethod.MakeGenericMethod(type).Invoke(this, new object[] { id, ct })!;
    }

    private async Task<Entity?> QueryOneAsync<T>(Guid id, CancellationToken ct) where T : Entity =>
        await _db.Set<T>().IgnoreQueryFilters().FirstOrDefaultAsync(e => e.Id == id, ct);
}
