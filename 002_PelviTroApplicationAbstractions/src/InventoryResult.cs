/*
 * Immutable record with on-hand quantity, average cost, cost of goods and a low-stock flag.
 */
namespace PelviTro.Application.Abstractions;

public sealed record InventoryResult(decimal QtyOnHand, decimal AvgCost, decimal Cogs, bool IsLowStock);
