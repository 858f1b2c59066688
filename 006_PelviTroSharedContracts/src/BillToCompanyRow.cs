namespace PelviTro.Shared.Contracts;

/// <summary>Customer row for Bill-To autocomplete; maps from <c>customers</c> (companies subset).</summary>
public sealed record BillToCompanyRow(
    Guid Id,
    string Name,
    string FiscalNumber,
    string VatNumber,
    string? Nui = null);
