/*
 * Stores each patient's visit draft through EF Core and moves it through the Open and Completed
 * states. EnsureOpenAsync creates or fills in the open draft, and SaveAsync writes notes, the cart
 * as JSON, perio data and the discount. CompleteAsync attaches an invoice, stamps the patient's
 * last visit date and marks any linked appointment completed. ReopenAsync voids the newest
 * completed visit's invoice and sets that visit back to Open. All lookups of the open draft go
 * through OpenRowAsync.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Clinical;
using PelviTro.Domain.Scheduling;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfVisitDraftService : IVisitDraftService
{
    private readonly PelviTroDbContext _db;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Optional, but ReopenAsync throws when it is null.
    /// </summary>
    private readonly IInvoiceService? _invoices;
    /// <summary>
    /// Optional; ReopenAsync skips the audit entry when it is null.
    /// </summary>
    private readonly IAuditWriter? _audit;

    public EfVisitDraftService(PelviTroDbContext db, TimeProvider clock,
        IInvoiceService? invoices = null, IAuditWriter? audit = null)
    {
        _db = db;
        _clock = clock;
        _invoices = invoices;
        _audit = audit;
    }

    public async Task<VisitDraftData?> GetOpenAsync(Guid patientId, CancellationToken ct = default)
    {
        // The draft is only read here, so it is not tracked.
        var draft = await OpenRowAsync(patientId, track: false, ct);
        if (draft is null) return null;

        // A stored JSON "null" gives back an empty cart instead of null.
        var cart = JsonSerializer
            .Deserialize<List<VisitCartLineData>>(draft.CartJson) ?? new List<VisitCartLineData>();
        return new VisitDraftData(draft.Notes, cart, draft.BaselineSeq, draft.PerioJson,
            draft.DiscountKind, draft.DiscountValue);
    }

    public async Task SaveAsync(Guid patientId, VisitDraftData data, CancellationToken ct = default)
    {
        var now = _clock.GetUtcNow();
        // The row is tracked so the field changes below are saved by SaveChangesAsync.
        var draft = await OpenRowAsync(patientId, track: true, ct);
        if (draft is null)
        {
            // StartedAt and BaselineSeq are set only when the row is created, so later saves never
            // change them.
            draft = new VisitDraft
            {
                PatientId = patientId,
                StartedAt = now,
                BaselineSeq = data.BaselineSeq
            };
            _db.VisitDrafts.Add(draft);
        }

        draft.Notes = data.Notes;
        draft.CartJson = JsonSerializer.Serialize(data.Cart);
        draft.PerioJson = data.PerioJson;
        draft.DiscountKind = data.DiscountKind;
        draft.DiscountValue = data.DiscountValue;
        draft.UpdatedAt = now;
        await _db.SaveChangesAsync(ct);
    }

    public async Task CompleteAsync(Guid patientId, Guid invoiceId, CancellationToken ct = default)
    {
        var draft = await OpenRowAsync(patientId, track: true, ct);
        // If the patient has no open draft, nothing happens and no error is raised.
        if (draft is null) return;

        draft.Status = VisitStatus.Completed;
        draft.CompletedAt = _clock.GetUtcNow();
        draft.InvoiceId = invoiceId;

        var patient = await _db.Patients.FirstOrDefaultAsync(p => p.Id == patientId, ct);
        if (patient is not null)
            patient.LastVisit = DateOnly.FromDateTime(DateTime.UtcNow);

        // The completion is saved before the appointment step, so a failure there cannot undo it.
        await _db.SaveChangesAsync(ct);

        if (draft.AppointmentId is { } appointmentId)
        {
            // Any error while updating the appointment is swallowed, and the visit stays
            // completed.
            try
            {
                var appt = await _db.Appointments.FirstOrDefaultAsync(a => a.Id == appointmentId, ct);
                // A NoShow appointment keeps that status. Any other status is set to Completed.
                if (appt is not null && appt.Status != AppointmentStatus.NoShow)
                {
                    appt.Status = AppointmentStatus.Completed;
                    await _db.SaveChangesAsync(ct);
                }
            }
            catch
            {
            }
        }
    }

    public async Task<string?> ReopenAsync(Guid patientId, CancellationToken ct = default)
    {
        // This check runs before any database access.
        if (_invoices is null) throw new InvalidOperationException("Reopen requires an invoice service.");

        // The most recent completed visit, ordered in memory like ListCompletedAsync.
        var draft = (await _db.VisitDrafts.Where(
                x => x.PatientId == patientId && x.Status == VisitStatus.Completed).ToListAsync(ct))
            .OrderByDescending(d => d.CompletedAt ?? d.UpdatedAt).FirstOrDefault();
        // If there is no completed visit, or it has no invoice, the method returns null and
        // changes nothing.
        if (draft?.InvoiceId is not { } invoiceId) return null;
        // The invoice number is read before the void so it can go into the audit text and the
        // return value. It is null if no invoice row matches.
        var number = await _db.Invoices.Where(i => i.Id == invoiceId).Select(i => i.Number)
            .FirstOrDefaultAsync(ct);

        // If anything throws before CommitAsync, disposing the transaction rolls back the work
        // done on this context's connection.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        await _invoices.VoidAsync(invoiceId, "Vizita u rihap për ndryshim", ct);
        // Once the status is Open again, OpenRowAsync finds this draft.
        draft.Status = VisitStatus.Open;
        draft.InvoiceId = null;
        draft.CompletedAt = null;
        draft.UpdatedAt = _clock.GetUtcNow();
        await _db.SaveChangesAsync(ct);
        if (_audit is not null)
            await _audit.WriteAsync("visit.reopened", "VisitDraft", draft.Id.ToString(),
                $"Vizita u rihap — fatura {number} u anulua", ct);

        await tx.CommitAsync(ct);
        return number;
    }

    public async Task<Guid> EnsureOpenAsync(Guid patientId, Guid? appointmentId = null,
        Guid? locationId = null, CancellationToken ct = default)
    {
        // The appointment's location comes first. For example, an appointment at L1 with
        // locationId L2 gives L1. If the appointment is missing or has no location, the result is
        // L2.
        async Task<Guid?> ResolveLocationAsync()
        {
            if (appointmentId is { } aid)
            {
                var apptLoc = (await _db.Appointments.AsNoTracking()
                    .FirstOrDefaultAsync(a => a.Id == aid, ct))?.LocationId;
                if (apptLoc is not null) return apptLoc;
            }
            return locationId;
        }

        var draft = await OpenRowAsync(patientId, track: true, ct);
        if (draft is null)
        {
            draft = new VisitDraft
            {
                PatientId = patientId,
                AppointmentId = appointmentId,
                LocationId = await ResolveLocationAsync(),
                StartedAt = _clock.GetUtcNow(),
                UpdatedAt = _clock.GetUtcNow()
            };
            _db.VisitDrafts.Add(draft);
            // The new draft is saved at once, so the returned Id points to a stored row.
            await _db.SaveChangesAsync(ct);
        }
        else if (((appointmentId is not null && draft.AppointmentId is null) ||
                  (locationId is not null && draft.LocationId is null)))
        {
            // An existing draft only has empty fields filled in. A stored appointment or location
            // is never overwritten.
            if (appointmentId is not null && draft.AppointmentId is null)
                draft.AppointmentId = appointmentId;
            // The location is resolved from the appointmentId argument, not from the draft's
            // stored appointment.
            draft.LocationId ??= await ResolveLocationAsync();
            draft.UpdatedAt = _clock.GetUtcNow();
            await _db.SaveChangesAsync(ct);
        }

        // If there was nothing to fill in, the existing draft's Id is returned with no write.
        return draft.Id;
    }

    public async Task<IReadOnlyList<VisitEncounter>> ListCompletedAsync(Guid patientId,
        CancellationToken ct = default)
    {
        var drafts = await _db.VisitDrafts.AsNoTracking()
            .Where(d => d.PatientId == patientId && d.Status == VisitStatus.Completed)
            .ToListAsync(ct);

        // Visits are sorted newest first by CompletedAt, or by UpdatedAt when CompletedAt is null.
        var ordered = drafts
            .OrderByDescending(d => d.CompletedAt ?? d.UpdatedAt)
            .ToList();

        var locationIds = ordered.Where(d => d.LocationId is not null)
            .Select(d => d.LocationId!.Value)
            .Distinct()
            .ToList();
        // When no visit has a location, the Locations query is skipped.
        var locationNames = locationIds.Count == 0
            ? new Dictionary<Guid, string>()
            : (await _db.Locations.AsNoTracking()
                    .Where(l => locationIds.Contains(l.Id))
                    .ToListAsync(ct))
                .ToDictionary(l => l.Id, l => l.Name);

        // Null notes become an empty string. The location name is null when there is no location
        // id or no matching location.
        return ordered.Select(d => new VisitEncounter(
                d.Id,
                d.CompletedAt ?? d.UpdatedAt,
                d.Notes ?? "",
                d.InvoiceId,
                d.LocationId is { } lid && locationNames.TryGetValue(lid, out var n) ? n : null))
            .ToList();
    }

    /// <summary>
    /// Returns the first Open draft for the patient, tracked only when the caller will change it.
    /// </summary>
    private Task<VisitDraft?> OpenRowAsync(Guid patientId, bool track, CancellationToken ct) =>
        (track ? _db.VisitDrafts : _db.VisitDrafts.AsNoTracking())
        .FirstOrDefaultAsync(d => d.PatientId == patientId && d.Status == VisitStatus.Open, ct);
}
