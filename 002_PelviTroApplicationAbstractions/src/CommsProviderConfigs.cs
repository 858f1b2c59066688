namespace PelviTro.Application.Abstractions;

/// <summary>
/// SMTP settings for e-mail; Username is optional, Host and From are required to send.
/// </summary>
public sealed record SmtpConfig(
    string Host,
    int Port,
    bool UseTls,
    string? Username,
    string? Password,
    string From);

/// <summary>
/// Twilio SMS settings; the account sid is both the URL path part and the basic-auth user.
/// BaseUrl is the API host, Twilio's own unless pointed elsewhere (a local stand-in).
/// </summary>
public sealed record TwilioSmsConfig(string AccountSid, string AuthToken, string FromNumber,
    string BaseUrl = "https://api.twilio.com");

/// <summary>
/// WhatsApp Cloud settings; the access token is sent as a bearer token.
/// BaseUrl is the Graph API host, Meta's own unless pointed elsewhere (a local stand-in).
/// </summary>
public sealed record WhatsAppConfig(string PhoneNumberId, string AccessToken,
    string BaseUrl = "https://graph.facebook.com");
