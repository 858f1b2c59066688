using PelviTro.Shared.Contracts;
namespace PelviTro.Application.Abstractions;

/// <summary>
/// Composed live provider configuration: the stored per-clinic
/// <see cref="CommsProviderData"/> routing by the provider flag (null provider = inert/null,
/// matching today's ship default) with secrets resolved from <see cref="ISecretStore"/>
/// (env fallbacks). Config problems are ALLOWED — the matching channel gateway preflights
/// live via <c>IsConfigured</c>, with no throwing getters here, so Settings → Test Connection
/// can explain what's missing. Consumers never reference a concrete provider class.
/// </summary>
public interface ICommsProviderConfig
{
    /// <summary>The e-mail (SMTP) provider config.</summary>
    Task<SmtpConfig?> EmailSmtpAsync(CancellationToken ct = default);

    /// <summary>The SMS (Twilio) provider config.</summary>
    Task<TwilioSmsConfig?> TwilioSmsAsync(CancellationToken ct = default);

    /// <summary>The WhatsApp Cloud provider config.</summary>
    Task<WhatsAppConfig?> WhatsAppAsync(CancellationToken ct = default);
}
