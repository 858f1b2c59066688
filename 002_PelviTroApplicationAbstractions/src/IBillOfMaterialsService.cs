using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Wires materials to catalog services and consumes them when a visit is delivered.
/// </summary>
public interface IBillOfMaterialsService
{
    /// <summary>The materials currently wired to a service (Settings → catalog editor).</summary>
    Task<IReadOnlyList<BomLineItem>> GetForServiceAsync(Guid serviceCatalogItemId, CancellationToken cancellationToken = default);

    /// <summary>Replace a service's materials wiring in one shot (the editor saves the whole list).</summary>
    Task SetForServiceAsync(Guid serviceCatalogItemId, IReadOnlyList<BomLineInput> lines, CancellationToken cancellationToken = default);

    /// <summary>
    /// Auto-consume materials for the services just delivered on a visit. Idempotent per
    /// (visit, material): a retry consumes only what wasn't consumed before.
    /// </summary>
    Task<BomConsumeResult> ConsumeForVisitAsync(Guid visitId, Guid patientId, Guid? providerId, IReadOnlyList<BomServiceQty> services, CancellationToken cancellationToken = default);
}
