/*
 * Runs the patient recall workflow over the EF Core context. Active rules create recall rows, due
 * rows are reminded through the comms service, and reminded rows advance to Booked or Converted as
 * appointments appear. Each operation loads whole tables into memory and filters them with LINQ.
 * Writing operations save once, only when something changed, and return how many rows they created
 * or changed. A row can be reminded only after it is generated, and reconciled only after it is
 * reminded; DueAsync and ConversionAsync only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Patients;
using PelviTro.Domain.Recalls;
using PelviTro.Domain.Scheduling;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// The clock supplies the reminded, booked and converted timestamps, so a supplied TimeProvider
/// fixes them.
/// </summary>
public sealed class EfRecallService(PelviTroDbContext db, ICommsService comms, TimeProvider clock) : IRecallService
{
    // Seeded communications template the reminder dispatches through; its tokens
    // are the resolved patient's name, the due date and the clinic's phone.
    private const string RecallTemplateKey = "recall-6m";

    public async Task<IReadOnlyList<DueRecall>> DueAsync(DateOnly asOf, CancellationToken cancellationToken = default)
    {
        var recalls = await db.PatientRecalls.AsNoTracking().ToListAsync(cancellationToken);
        var patients = await db.Patients.AsNoTracking().ToListAsync(cancellationToken);
        // ToDictionary throws if two patients share an Id; a recall whose patient is missing or
        // has a blank name shows a dash.
        var names = patients.ToDictionary(p => p.Id, p => p.FullName);

        // DaysOverdue is asOf minus DueOn in days: due on the 1st, checked on the 11th gives 10,
        // and due today gives 0. Most overdue comes first, with ties ordered by name, ignoring
        // case.
        return recalls
            // Only pending or reminded recalls that have fallen due surface as due work.
            .Where(r => r.DueOn <= asOf && r.Status is RecallStatus.Due or RecallStatus.Reminded)
            .Select(r => new DueRecall(
                r.PatientId,
                names.TryGetValue(r.PatientId, out var n) && !string.IsNullOrWhiteSpace(n) ? n : "—",
                r.DueOn,
                asOf.DayNumber - r.DueOn.DayNumber))
            .OrderByDescending(d => d.DaysOverdue)
            .ThenBy(d => d.PatientName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<int> GenerateDueAsync(DateOnly asOf, CancellationToken cancellationToken = default)
    {
        var rules = (await db.RecallRules.AsNoTracking().ToListAsync(cancellationToken))
            .Where(r => r.Active).ToList();
        // With no active rules nothing is created, and patients are never loaded.
        if (rules.Count == 0) return 0;

        var patients = await db.Patients.AsNoTracking().ToListAsync(cancellationToken);

        // Never duplicate: a patient already tracking this rule — in any status — is
        // left alone (an advanced row keeps its status and AppointmentId intact).
        var existing = (await db.PatientRecalls.AsNoTracking().ToListAsync(cancellationToken))
            .Select(r => (r.PatientId, r.RuleId)).ToHashSet();

        var created = 0;
        foreach (var rule in rules)
        {
            foreach (var patient in patients)
            {
                if (patient.LastVisit is not { } last) continue; // no visit to anchor from
                if (existing.Contains((patient.Id, rule.Id))) continue;

                // DateOnly.AddMonths clamps to the month's end, so a last visit on 31 August plus
                // 6 months falls due on the last day of February.
                var due = last.AddMonths(rule.IntervalMonths);
                // A due date equal to asOf counts as due.
                if (due > asOf) continue; // not yet due

                db.PatientRecalls.Add(new PatientRecall
                {
                    PatientId = patient.Id,
                    RuleId = rule.Id,
                    LastVisit = last,
                    DueOn = due,
                });
                // Keeps the in-memory set matching the rows pending save.
                existing.Add((patient.Id, rule.Id));
                created++;
            }
        }

        // All new rows are committed in one SaveChanges.
        if (created > 0) await db.SaveChangesAsync(cancellationToken);
        return created;
    }

    public async Task<int> SendRemindersAsync(DateOnly asOf, CancellationToken cancellationToken = default)
    {
        // The audited dispatch path is keyed by PatientId, one call per recall, so a
        // patient with several due recalls gets one reminder each.
        var all = await db.PatientRecalls.ToListAsync(cancellationToken);
        // The recall query above is tracked, so status changes made below are persisted by the
        // final save. Only Due rows are sent, so a reminded row is not sent again, while a failed
        // send leaves the row Due.
        var due = all.Where(r => r.DueOn <= asOf && r.Status == RecallStatus.Due).ToList();
        if (due.Count == 0) return 0;

        var patients = await db.Patients.AsNoTracking().ToListAsync(cancellationToken);
        var names = patients.ToDictionary(p => p.Id, p => p.FullName);
        // Without a clinic settings row, the phone token is empty.
        var phone = (await db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken))?.Phone ?? "";

        var sent = 0;
        foreach (var recall in due)
        {
            var name = names.TryGetValue(recall.PatientId, out var n) && !string.IsNullOrWhiteSpace(n) ? n : "—";
            var date = recall.DueOn.ToString("dd/MM/yyyy");
            // Each value is offered under two keys, so the template may use either key.
            var tokens = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["name"] = name, ["emri"] = name, ["due"] = date, ["data"] = date, ["phone"] = phone, ["telefoni"] = phone,
            };

            var result = await comms.SendAsync(recall.PatientId, RecallTemplateKey, tokens, cancellationToken);
            if (!result.Sent) continue; // no email on file / provider refused — stay pending, retried next run

            // These edits on tracked rows are written by the single save after the loop.
            recall.Status = RecallStatus.Reminded;
            recall.RemindedAt = clock.GetUtcNow();
            recall.SentMessageId = result.SentMessageId;
            sent++;
        }

        if (sent > 0) await db.SaveChangesAsync(cancellationToken);
        return sent;
    }

    public async Task<int> ReconcileAsync(DateOnly asOf, CancellationToken cancellationToken = default)
    {
        // A booking is working the recall once the patient has any non-cancelled
        // appointment on/after the day they were reminded.
        var recalls = await db.PatientRecalls.ToListAsync(cancellationToken);
        // Converted rows are not candidates, so a conversion is final.
        var candidates = recalls.Where(r =>
            (r.Status == RecallStatus.Reminded && r.RemindedAt != null) ||
            (r.Status == RecallStatus.Booked && r.BookedAt != null)).ToList();
        if (candidates.Count == 0) return 0;

        var appointments = await db.Appointments.AsNoTracking().ToListAsync(cancellationToken);
        var now = clock.GetUtcNow();
        var advanced = 0;

        foreach (var recall in candidates)
        {
            // The reminder day and appointment starts are both compared as UTC dates, so an
            // appointment earlier on the reminder day still counts.
            var remindedOn = DateOnly.FromDateTime(recall.RemindedAt!.Value.UtcDateTime.Date);

            var working = appointments
                .Where(a => a.PatientId == recall.PatientId
                            && a.Status != AppointmentStatus.Cancelled
                            && DateOnly.FromDateTime(a.Start.UtcDateTime.Date) >= remindedOn)
                .OrderBy(a => a.Start)
                .ToList();
            if (working.Count == 0) continue;
            // The first completed appointment in start order becomes the converting booking.
            var booking = working.FirstOrDefault(a => a.Status == AppointmentStatus.Completed);

            // A Booked row can move to Converted, and a Reminded row can go straight to Converted.
            if (booking is not null && recall.Status != RecallStatus.Converted)
            {
                // Visited → Converted. BookedAt keeps the first working booking.
                recall.Status = RecallStatus.Converted;
                // A row that skipped Booked gets BookedAt set to now; otherwise the earlier value
                // stays.
                recall.BookedAt ??= now;
                recall.ConvertedAt = now;
                recall.AppointmentId = booking.Id;
                advanced++;
            }
            else if (booking is null && recall.Status == RecallStatus.Reminded)
            {
                // A live working booking exists but it has not been visited yet.
                recall.Status = RecallStatus.Booked;
                recall.BookedAt = now;
                // The earliest working appointment is recorded.
                recall.AppointmentId = working[0].Id;
                advanced++;
            }
        }

        if (advanced > 0) await db.SaveChangesAsync(cancellationToken);
        return advanced;
    }

    public async Task<RecallConversion> ConversionAsync(CancellationToken cancellationToken = default)
    {
        var recalls = await db.PatientRecalls.AsNoTracking().ToListAsync(cancellationToken);
        // Every status other than Due counts as reminded. With 4 Due, 3 Reminded, 2 Booked and 1
        // Converted rows, reminded is 6, worked is 3 and the rate is 0.5.
        var reminded = recalls.Count(r => r.Status != RecallStatus.Due);
        var booked = recalls.Count(r => r.Status == RecallStatus.Booked);
        var converted = recalls.Count(r => r.Status == RecallStatus.Converted);
        var worked = booked + converted;
        // With nothing reminded, the rate is 0 rather than a division by zero.
        var rate = reminded == 0 ? 0 : (double)worked / reminded;
        return new RecallConversion(reminded, booked, converted, rate);
    }
}
