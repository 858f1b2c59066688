using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Tenancy;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// The current clinic's <see cref="ClinicSettings"/> row, its bank accounts and the comms provider
/// columns. Provider credentials are kept protected in the machine's secret store under
/// <see cref="ClinicSecretKeys"/>, never in the plain columns.
/// </summary>
public sealed class EfClinicSettingsService(PelviTroDbContext db, ISecretStore secrets, ISecretProtector protector)
    : IClinicSettingsService
{
    /// <summary>
    /// Nulls become empty strings for the form, and bank accounts load in a second query.
    /// </summary>
    public async Task<ClinicSettingsData> GetAsync(CancellationToken ct = default)
    {
        // Without a settings row the defaults of a new row are shown.
        var s = await db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(ct) ?? new ClinicSettings();
        return new ClinicSettingsData(s.DisplayName, s.LegalName ?? "", s.FiscalNumber ?? "", s.VatNumber ?? "",
            s.Address ?? "", s.Phone ?? "", s.Email ?? "", s.Iban ?? "", s.Bank ?? "", s.InvoiceFooter ?? "",
            s.DefaultVatRate, s.Currency, s.DefaultAppointmentMinutes, s.SlotMinutes, s.DayStart, s.DayEnd,
            s.AutoBillChartedTreatments, await ListBankAccountsAsync(ct), (int)s.VatRegime,
            (int)s.DefaultTaxTreatment, s.PricesIncludeVat, s.Nui);
    }

    /// <summary>Bank accounts are not saved here but through their own methods.</summary>
    public async Task SaveAsync(ClinicSettingsData data, CancellationToken ct = default)
    {
        // The first save creates the row. DisplayName is copied as is; the other text fields go
        // through Blank, so whitespace-only values are stored as null.
        var s = await RowOrNewAsync(db, ct);
        s.DisplayName = data.DisplayName;
        s.LegalName = Blank(data.LegalName);
        s.FiscalNumber = Blank(data.FiscalNumber);
        s.VatNumber = Blank(data.VatNumber);
        s.Nui = Blank(data.Nui);
        s.Address = Blank(data.Address);
        s.Phone = Blank(data.Phone);
        s.Email = Blank(data.Email);
        s.Iban = Blank(data.Iban);
        s.Bank = Blank(data.Bank);
        s.InvoiceFooter = Blank(data.InvoiceFooter);
        s.DefaultVatRate = data.DefaultVatRate;
        s.Currency = data.Currency;
        s.DefaultAppointmentMinutes = data.DefaultAppointmentMinutes;
        s.SlotMinutes = data.SlotMinutes;
        s.DayStart = data.DayStart;
        s.DayEnd = data.DayEnd;
        s.AutoBillChartedTreatments = data.AutoBillChartedTreatments;
        // Enums arrive as their int values and are cast back here.
        s.VatRegime = (VatRegime)data.VatRegime;
        s.DefaultTaxTreatment = (TaxTreatment)data.DefaultTaxTreatment;
        s.PricesIncludeVat = data.PricesIncludeVat;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Without a row, the backup frequency of a new ClinicSettings is returned.
    /// </summary>
    public async Task<ClinicPrefs> GetPrefsAsync(CancellationToken ct = default) =>
        new((await db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(ct) ?? new ClinicSettings()).BackupFrequency);

    public async Task SavePrefsAsync(ClinicPrefs prefs, CancellationToken ct = default)
    {
        var s = await RowOrNewAsync(db, ct);
        s.BackupFrequency = prefs.BackupFrequency;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns null when there is no settings row or no saved license.
    /// </summary>
    public async Task<string?> GetLicenseBlobAsync(CancellationToken ct = default) =>
        (await db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(ct))?.LicenseBlob;

    public async Task SaveLicenseBlobAsync(string blob, CancellationToken ct = default)
    {
        var s = await RowOrNewAsync(db, ct);
        s.LicenseBlob = blob;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Ordered by SortOrder, which is the printed order.
    /// </summary>
    public async Task<IReadOnlyList<ClinicBankAccountData>> ListBankAccountsAsync(CancellationToken ct = default) =>
        (await db.ClinicBankAccounts.AsNoTracking().OrderBy(a => a.SortOrder).ToListAsync(ct))
            .Select(a => new ClinicBankAccountData(a.Id, a.Label, a.BankName, a.Iban, a.IsPrimary)).ToList();

    public async Task<Guid> AddBankAccountAsync(string label, string bankName, string iban, CancellationToken ct = default)
    {
        // New accounts go to the end of the printed order.
        var last = await db.ClinicBankAccounts.MaxAsync(a => (int?)a.SortOrder, ct);
        // MaxAsync over the nullable projection gives null on an empty table, so the first account
        // gets 0. After orders 0, 1 and 2, the next gets 3.
        var account = new ClinicBankAccount { Label = label, BankName = bankName, Iban = iban, SortOrder = (last ?? -1) + 1 };
        db.ClinicBankAccounts.Add(account);
        await db.SaveChangesAsync(ct);
        return account.Id;
    }

    /// <summary>
    /// An unknown id is ignored and nothing is saved.
    /// </summary>
    public async Task UpdateBankAccountAsync(Guid id, string label, string bankName, string iban, CancellationToken ct = default)
    {
        var account = await db.ClinicBankAccounts.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (account is null) return;
        account.Label = label;
        account.BankName = bankName;
        account.Iban = iban;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Deleting the primary account makes the first remaining one primary.</summary>
    public async Task DeleteBankAccountAsync(Guid id, CancellationToken ct = default)
    {
        // Loaded in sort order so the replacement primary is the lowest remaining SortOrder.
        var accounts = await db.ClinicBankAccounts.OrderBy(a => a.SortOrder).ToListAsync(ct);
        var account = accounts.FirstOrDefault(a => a.Id == id);
        if (account is null) return;
        db.ClinicBankAccounts.Remove(account);
        // Deleting the only account leaves no account primary.
        if (account.IsPrimary && accounts.FirstOrDefault(a => a.Id != id) is { } next)
            next.IsPrimary = true;
        await db.SaveChangesAsync(ct);
    }

    public async Task SetPrimaryBankAsync(Guid id, CancellationToken ct = default)
    {
        var accounts = await db.ClinicBankAccounts.ToListAsync(ct);
        // An unknown id leaves the current primary unchanged. Otherwise exactly one account is
        // primary afterwards.
        if (accounts.All(a => a.Id != id)) return;
        foreach (var a in accounts) a.IsPrimary = a.Id == id;
        await db.SaveChangesAsync(ct);
    }

    public async Task<CommsProviderData> GetCommsProviderAsync(CancellationToken ct = default)
    {
        var s = await db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(ct) ?? new ClinicSettings();
        // Credentials come from the protected store, not the row's columns. The SMTP password
        // falls back to an empty string; the other two may be null.
        return new CommsProviderData(s.SmtpEnabled, s.SmtpHost ?? "", s.SmtpPort, s.SmtpUseTls, s.SmtpFrom ?? "",
            s.SmtpUsername ?? "", Secret(ClinicSecretKeys.SmtpPassword) ?? "",
            s.SmsEnabled, s.TwilioAccountSid, Secret(ClinicSecretKeys.TwilioAuthToken), s.TwilioFromNumber,
            s.WhatsAppEnabled, s.WhatsAppPhoneNumberId, Secret(ClinicSecretKeys.WhatsAppAccessToken));
    }

    public async Task SaveCommsProviderAsync(CommsProviderData data, CancellationToken ct = default)
    {
        var s = await RowOrNewAsync(db, ct);
        s.SmtpEnabled = data.SmtpEnabled;
        s.SmtpHost = Blank(data.SmtpHost);
        s.SmtpPort = data.SmtpPort;
        s.SmtpUseTls = data.SmtpUseTls;
        s.SmtpFrom = Blank(data.SmtpFrom);
        s.SmtpUsername = Blank(data.SmtpUsername);
        s.SmsEnabled = data.SmsEnabled;
        s.TwilioAccountSid = Blank(data.TwilioAccountSid);
        s.TwilioFromNumber = Blank(data.TwilioFromNumber);
        s.WhatsAppEnabled = data.WhatsAppEnabled;
        s.WhatsAppPhoneNumberId = Blank(data.WhatsAppPhoneNumberId);
        // The credential columns stay empty: the secrets live in the protected store.
        s.SmtpPassword = s.TwilioAuthToken = s.WhatsAppAccessToken = null;
        // The row is saved before the secrets, so if a secret write fails the row changes are
        // already stored.
        await db.SaveChangesAsync(ct);
        SetSecret(ClinicSecretKeys.SmtpPassword, data.SmtpPassword);
        SetSecret(ClinicSecretKeys.TwilioAuthToken, data.TwilioAuthToken);
        SetSecret(ClinicSecretKeys.WhatsAppAccessToken, data.WhatsAppAccessToken);
    }

    /// <summary>The current clinic's settings row, added (stamped with the clinic) when there is none.</summary>
    internal static async Task<ClinicSettings> RowOrNewAsync(PelviTroDbContext db, CancellationToken ct)
    {
        // A new row is added but not saved; the caller's SaveChangesAsync stores it.
        var s = await db.ClinicSettings.FirstOrDefaultAsync(ct);
        if (s is not null) return s;
        s = new ClinicSettings();
        db.ClinicSettings.Add(s);
        return s;
    }

    /// <summary>
    /// Reads the stored value for the key and unprotects it.
    /// </summary>
    private string? Secret(string key) => protector.Unprotect(secrets.Get(key));

    /// <summary>A blank value keeps the stored secret.</summary>
    private void SetSecret(string key, string? value)
    {
        // A null or empty value is skipped, so this method can never clear a stored secret.
        if (!string.IsNullOrEmpty(value)) secrets.Set(key, protector.Protect(value));
    }

    /// <summary>
    /// Whitespace-only becomes null; any other value is stored untrimmed.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
