/*
 * Immutable records hold the patient, address and money figures plus item lines that a PDF invoice
 * receipt is built from; Credited, Refunded and both NUI fields may be omitted.
 */
namespace PelviTro.Shared.Contracts;

/// <summary>Data contract for an invoice-style receipt (PDF).</summary>
public sealed record InvoiceReceiptData(
    Guid Id, string Number, DateTimeOffset IssuedAt,
    string PatientName, string PatientCode, string? BillToCompany,
    string? AddressStreet, string? AddressCity, string? AddressPostalCode,
    decimal Net, decimal Discount, decimal Vat8, decimal Vat18, decimal Grand, decimal Paid, int Status,
    IReadOnlyList<InvoiceReceiptLine> Lines,
    decimal Credited = 0m, decimal Refunded = 0m,
    string? ClinicNui = null, string? CompanyNui = null);

/// <summary>
/// One item row; LineTotal is stored as given, not computed from Quantity and UnitPrice.
/// </summary>
public sealed record InvoiceReceiptLine(string Description, int Quantity, decimal UnitPrice, decimal LineTotal, int Tax);
