using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

/// <summary>
/// Clinic settings, preferences, licence data, bank accounts and messaging-provider settings.
/// </summary>
public interface IClinicSettingsService
{
    Task<ClinicSettingsData> GetAsync(CancellationToken ct = default);
    Task SaveAsync(ClinicSettingsData data, CancellationToken ct = default);

    /// <summary>
    /// Preferences are read and saved apart from the main settings data.
    /// </summary>
    Task<ClinicPrefs> GetPrefsAsync(CancellationToken ct = default);
    Task SavePrefsAsync(ClinicPrefs prefs, CancellationToken ct = default);

    /// <summary>
    /// Returns null when no licence has been stored yet.
    /// </summary>
    Task<string?> GetLicenseBlobAsync(CancellationToken ct = default);
    Task SaveLicenseBlobAsync(string blob, CancellationToken ct = default);

    // Named bank accounts for bank-transfer reconciliation

    /// <summary>The clinic's 0..N named bank accounts for the Settings → Billing list.</summary>
    Task<IReadOnlyList<ClinicBankAccountData>> ListBankAccountsAsync(CancellationToken ct = default);

    /// <summary>Add a bank account; returns its id. The Primary flag is independent (set via toggle).</summary>
    Task<Guid> AddBankAccountAsync(string label, string bankName, string iban, CancellationToken ct = default);

    /// <summary>
    /// Editing an account does not change which account is primary.
    /// </summary>
    Task UpdateBankAccountAsync(Guid id, string label, string bankName, string iban, CancellationToken ct = default);

    /// <summary>
    /// Deleting the primary account leaves primary handling to the implementation.
    /// </summary>
    Task DeleteBankAccountAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Marks this account as the primary one; the primary flag is set only here, not when adding.
    /// </summary>
    Task SetPrimaryBankAsync(Guid id, CancellationToken ct = default);

    /// <summary>The per-clinic comms provider settings (SMTP / Twilio SMS / WhatsApp Cloud).</summary>
    Task<CommsProviderData> GetCommsProviderAsync(CancellationToken ct = default);

    /// <summary>Save per-clinic comms provider settings. Credentials go to the existing protected
    /// secrets, never into the plain columns and never onto the synced <c>Clinic</c> row.</summary>
    Task SaveCommsProviderAsync(CommsProviderData data, CancellationToken ct = default);
}
