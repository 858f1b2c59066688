using System.Net.Http.Headers;
using System.Text;
using PelviTro.Application.Abstractions;

namespace PelviTro.Infrastructure.Messaging;

/// <summary>
/// The shipped <see cref="IHttpMessageTransport"/>.
/// <para>
/// Uses a SHARED, long-lived <see cref="HttpClient"/> — never one per send
/// (the socket-exhaustion footgun). The static constructor builds a
/// <see cref="SocketsHttpHandler"/> with a 5-minute connection lifetime and an
/// explicit per-request timeout, so DNS changes and connection pooling behave
/// as they would for a hand-rolled shared client. A caller may inject a
/// different client (tests do).
/// </para>
/// </summary>
public sealed class HttpMessageTransport : IHttpMessageTransport
{
    /// <summary>The SHARED client every send uses (never per-send).</summary>
    public static readonly HttpClient SharedClient = new(new SocketsHttpHandler
    {
        // 5-minute lifetime lets long-lived processes pick up DNS changes.
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    })
    {
        // Applies to every send through the shared client; an injected client keeps its own
        // timeout.
        Timeout = TimeSpan.FromSeconds(30),
    };

    private readonly HttpClient _http;

    /// <summary>
    /// A null argument selects the shared client, so callers that pass nothing never create their
    /// own handler.
    /// </summary>
    public HttpMessageTransport(HttpClient? http = null) => _http = http ?? SharedClient;

    public async Task<HttpMessageResponse> SendAsync(HttpMessageRequest request, CancellationToken ct = default)
    {
        using var msg = new HttpRequestMessage(HttpMethod.Post, request.Url);

        // Basic credentials win when both are set; the bearer token is only used when no
        // basic-auth user is given.
        if (!string.IsNullOrEmpty(request.BasicAuthUser))
        {
            // Basic-auth provider (Twilio): user:password base64-encoded.
            var raw = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{request.BasicAuthUser}:{request.BasicAuthPassword}"));
            msg.Headers.Authorization = new AuthenticationHeaderValue("Basic", raw);
        }
        else if (!string.IsNullOrEmpty(request.BearerToken))
        {
            // Bearer-token provider (WhatsApp Cloud API).
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.BearerToken);
        }

        // A missing JSON body sends "{}" and a missing form sends an empty form, so a request
        // always carries content.
        msg.Content = request.BodyKind == HttpBodyKind.Json
            ? new StringContent(request.JsonBody ?? "{}", Encoding.UTF8, "application/json")
            : new FormUrlEncodedContent(request.Form ?? new Dictionary<string, string>());

        // A non-2xx status does not throw here; it is returned as a plain status code for the
        // sender to judge. Cancellation, timeout and network errors still throw.
        using var resp = await _http.SendAsync(msg, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        return new HttpMessageResponse((int)resp.StatusCode, body);
    }
}
