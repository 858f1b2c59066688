/*
 * Immutable records carrying a tenant's preconfiguration: fiscal and currency settings, priced
 * catalog items and bank accounts, each compared by value.
 */
namespace PelviTro.Shared.Contracts;

public sealed record TenantPreconfig(
    bool Enabled,
    string? ClinicLegalName,
    string? VatNumber,
    string? FiscalNumber,
    int? VatRegime,
    string? Currency,
    DateTimeOffset? ProfileAppliedAt);

/// <summary>
/// Price uses decimal, which keeps exact base-10 amounts without binary rounding.
/// </summary>
public sealed record PreconfigCatalogItem(Guid Id, string Name, decimal Price, string? Category);

public sealed record PreconfigBankAccount(Guid Id, string? Label, string? BankName, string? Iban);
