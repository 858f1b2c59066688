/*
 * Fixed lookup keys for the protected secrets kept per machine, so every reader and writer of one
 * secret uses the same key.
 */
namespace PelviTro.Application.Abstractions;

/// <summary>Lookup keys for the protected secrets kept per machine.</summary>
public static class ClinicSecretKeys
{
    public const string SyncRefreshToken = "pelvitro.sync.refreshToken";
    public const string SeatMachineId = "pelvitro.sync.seatMachineId";
    public const string SmtpPassword = "pelvitro.smtp.password";
    public const string TwilioAuthToken = "pelvitro.twilio.authToken";
    public const string WhatsAppAccessToken = "pelvitro.whatsapp.accessToken";
}
