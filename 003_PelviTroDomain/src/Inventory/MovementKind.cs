namespace PelviTro.Domain.Inventory;

/// <summary>The kind of a stock movement. A dose <see cref="Consume"/> is tied to a prescription.</summary>
public enum MovementKind { Receive, Consume, Adjust }
