namespace PelviTro.Domain.Billing;

/// <summary>
/// IncludesVat prices already contain tax; ExcludesVat prices have tax added.
/// </summary>
public enum PricingMode { ExcludesVat, IncludesVat }
