/*
 * Looks up a clinic's status by clinic id and returns it as a TenantGateStatus.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

// Pre-login tenant status check.
public interface ITenantGate
{
    Task<TenantGateStatus> CheckClinicAsync(Guid clinicId, CancellationToken ct = default);
}
