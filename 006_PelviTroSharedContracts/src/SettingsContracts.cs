namespace PelviTro.Shared.Contracts;

/// <summary>
/// Clinic profile and settings.
/// </summary>
public sealed record ClinicSettingsData(
    string DisplayName,
    string LegalName,
    string FiscalNumber,
    string VatNumber,
    string Address,
    string Phone,
    string Email,
    string Iban,
    string Bank,
    string InvoiceFooter,
    int DefaultVatRate,
    string Currency,
    int DefaultAppointmentMinutes = 30,
    int SlotMinutes = 15,
    string DayStart = "08:00",
    string DayEnd = "17:00",
    bool AutoBillChartedTreatments = true,
    IReadOnlyList<ClinicBankAccountData>? BankAccounts = null,
    int VatRegime = 1,
    int DefaultTaxTreatment = 0,
    bool PricesIncludeVat = false,
    string? Nui = null);

/// <summary>A named bank account of the clinic.</summary>
public sealed record ClinicBankAccountData(
    Guid Id,
    string Label,
    string BankName,
    string Iban,
    bool IsPrimary);
