namespace PelviTro.Domain.Billing;

/// <summary>
/// Inclusive prices already contain tax; Exclusive prices have tax added.
/// </summary>
public enum PricingMode { Exclusive, Inclusive }
