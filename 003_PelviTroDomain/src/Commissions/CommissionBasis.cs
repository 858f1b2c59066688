namespace PelviTro.Domain.Commissions;

/// <summary>What a dentist's commission is computed on.</summary>
public enum CommissionBasis
{
    /// <summary>The recognised net of the completed work (net of discount and tax) — the raised-bill basis.</summary>
    Net = 0,

    /// <summary>The amount actually collected against those invoices — the cash basis.</summary>
    Collected = 1,
}
