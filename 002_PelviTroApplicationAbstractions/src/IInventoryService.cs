using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Receiving, consuming, adjusting and creating materials.
/// </summary>
public interface IInventoryService
{
    /// <summary>
    /// Each received batch can carry its own lot number, expiry date, supplier and unit cost, which
    /// later feed the cost of goods.
    /// </summary>
    Task<InventoryResult> ReceiveAsync(Guid materialId, decimal qty, decimal unitCost,
        string? lotNumber = null, DateOnly? expiry = null, string? supplier = null,
        Guid? locationId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes stock away by the given quantity, unlike AdjustAsync, which sets an absolute level.
    /// </summary>
    Task<InventoryResult> ConsumeAsync(Guid materialId, decimal qty,
        Guid? locationId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Manually reconcile the stock level to an absolute target. Writes a deliberate,
    /// audited delta movement crediting the oldest lot. Permission-gated: only
    /// RoleDefaults.Manager and RoleDefaults.Owner may call this; assistants and doctors are denied.
    /// </summary>
    Task<InventoryResult> AdjustAsync(Guid materialId, decimal qty,
        Guid? locationId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The starting quantity and its cost become the material's opening stock.
    /// </summary>
    Task<Guid> CreateMaterialAsync(string name, string sku, string unit,
        decimal reorderLevel, decimal initialQty, decimal initialCost,
        Guid? locationId = null, CancellationToken cancellationToken = default);
}
