using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// <see cref="ICommsProviderConfig"/> from the current clinic's <c>ClinicSettings</c> row: a channel
/// that is switched off or lacks a required field gives null (inert). Credentials come from the
/// protected secrets when stored there (read back through the protector), else from the row. The two
/// HTTP providers' base addresses default to their own hosts; a caller may point them elsewhere (a
/// local stand-in).
/// </summary>
public sealed class EfCommsProviderConfig(PelviTroDbContext db, ISecretStore? secrets = null,
    ISecretProtector? protector = null, string? twilioBaseUrl = null, string? whatsAppBaseUrl = null) : ICommsProviderConfig
{
    public async Task<SmtpConfig?> EmailSmtpAsync(CancellationToken ct = default)
    {
        var s = await db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        if (s is not { SmtpEnabled: true } || string.IsNullOrWhiteSpace(s.SmtpHost) || string.IsNullOrWhiteSpace(s.SmtpFrom))
            return null;
        return new SmtpConfig(s.SmtpHost, s.SmtpPort, s.SmtpUseTls, s.SmtpUsername,
            Secret(ClinicSecretKeys.SmtpPassword) ?? s.SmtpPassword, s.SmtpFrom);
    }

    public async Task<TwilioSmsConfig?> TwilioSmsAsync(CancellationToken ct = default)
    {
        var s = await db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        var token = Secret(ClinicSecretKeys.TwilioAuthToken) ?? s?.TwilioAuthToken;
        if (s is not { SmsEnabled: true } || string.IsNullOrWhiteSpace(s.TwilioAccountSid)
            || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(s.TwilioFromNumber))
            return null;
        return twilioBaseUrl is null
            ? new TwilioSmsConfig(s.TwilioAccountSid, token, s.TwilioFromNumber)
            : new TwilioSmsConfig(s.TwilioAccountSid, token, s.TwilioFromNumber, twilioBaseUrl);
    }

    public async Task<WhatsAppConfig?> WhatsAppAsync(CancellationToken ct = default)
    {
        var s = await db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        var token = Secret(ClinicSecretKeys.WhatsAppAccessToken) ?? s?.WhatsAppAccessToken;
        if (s is not { WhatsAppEnabled: true } || string.IsNullOrWhiteSpace(s.WhatsAppPhoneNumberId) || string.IsNullOrWhiteSpace(token))
            return null;
        return whatsAppBaseUrl is null
            ? new WhatsAppConfig(s.WhatsAppPhoneNumberId, token)
            : new WhatsAppConfig(s.WhatsAppPhoneNumberId, token, whatsAppBaseUrl);
    }

    private string? Secret(string key) => secrets?.Get(key) is { Length: > 0 } v ? protector?.Unprotect(v) ?? v : null;
}
