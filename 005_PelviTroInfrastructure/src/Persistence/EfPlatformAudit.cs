using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// The append-only cross-tenant audit log. Each write is saved at once, together with the
/// caller's pending platform changes (EfPlatformService and EfLicenseService rely on that).
/// </summary>
public sealed class EfPlatformAudit(PelviTroDbContext db, TimeProvider clock) : IPlatformAudit
{
    public async Task WriteAsync(string action, Guid? tenantId, string detail, string actor,
        Guid? platformUserId = null, CancellationToken ct = default)
    {
        // Seq continues from the highest stored value, so entries keep their write order.
        var seq = await db.PlatformAudit.IgnoreQueryFilters().MaxAsync(a => (long?)a.Seq, ct) ?? 0L;
        db.PlatformAudit.Add(new PlatformAuditEntry
        {
            Action = action,
            TenantId = tenantId,
            Detail = detail,
            Actor = actor,
            PlatformUserId = platformUserId,
            At = clock.GetUtcNow(),
            Seq = seq + 1,
        });
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<PlatformAuditEntry>> ReadRecentAsync(int take = 100, Guid? tenantId = null, CancellationToken ct = default)
    {
        var query = db.PlatformAudit.AsNoTracking();
        if (tenantId is { } tid)
            query = query.Where(a => a.TenantId == tid);
        return await query.OrderByDescending(a => a.Seq).Take(take).ToListAsync(ct);
    }
}
