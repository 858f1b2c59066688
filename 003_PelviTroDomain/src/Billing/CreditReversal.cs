namespace PelviTro.Domain.Billing;

/// <summary>
/// Splits a credit note into the negative net/VAT parts it reverses, in the proportions of the
/// credited invoice.
/// </summary>
public static class CreditReversal
{
    /// <summary>
    /// A credit of 59.00 on an invoice of 118.00 (vat18 18.00) gives net -50.00, vat18 -9.00,
    /// grand -59.00. Without invoice totals the whole amount reverses as net.
    /// </summary>
    public static (decimal Net, decimal Vat8, decimal Vat18, decimal Grand, decimal Exempt) Split(
        decimal amount, decimal invoiceNet, decimal invoiceVat8, decimal invoiceVat18, decimal invoiceGrand,
        decimal invoiceExempt)
    {
        if (invoiceGrand <= 0m) return (-amount, 0m, 0m, -amount, 0m);
        var share = amount / invoiceGrand;
        var vat8 = Round(invoiceVat8 * share);
        var vat18 = Round(invoiceVat18 * share);
        var exempt = Round(invoiceExempt * share);
        return (-(amount - vat8 - vat18), -vat8, -vat18, -amount, -exempt);
    }

    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
