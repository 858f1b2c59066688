using PelviTro.Domain.Common;
using PelviTro.Domain.Billing;

namespace PelviTro.Domain.Tenancy;

/// <summary>
/// Per-clinic practice configuration: legal identity, VAT posture, currency and
/// licensing state. One row per clinic (unique <see cref="ClinicId"/>) — the singleton
/// is expressed as a unique key per clinic, not a per-database row. <see cref="ClinicId"/>
/// is the sync partition key: a clinic's settings ride its portable database. All the
/// other scalars preserve the snake_case columns they migrated from.
/// </summary>
public sealed class ClinicSettings : Entity, IClinicOwned
{
    /// <summary>The owning clinic — the unique key.</summary>
    public Guid ClinicId { get; set; }
    // ── Identity ──
    /// <summary>Clinic/headline name (<c>display_name</c>).</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Registered legal name (<c>legal_name</c>).</summary>
    public string? LegalName { get; set; }

    /// <summary>Fiscal number / NIPT (<c>fiscal_number</c>).</summary>
    public string? FiscalNumber { get; set; }

    /// <summary>VAT number / NUI (<c>vat_number</c>).</summary>
    public string? VatNumber { get; set; }

    /// <summary>NUI / business registration (<c>nui</c>).</summary>
    public string? Nui { get; set; }

    /// <summary>Postal address (<c>address</c>).</summary>
    public string? Address { get; set; }

    /// <summary>Contact phone (<c>phone</c>).</summary>
    public string? Phone { get; set; }

    /// <summary>Contact email (<c>email</c>).</summary>
    public string? Email { get; set; }

    /// <summary>Payment IBAN (<c>iban</c>).</summary>
    public string? Iban { get; set; }

    /// <summary>Bank name (<c>bank</c>).</summary>
    public string? Bank { get; set; }

    /// <summary>Invoice footer text (<c>invoice_footer</c>).</summary>
    public string? InvoiceFooter { get; set; }

    // ── VAT posture ──
    /// <summary>VAT regime (<c>vat_regime</c>).</summary>
    public VatRegime VatRegime { get; set; }

    /// <summary>Default VAT rate % (<c>default_vat_rate</c>; Albania standard 18).</summary>
    public int DefaultVatRate { get; set; } = 18;

    /// <summary>Whether list prices already include VAT (<c>prices_include_vat</c>).</summary>
    public bool PricesIncludeVat { get; set; }

    /// <summary>Default tax treatment (<c>default_tax_treatment</c>).</summary>
    public TaxTreatment DefaultTaxTreatment { get; set; }

    // ── Currency & scheduling defaults ──
    /// <summary>ISO currency code (<c>currency</c>).</summary>
    public string Currency { get; set; } = "EUR";

    /// <summary>Fallback appointment length (<c>default_appointment_minutes</c>).</summary>
    public int DefaultAppointmentMinutes { get; set; } = 30;

    /// <summary>Calendar slot granularity (<c>slot_minutes</c>).</summary>
    public int SlotMinutes { get; set; } = 15;

    /// <summary>Work-day start HH:mm (<c>day_start</c>).</summary>
    public string DayStart { get; set; } = "08:00";

    /// <summary>Work-day end HH:mm (<c>day_end</c>).</summary>
    public string DayEnd { get; set; } = "17:00";

    // ── Modules & licensing ──
    /// <summary>CSV of disabled feature keys (<c>disabled_modules</c>).</summary>
    public string? DisabledModules { get; set; }

    /// <summary>Backup cadence (<c>backup_frequency</c>).</summary>
    public string BackupFrequency { get; set; } = "daily";

    /// <summary>Installed license blob, or null when unlicensed (<c>license_blob</c>).</summary>
    public string? LicenseBlob { get; set; }

    /// <summary>License/sync mode (<c>license_mode</c>).</summary>
    public string LicenseMode { get; set; } = "onprem";

    /// <summary>Whether auto-sync runs in the background (<c>auto_sync_enabled</c>).</summary>
    public bool AutoSyncEnabled { get; set; } = true;

    // ── Sync cursors ──
    /// <summary>Upload cursor — highest change_log seq pushed (<c>last_synced_seq</c>).</summary>
    public long LastSyncedSeq { get; set; }

    /// <summary>Pull cursor — highest server change applied (<c>last_pulled_seq</c>).</summary>
    public long LastPulledSeq { get; set; }

    /// <summary>Last successful sync time (<c>last_sync_at</c>).</summary>
    public DateTimeOffset? LastSyncAt { get; set; }

    // ── Onboarding ──
    /// <summary>Whether the first-run wizard finished (<c>onboarding_complete</c>).</summary>
    public bool OnboardingComplete { get; set; }

    // ── Cloud sync linkage (null until the clinic opts in to cloud sync) ──
    /// <summary>Server base URL (<c>sync_server_url</c>); null = on-premise only.</summary>
    public string? SyncServerUrl { get; set; }

    /// <summary>Sync device refresh token (<c>sync_refresh_token</c>).</summary>
    public string? SyncRefreshToken { get; set; }

    /// <summary>Invoices are auto-billed when treatment is charted (<c>auto_bill_charted_treatments</c>).</summary>
    public bool AutoBillChartedTreatments { get; set; } = true;

    // ── Outbound messaging (nullable → null = provider not configured) ──

    public bool SmtpEnabled { get; set; }
    /// <summary>
    /// The enabled flag is separate from the connection fields, so a clinic can switch sending off
    /// without losing its settings. A null host means SMTP is not configured.
    /// </summary>
    public string? SmtpHost { get; set; }
    /// <summary>
    /// 587 is the standard mail submission port, which is why it pairs with the TLS default below.
    /// Change both together if a server needs implicit TLS on another port.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    public bool SmtpUseTls { get; set; } = true;
    public string? SmtpFrom { get; set; }
    public string? SmtpUsername { get; set; }
    /// <summary>
    /// Held as a string on the settings row alongside the other columns. Null or empty values must
    /// be handled by whatever opens the connection.
    /// </summary>
    public string? SmtpPassword { get; set; }

    /// <summary>
    /// The SMS on/off switch is independent of its three credential fields below. Any of them may
    /// be null while the flag is false, so check the flag and the fields.
    /// </summary>
    public bool SmsEnabled { get; set; }
    public string? TwilioAccountSid { get; set; }
    public string? TwilioAuthToken { get; set; }
    public string? TwilioFromNumber { get; set; }

    /// <summary>
    /// The same pattern for WhatsApp: a flag plus a phone number id and an access token. Null
    /// fields mean the channel is not configured, whatever the flag says.
    /// </summary>
    public bool WhatsAppEnabled { get; set; }
    public string? WhatsAppPhoneNumberId { get; set; }
    public string? WhatsAppAccessToken { get; set; }
}
