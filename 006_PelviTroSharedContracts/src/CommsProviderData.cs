/*
 * Immutable record carrying the email, SMS and WhatsApp provider settings as one value.
 */
namespace PelviTro.Shared.Contracts;

/// <summary>
/// Only the SMTP settings are required; SMS and WhatsApp default to disabled with null credentials.
/// </summary>
public sealed record CommsProviderData(
    bool SmtpEnabled,
    string SmtpHost,
    int SmtpPort,
    bool SmtpUseTls,
    string SmtpFrom,
    string SmtpUsername,
    string SmtpPassword,
    bool SmsEnabled = false,
    string? TwilioAccountSid = null,
    string? TwilioAuthToken = null,
    string? TwilioFromNumber = null,
    bool WhatsAppEnabled = false,
    string? WhatsAppPhoneNumberId = null,
    string? WhatsAppAccessToken = null);
