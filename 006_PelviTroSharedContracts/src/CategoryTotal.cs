namespace PelviTro.Shared.Contracts;

/// <summary>Subtotal of monetary amounts per category.</summary>
public sealed record CategoryTotal(int Category, decimal Total);
