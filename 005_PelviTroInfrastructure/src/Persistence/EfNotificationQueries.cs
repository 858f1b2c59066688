using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Recalls;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// The bell's items, built from the clinic's own rows: recalls due by <c>today</c> (overdue ones
/// as warnings) and materials at or below their reorder level. Newest day first.
/// </summary>
public sealed class EfNotificationQueries(PelviTroDbContext db) : INotificationQueries
{
    public async Task<IReadOnlyList<NotificationItem>> ListAsync(DateOnly today, CancellationToken ct = default)
    {
        var items = new List<NotificationItem>();

        var recalls = await db.PatientRecalls.AsNoTracking()
            .Where(r => r.Status == RecallStatus.Due && r.DueOn <= today)
            .ToListAsync(ct);
        var patientIds = recalls.Select(r => r.PatientId).Distinct().ToList();
        var names = (await db.Patients.AsNoTracking().Where(p => patientIds.Contains(p.Id)).ToListAsync(ct))
            .ToDictionary(p => p.Id, p => p.FullName);
        foreach (var r in recalls)
        {
            var overdue = r.DueOn < today;
            items.Add(new NotificationItem(
                Day(r.DueOn), "calendar", overdue ? "warning" : "info",
                $"{(overdue ? "Recall overdue" : "Recall due")}: {names.GetValueOrDefault(r.PatientId, "")}",
                IsUnread: true, NavPatientId: r.PatientId.ToString()));
        }

        // Decimals are compared in memory: SQLite cannot order or compare them in SQL.
        var materials = await db.Materials.AsNoTracking().OrderBy(m => m.Name).ToListAsync(ct);
        foreach (var m in materials.Where(m => m.IsLowStock))
            items.Add(new NotificationItem(
                Day(today), "package", "warning",
                $"Low stock: {m.Name} ({m.QtyOnHand.ToString("0.##", CultureInfo.InvariantCulture)} {m.Unit})",
                IsUnread: true));

        return items.OrderByDescending(i => i.Date, StringComparer.Ordinal).ToList();
    }

    private static string Day(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
