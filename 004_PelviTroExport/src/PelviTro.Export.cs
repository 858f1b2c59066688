/*
 * Holds the caption strings for an invoice or receipt as one immutable positional record with
 * value equality.
 */
namespace PelviTro.Export;
/// <summary>
/// The first fifteen labels are required; the last eight have defaults, so callers can leave them
/// out.
/// </summary>
public sealed record InvoiceReceiptLabels(string Title, string For, string BillTo, string Date, string ColItem, string ColQty, string ColUnit, string ColTotal, string Subtotal, string Discount, string Vat, string Grand, string Paid, string Balance, string Thanks, string ColVat = "VAT", string BankHeading = "Bank", string PaidStamp = "PAID", string Credit = "Credit", string Refunded = "Refund", string Exempt = "Exempt", string Nui = "NUI", string ExVatNote = "");
