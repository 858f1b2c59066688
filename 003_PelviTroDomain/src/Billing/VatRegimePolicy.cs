using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Billing;

/// <summary>The tax treatment a line really gets under the clinic's VAT regime.</summary>
public static class VatRegimePolicy
{
    /// <summary>A clinic not registered for VAT charges none: every line is exempt. A registered one keeps the line's own treatment.</summary>
    public static TaxTreatment Effective(VatRegime regime, TaxTreatment lineTax)
        => regime == VatRegime.NotRegistered ? TaxTreatment.Exempt : lineTax;
}
