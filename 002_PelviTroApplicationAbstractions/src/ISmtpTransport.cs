namespace PelviTro.Application.Abstractions;

// Narrow Application seam for mailing.
public interface ISmtpTransport
{
    /// <summary>
    /// Returns a status string from the transport.
    /// </summary>
    Task<string> SendAsync(SmtpConfig config, string recipient, string body, CancellationToken ct = default);
}
