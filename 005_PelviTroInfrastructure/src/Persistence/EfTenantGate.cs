using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Tenancy;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Reads the clinic's owning tenant's status behind <see cref="ITenantGate"/>. A missing clinic,
/// a clinic without a tenant, or a missing tenant returns a null tenant id.
/// </summary>
public sealed class EfTenantGate : ITenantGate
{
    private readonly PelviTroDbContext _db;

    public EfTenantGate(PelviTroDbContext db) => _db = db;

    public async Task<TenantGateStatus> CheckClinicAsync(Guid clinicId, CancellationToken ct = default)
    {
        var clinic = await _db.Clinics.AsNoTracking().FirstOrDefaultAsync(c => c.Id == clinicId, ct);
        // A clinic whose TenantId is Guid.Empty counts as having no tenant. Like a missing clinic,
        // it reports Active, so users are not blocked for lack of a tenant.
        if (clinic is null || clinic.TenantId == Guid.Empty) return new TenantGateStatus(null, TenantStatus.Active);

        // This second query runs only once a non-empty tenant id is known.
        var tenant = await _db.Tenants.AsNoTracking().FirstOrDefaultAsync(t => t.Id == clinic.TenantId, ct);
        return tenant is null
            ? new TenantGateStatus(null, TenantStatus.Active)     // orphan pointer — don't lock users out
            : new TenantGateStatus(tenant.Id, tenant.Status);
    }
}
