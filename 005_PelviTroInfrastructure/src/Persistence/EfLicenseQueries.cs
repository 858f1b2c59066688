/*
 * Lists license grants read without change tracking, optionally limited to one tenant and ordered
 * newest issue first, each paired in memory with its tenant name and, when it has a clinic, the
 * clinic name. The name dictionaries for all tenants and clinics load only after at least one
 * grant is found.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>Read-side license-ledger queries (EF Core), resolving the tenant/clinic names
/// shown alongside each grant.</summary>
public sealed class EfLicenseQueries : ILicenseQueries
{
    private readonly PelviTroDbContext _db;

    public EfLicenseQueries(PelviTroDbContext db) { _db = db; }

    public async Task<IReadOnlyList<LicenseGrantItem>> GrantsAsync(Guid? tenantId = null, CancellationToken ct = default)
    {
        var query = _db.LicenseGrants.AsNoTracking();
        // A null tenantId leaves the query unfiltered, so grants of every tenant are returned.
        if (tenantId is { } tid)
            query = query.Where(g => g.TenantId == tid);

        var grants = await query.ToListAsync(ct);
        // Returning here skips both name lookups when no grant matches.
        if (grants.Count == 0)
            return Array.Empty<LicenseGrantItem>();

        // Resolve names in two lookups.
        var tenantNames = await _db.Tenants.AsNoTracking()
            .ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        var clinicNames = await _db.Clinics.AsNoTracking()
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);

        // Sorting runs in memory after loading; an unknown tenant yields an empty name, an unknown
        // or absent clinic yields null.
        return grants
            .OrderByDescending(g => g.IssuedAt)
            .Select(g => new LicenseGrantItem(
                g.Id, g.TenantId,
                tenantNames.GetValueOrDefault(g.TenantId, ""),
                g.ClinicId,
                g.ClinicId is { } cid ? clinicNames.GetValueOrDefault(cid) : null,
                g.KeyHash,
                g.IssuedAt,
                g.LastRenewedAt, g.ValidUntil,
                g.GraceDays, g.MaxSeats,
                g.IssuedById, g.Revoked))
            .ToList();
    }
}
