/*
 * Positional record for one invoice line: description, decimal unit price, integer quantity,
 * TaxTreatment.
 */
using PelviTro.Domain.Billing;

namespace PelviTro.Application.Abstractions;

public sealed record InvoiceLineInput(
    string Description,
    decimal UnitPrice,
    int Quantity,
    TaxTreatment Tax);
