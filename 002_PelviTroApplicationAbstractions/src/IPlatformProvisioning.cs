using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IPlatformProvisioning
{
    // Provision a clinic tenant + its first Admin user from the platform layer.
    Task<ProvisionTenantResult> ProvisionAsync(ProvisionTenantInput input, string actor, Guid? platformUserId = null, CancellationToken ct = default);

    // Reset the clinic Admin's password back to a default.
    Task<string> ResetClinicAdminPasswordAsync(Guid clinicId, CancellationToken ct = default);
}
