using PelviTro.Domain.Tenancy;

namespace PelviTro.Application.Abstractions;

// Append-only cross-tenant audit log.
public interface IPlatformAudit
{
    // Appends one entry. `tenantId` is null for pre-tenant/global actions
    // (e.g. a failed admin login). `platformUserId` is the acting platform user id when known.
    Task WriteAsync(string action, Guid? tenantId, string detail, string actor,
        Guid? platformUserId = null, CancellationToken ct = default);

    // Recent entries — for the platform audit viewer. `tenantId`
    // narrows to one tenant when set.
    Task<IReadOnlyList<PlatformAuditEntry>> ReadRecentAsync(int take = 100, Guid? tenantId = null, CancellationToken ct = default);
}
