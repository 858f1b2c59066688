using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;

namespace PelviTro.Stubs.ProviderStandIn;

/// <summary>One request the stand-in received; credentials are never kept.</summary>
public sealed record ReceivedMessage(
    string Provider, DateTimeOffset ReceivedAt, string Path, int Status, string? Id, int? ErrorCode,
    string? Account, string? To, string? From, string? Body);

/// <summary>What the stand-in received: in memory, and as JSON lines in a file when one is set.</summary>
public sealed class ReceivedLog(string? file)
{
    private readonly List<ReceivedMessage> _items = [];

    public IReadOnlyList<ReceivedMessage> Snapshot() { lock (_items) return _items.ToArray(); }

    public void Add(ReceivedMessage message)
    {
        lock (_items)
        {
            _items.Add(message);
            if (!string.IsNullOrWhiteSpace(file))
                File.AppendAllText(file, JsonSerializer.Serialize(message, ProviderStandInServer.Readable) + "\n");
        }
    }
}

/// <summary>
/// The Twilio / WhatsApp Cloud stand-in. Settings (command line <c>--StandIn:Key=value</c> or
/// environment <c>StandIn__Key</c>): TwilioAccountSid, TwilioAuthToken, WhatsAppAccessToken,
/// ReceivedFile. Defaults for local use are the constants below.
/// </summary>
public sealed class ProviderStandInServer : IAsyncDisposable
{
    public const string DefaultUrl = "http://127.0.0.1:5089";
    public const string DefaultTwilioAccountSid = "ACstandin";
    public const string DefaultTwilioAuthToken = "standin-token";
    public const string DefaultWhatsAppAccessToken = "standin-token";

    internal static readonly JsonSerializerOptions Readable = new(JsonSerializerOptions.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly JsonSerializerOptions AsWritten = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private ProviderStandInServer(WebApplication app, Uri baseAddress) => (App, BaseAddress) = (app, baseAddress);

    public WebApplication App { get; }
    public Uri BaseAddress { get; }
    public IReadOnlyList<ReceivedMessage> Received => App.Services.GetRequiredService<ReceivedLog>().Snapshot();

    /// <summary>Starts the stand-in in-process; port 0 takes a free port (see <see cref="BaseAddress"/>).</summary>
    public static async Task<ProviderStandInServer> StartAsync(
        string url = "http://127.0.0.1:0", IDictionary<string, string?>? settings = null, CancellationToken ct = default)
    {
        var app = Build([$"--urls={url}"], builder =>
        {
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (settings is not null) builder.Configuration.AddInMemoryCollection(settings);
        });
        await app.StartAsync(ct);
        var address = app.Services.GetRequiredService<IServer>().Features
            .GetRequiredFeature<IServerAddressesFeature>().Addresses.First();
        return new ProviderStandInServer(app, new Uri(address.TrimEnd('/') + "/"));
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }

    public static WebApplication Build(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(ProviderStandInServer).Assembly.GetName().Name,
        });
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);
        configure?.Invoke(builder);

        var settings = builder.Configuration.GetSection("StandIn");
        var accountSid = settings["TwilioAccountSid"] ?? DefaultTwilioAccountSid;
        var authToken = settings["TwilioAuthToken"] ?? DefaultTwilioAuthToken;
        var accessToken = settings["WhatsAppAccessToken"] ?? DefaultWhatsAppAccessToken;
        builder.Services.AddSingleton(new ReceivedLog(settings["ReceivedFile"]));
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);

        var app = builder.Build();
        app.MapGet("/received", (ReceivedLog log) => log.Snapshot());
        app.MapPost("/2010-04-01/Accounts/{sid}/Messages.json", async (HttpContext http, string sid, ReceivedLog log) =>
        {
            var form = http.Request.HasFormContentType ? await http.Request.ReadFormAsync() : FormCollection.Empty;
            string? Field(string name) => form.TryGetValue(name, out var v) && !string.IsNullOrEmpty(v.ToString()) ? v.ToString() : null;
            var (to, from, body) = (Field("To"), Field("From"), Field("Body"));
            // From is required here, while Twilio also takes a MessagingServiceSid in its place,
            // and Body is required, while Twilio sends a message with only MediaUrl.
            var (status, code, message) =
                Basic(http.Request) != (accountSid, authToken) || sid != accountSid ? (401, 20003, "Authenticate")
                : to is null ? (400, 21604, "A 'To' phone number is required.")
                : from is null ? (400, 21603, "A 'From' phone number is required.")
                : body is null ? (400, 21602, "Message body is required.")
                : (201, 0, "");
            var id = status == 201 ? "SM" + Hex(16).ToLowerInvariant() : null;
            log.Add(new("twilio", DateTimeOffset.UtcNow, http.Request.Path, status, id, status == 201 ? null : code, sid, to, from, body));
            return status != 201
                ? Results.Json(new { code, message, more_info = $"https://www.twilio.com/docs/errors/{code}", status }, AsWritten, statusCode: status)
                : Results.Json(new
                {
                    sid = id, account_sid = sid, to, from, body, status = "queued", api_version = "2010-04-01",
                    date_created = DateTimeOffset.UtcNow.ToString("r"),
                    uri = $"/2010-04-01/Accounts/{sid}/Messages/{id}.json",
                }, AsWritten, statusCode: 201);
        });
        app.MapPost("/{version:regex(^v\\d+\\.\\d+$)}/{phoneNumberId}/messages", async (HttpContext http, string phoneNumberId, ReceivedLog log) =>
        {
            var raw = await new StreamReader(http.Request.Body).ReadToEndAsync();
            string? product = null, to = null, type = null, body = null;
            var json = true;
            try
            {
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                string? Text(JsonElement e, string name) =>
                    e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                        && v.GetString() is { Length: > 0 } s ? s : null;
                (product, to, type) = (Text(root, "messaging_product"), Text(root, "to"), Text(root, "type") ?? "text");
                body = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("text", out var t) ? Text(t, "body") : null;
            }
            catch (JsonException) { json = false; }
            var bearer = http.Request.Headers.Authorization.ToString();
            // Only type "text" is accepted here, while WhatsApp Cloud also sends template, image
            // and other message types.
            var (status, code, message) =
                bearer != $"Bearer {accessToken}" ? (401, 190, "Invalid OAuth access token - Cannot parse access token")
                : !json ? (400, 100, "(#100) The request body is not valid JSON.")
                : product is null ? (400, 100, "(#100) The parameter messaging_product is required.")
                : product != "whatsapp" ? (400, 100, "(#100) Param messaging_product must be 'whatsapp'.")
                : to is null ? (400, 100, "(#100) The parameter to is required.")
                : type != "text" ? (400, 100, "(#100) This stand-in only takes type 'text'.")
                : body is null ? (400, 100, "(#100) Param text['body'] is required.")
                : (200, 0, "");
            var id = status == 200 ? "wamid." + Hex(24) : null;
            log.Add(new("whatsapp", DateTimeOffset.UtcNow, http.Request.Path, status, id, status == 200 ? null : code, phoneNumberId, to, null, body));
            return status != 200
                ? Results.Json(new { error = new { message, type = "OAuthException", code, fbtrace_id = Hex(8) } }, AsWritten, statusCode: status)
                : Results.Json(new
                {
                    messaging_product = "whatsapp",
                    contacts = new[] { new { input = to, wa_id = new string(to!.Where(char.IsDigit).ToArray()) } },
                    messages = new[] { new { id } },
                }, AsWritten);
        });
        return app;
    }

    private static (string, string)? Basic(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var raw = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
            var colon = raw.IndexOf(':');
            return colon < 0 ? null : (raw[..colon], raw[(colon + 1)..]);
        }
        catch (FormatException) { return null; }
    }

    private static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));
}
