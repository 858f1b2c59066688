/*
 * Keeps a clinic waiting list in the database: entries are added with a UTC timestamp, listed
 * oldest first while still Waiting, and then retired as Seated or Booked. Listing reads waiting
 * rows without tracking, fetches the linked patients' phone numbers in one extra query, and
 * projects each row to a WaitlistItem with computed initials. Seat and Book share one retire path
 * that only changes rows still Waiting.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Scheduling;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Clinic-wide waiting list — patients with no confirmed slot. Rows are
/// retired either by seating the patient (Seat) or by booking them (Book).
/// </summary>
public sealed class EfWaitlistService : IWaitlistService
{
    private readonly PelviTroDbContext _db;
    private readonly TimeProvider _clock;

    public EfWaitlistService(PelviTroDbContext db, TimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    public async Task<IReadOnlyList<WaitlistItem>> ListAsync(CancellationToken ct = default)
    {
        var waiting = await _db.Waitlist.AsNoTracking()
            .Where(w => w.Status == WaitlistStatus.Waiting).ToListAsync(ct);
        // Sorting happens in memory after the query, oldest CreatedAt first.
        waiting = waiting.OrderBy(w => w.CreatedAt).ToList();

        // Mobile number resolved from linked patients in one lookup.
        var patientIds = waiting.Where(w => w.PatientId != null)
            .Select(w => w.PatientId!.Value).Distinct().ToList();
        // When no entry links a patient, the patient query is skipped. An entry with no patient,
        // or whose patient is not found, gets a null phone.
        var phoneById = patientIds.Count == 0
            ? new Dictionary<Guid, string>()
            : (await _db.Patients.AsNoTracking()
                .Where(p => patientIds.Contains(p.Id))
                .ToListAsync(ct))
                .ToDictionary(p => p.Id, p => p.Phone);

        return waiting.Select(w => new WaitlistItem(
            w.Id,
            w.Name,
            Initials(w.Name),
            w.Kind == WaitlistKind.WalkIn,
            w.IsUrgent,
            w.Note,
            w.PatientId,
            w.PatientId != null && phoneById.TryGetValue(w.PatientId.Value, out var ph) ? ph : null))
            .ToList();
    }

    public async Task<Guid> AddAsync(
        string name, bool walkIn, bool urgent, string note,
        Guid? patientId = null, CancellationToken ct = default)
    {
        var entry = new WaitlistEntry
        {
            Name = name,
            Kind = walkIn ? WaitlistKind.WalkIn : WaitlistKind.Standby,
            IsUrgent = urgent,
            Note = note,
            PatientId = patientId,
            CreatedAt = _clock.GetUtcNow()
        };
        _db.Waitlist.Add(entry);
        await _db.SaveChangesAsync(ct);
        // The id of the saved entry is what callers later pass to SeatAsync or BookAsync.
        return entry.Id;
    }

    public Task SeatAsync(Guid id, CancellationToken ct = default) =>
        Retire(id, WaitlistStatus.Seated, ct);

    public Task BookAsync(Guid id, CancellationToken ct = default) =>
        Retire(id, WaitlistStatus.Booked, ct);

    private async Task Retire(Guid id, WaitlistStatus status, CancellationToken ct)
    {
        var entry = await _db.Waitlist.FindAsync([id], ct);
        // An unknown id or an already retired entry returns without saving. A second Seat or Book
        // call therefore leaves the first outcome in place.
        if (entry is null || entry.Status != WaitlistStatus.Waiting) return;
        entry.Status = status;
        await _db.SaveChangesAsync(ct);
    }

    private static string Initials(string name)
    {
        // Splitting drops repeated spaces. For example, "ana  maria rama" gives three parts and
        // the initials "AR".
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        var first = parts[0][0];
        // A single word yields a trailing space, which Trim removes, so "ana" gives "A". An empty
        // or spaces-only name returns "" at the check above.
        var last = parts.Length > 1 ? parts[^1][0] : ' ';
        return $"{char.ToUpperInvariant(first)}{char.ToUpperInvariant(last)}".Trim();
    }
}
