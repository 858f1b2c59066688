namespace PelviTro.Domain.Billing;

/// <summary>The per-line treatment flag a receptionist picks: the regime's standard rate, 8%, or 0.</summary>
public enum TaxTreatment { Exempt = 0, Reduced8 = 8, Standard18 = 18 }
