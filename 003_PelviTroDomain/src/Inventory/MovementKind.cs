namespace PelviTro.Domain.Inventory;

/// <summary>The kind of a stock movement. A dose <see cref="Consumption"/> is tied to a prescription;
/// <see cref="ConsumeMaterial"/> is material used by a billed service on a visit.</summary>
public enum MovementKind { Receipt, Consumption, Adjustment, ConsumeMaterial }
