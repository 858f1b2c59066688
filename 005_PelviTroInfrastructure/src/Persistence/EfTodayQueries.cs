/*
 * Builds the read-only Today Dashboard board for one day and an optional location. BoardAsync
 * loads appointments and keeps those on that day. It then fetches the patients, their non-voided
 * invoices, and the payments, credit notes and refunds on those invoices, skipping each query when
 * it would have no ids to match. These become a rounded outstanding balance per patient, from
 * which it projects schedule rows, a waiting list, status counts and a receivable total. Every
 * query runs without change tracking.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Scheduling;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// EF-backed <see cref="ITodayQueries"/> — read-only aggregation behind the Today Dashboard screen.
/// </summary>
public sealed class EfTodayQueries : ITodayQueries
{
    private readonly PelviTroDbContext _db;
    public EfTodayQueries(PelviTroDbContext db) => _db = db;

    public async Task<TodayBoard> BoardAsync(DateOnly day, Guid? locationId = null, CancellationToken ct = default)
    {
        // Day and location filtering happen in memory after this load, and the day is the UTC
        // calendar date of Start, not a local date.
        var appts = await _db.Appointments.AsNoTracking().ToListAsync(ct);
        var dayAppts = appts
            .Where(a => DateOnly.FromDateTime(a.Start.UtcDateTime) == day)
            .Where(a => locationId is null || a.LocationId == locationId)
            .OrderBy(a => a.Start)
            .ToList();

        var patientIds = dayAppts.Select(a => a.PatientId).Distinct().ToList();
        var nameById = patientIds.Count == 0
            ? new Dictionary<Guid, string>()
            : (await _db.Patients.AsNoTracking().Where(p => patientIds.Contains(p.Id)).ToListAsync(ct))
              .ToDictionary(p => p.Id, p => p.FullName);

        // invoices belonging to these patients, then outstanding by (re)computation
        var invs = patientIds.Count == 0
            ? new List<Invoice>()
            : await _db.Invoices.AsNoTracking().Where(i => patientIds.Contains(i.PatientId) && i.Status != InvoiceStatus.Voided).ToListAsync(ct);
        // Voided invoices were excluded above, so their payments, credits and refunds are never
        // fetched or counted.
        var invoiceIds = invs.Select(i => i.Id).ToHashSet();
        var paidByInvoice = invoiceIds.Count == 0
            ? new Dictionary<Guid, decimal>()
            : (await _db.Payments.AsNoTracking().Where(p => invoiceIds.Contains(p.InvoiceId)).ToListAsync(ct))
              .GroupBy(p => p.InvoiceId).ToDictionary(g => g.Key, g => g.Sum(p => p.Amount));
        var creditByInvoice = invoiceIds.Count == 0
            ? new Dictionary<Guid, decimal>()
            : (await _db.CreditNotes.AsNoTracking().Where(c => invoiceIds.Contains(c.InvoiceId)).ToListAsync(ct))
              .GroupBy(c => c.InvoiceId).ToDictionary(g => g.Key, g => g.Sum(c => c.Amount));
        var refundByInvoice = invoiceIds.Count == 0
            ? new Dictionary<Guid, decimal>()
            : (await _db.Refunds.AsNoTracking().Where(r => invoiceIds.Contains(r.InvoiceId)).ToListAsync(ct))
              .GroupBy(r => r.InvoiceId).ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));

        // Each invoice's outstanding amount is computed with missing payment, credit or refund
        // totals taken as zero, then summed per patient and rounded once per patient.
        var balanceByPatient = invs.GroupBy(i => i.PatientId)
            .ToDictionary(g => g.Key, g => BillingBalance.Round(g.Sum(i => BillingBalance.Outstanding(i.Grand,
                GetAmountOrZero(creditByInvoice, i.Id),
                GetAmountOrZero(paidByInvoice, i.Id),
                GetAmountOrZero(refundByInvoice, i.Id)))));

        // Patients with no open invoices show a balance of 0, and patients missing from the name
        // lookup show "—".
        decimal Bal(Guid patientId) => balanceByPatient.GetValueOrDefault(patientId, 0m);
        string Name(Guid patientId) => nameById.GetValueOrDefault(patientId, "—");

        var schedule = dayAppts.Select(a => new TodayAppointment(a.Id, a.PatientId, a.Start, Name(a.PatientId), a.Reason, (int)a.Status)).ToList();
        // Only checked-in appointments appear in the waiting list.
        var waiting = dayAppts.Where(a => a.Status == AppointmentStatus.CheckedIn)
            .Select(a => new TodayWaiting(a.PatientId, Name(a.PatientId), Initials(Name(a.PatientId)), a.Reason ?? string.Empty, Bal(a.PatientId)))
            .ToList();

        int Count(params AppointmentStatus[] s) => dayAppts.Count(a => s.Contains(a.Status));
        // Booked and Confirmed both count as upcoming.
        var upcoming = Count(AppointmentStatus.Booked, AppointmentStatus.Confirmed);
        var awaiting = Count(AppointmentStatus.CheckedIn);
        var completed = Count(AppointmentStatus.Completed);
        var inProgress = Count(AppointmentStatus.InChair);
        var noShow = Count(AppointmentStatus.NoShow);
        // Only positive balances are added, so a patient in credit doesn't lower the total;
        // patientIds is distinct, so each patient counts once.
        var receivable = patientIds.Select(Bal).Where(b => b > 0m).Sum();

        return new TodayBoard(schedule, waiting, upcoming, inProgress, awaiting, completed, noShow, receivable);
    }

    /// <summary>
    /// Takes the first letters of the first and last words, upper-cased: "ada mae lovelace" gives
    /// "AL", and "Ada" gives "A " trimmed to "A"; an empty or all-space name gives "".
    /// </summary>
    private static string Initials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        var first = parts[0][0];
        var last = parts.Length > 1 ? parts[^1][0] : ' ';
        return $"{char.ToUpperInvariant(first)}{char.ToUpperInvariant(last)}".Trim();
    }

    internal static decimal GetAmountOrZero(IReadOnlyDictionary<Guid, decimal> d, Guid id)
        => d.TryGetValue(id, out var amount) ? amount : 0m;
}
