/*
 * Talks to a sync gateway over REST: an unauthenticated version handshake, a login that yields a
 * refresh token, and a set of authenticated calls. Each authenticated method first trades the
 * caller's refresh token at /auth/refresh for an access JWT and a rotated refresh token. It then
 * sends one request bearing that JWT and hands the rotated token back in its result, so the caller
 * can store it for the next call. Every call builds and disposes its own HttpClient from the
 * factory, and nothing else is shared between calls. The listed transport, timeout, URL and JSON
 * exceptions become failed results instead of propagating.
 */
using System.Net.Http.Json;
using System.Text.Json;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Http;

/// <summary>
/// The production <see cref="ISyncPusher"/>. Does REST to the gateway: login (returns the
/// refresh token), then an authed push (refresh → access) or authed changes pull (refresh →
/// access → GET /api/sync/changes). Per-call <see cref="HttpClient"/>.
/// </summary>
public sealed class HttpSyncPusher : ISyncPusher
{
    /// <summary>
    /// Invoked once at the start of every public method, and the returned client is disposed by
    /// `using` when that method ends, so a factory handing back one shared instance would leave it
    /// disposed after the first call.
    /// </summary>
    private readonly Func<HttpClient> _clientFactory;

    public HttpSyncPusher(Func<HttpClient>? clientFactory = null)
    {
        // The default client times out after 15 seconds; HttpClient reports a timeout as
        // TaskCanceledException, which every method's exception filter turns into a failed result.
        _clientFactory = clientFactory ?? (() => new HttpClient { Timeout = TimeSpan.FromSeconds(15) });
    }

    /// <inheritdoc />
    public async Task<SyncVersionInfo?> GetServerVersionAsync(string baseUrl, CancellationToken ct = default)
    {
        try
        {
            using var client = _clientFactory();

            // No refresh or bearer token here, so this works before any login has happened.
            var resp = await client.GetAsync(U(baseUrl, "/api/sync/version"), ct);
            if (!resp.IsSuccessStatusCode)
            {
                return null; // any non-success status — no handshake
            }
            // A body of JSON `null` also yields null, so callers see the same result as for a
            // failed status.
            return await resp.Content.ReadFromJsonAsync<SyncVersionInfo>(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException
                                   or InvalidOperationException or JsonException)
        {
            return null; // offline / timeout / bad URL / unparseable body
        }
    }

    /// <summary>
    /// One shape serves both the login and the refresh responses; only ConnectAsync reads
    /// DisplayName and RoleKey. ReadFromJsonAsync uses web defaults, so the JSON names match these
    /// properties case-insensitively.
    /// </summary>
    private sealed record TokenPair(string Token, string RefreshToken,
        string? DisplayName = null, string? RoleKey = null);

    /// <inheritdoc />
    public async Task<SyncConnectResult> ConnectAsync(
        string baseUrl, string username, string password, CancellationToken ct = default)
    {
        try
        {
            using var client = _clientFactory();

            // The anonymous object serializes to camelCase fields `usernameOrEmail` and
            // `password`, the login body the gateway receives.
            var resp = await client.PostAsJsonAsync(
                U(baseUrl, "/auth/login"), new { usernameOrEmail = username, password }, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // Only the numeric status is kept, e.g. a 401 reply becomes the error "login:
                // 401".
                return new SyncConnectResult(false, null, $"login: {(int)resp.StatusCode}",
                    null, null, null, null);
            }

            var tokens = await resp.Content.ReadFromJsonAsync<TokenPair>(ct);
            // Rejects a null body, a missing refresh token and an empty string; only a non-empty
            // token counts as a successful login.
            if (tokens?.RefreshToken is not { Length: > 0 })
            {
                return new SyncConnectResult(false, null, "login: no refresh token in response", null, null, null, null);
            }

            // The JWT carries sub/clinic; read them so the result records who connected.
            var (userId, clinicId) = ReadTokenIdentity(tokens.Token);
            // Identity is optional: if the access token can't be decoded, the login still succeeds
            // with a null user id and clinic id.
            return new SyncConnectResult(true, tokens.RefreshToken, null,
                tokens.DisplayName, tokens.RoleKey, userId, clinicId);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException
                                   or InvalidOperationException or JsonException)
        {
            return new SyncConnectResult(false, null, ex.Message, null, null, null, null);
        }
    }

    /// <summary>
    /// Best-effort identity claims from a JWT payload (<c>sub</c> user id, <c>clinic</c> clinic
    /// id) — no signature validation, since the token just came from the server we authenticated
    /// against over this same REST call; this only stamps the local connect record.
    /// </summary>
    private static (Guid? UserId, Guid? ClinicId) ReadTokenIdentity(string jwt)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(jwt))
            {
                return (null, null);
            }
            // A JWT is header.payload.signature; only the payload segment (index 1) is read, and
            // the signature segment is ignored.
            var parts = jwt.Split('.');
            if (parts.Length < 2)
            {
                return (null, null);
            }

            // The payload is base64url, so '-' and '_' are mapped back to the standard '+' and '/'
            // before decoding.
            var base64 = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: a 10-character segment gets (4 - 10 % 4) % 4 = 2 '='
            // signs to reach 12, while a 12-character one gets (4 - 0) % 4 = 0.
            base64 = base64.PadRight(base64.Length + ((4 - (base64.Length % 4)) % 4), '=');
            // Bad base64 throws FormatException and a bad payload throws JsonException; the bare
            // catch below maps both to (null, null).
            using var doc = JsonDocument.Parse(Convert.FromBase64String(base64));
            var root = doc.RootElement;
            // Each claim is parsed on its own, so a valid `sub` with a malformed `clinic` gives
            // (userId, null). A non-string claim or a non-object root throws
            // InvalidOperationException, which the same catch absorbs.
            Guid? userId = root.TryGetProperty("sub", out var s) && Guid.TryParse(s.GetString(), out var u) ? u : null;
            Guid? clinicId = root.TryGetProperty("clinic", out var c) && Guid.TryParse(c.GetString(), out var k) ? k : null;
            return (userId, clinicId);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <inheritdoc />
    public async Task<SyncPushResult> PushAsync(
        string baseUrl, string refreshToken,
        IReadOnlyList<ChangeRow> changes, CancellationToken ct = default)
    {
        // Declared outside the try so the catch block can still return a refresh token obtained
        // before the failure.
        TokenPair? tokens = null;
        try
        {
            using var client = _clientFactory();

            // 1) refresh token → short-lived access JWT (server rotates it — keep the new one).
            var refreshResp = await client.PostAsJsonAsync(
                U(baseUrl, "/auth/refresh"), new { refreshToken }, ct);
            if (!refreshResp.IsSuccessStatusCode)
            {
                // The refresh itself failed, so no rotated token exists and null is returned in
                // its place.
                return new SyncPushResult(false, 0, 0, null, $"refresh: {(int)refreshResp.StatusCode}");
            }

            tokens = await refreshResp.Content.ReadFromJsonAsync<TokenPair>(ct);
            // A refresh reply without an access token stops before the push, because the push
            // request needs it for its Bearer header.
            if (tokens?.Token is not { Length: > 0 })
            {
                return new SyncPushResult(false, 0, 0, null, "refresh: no access token in response");
            }

            // 2) authed push.
            using var push = new HttpRequestMessage(HttpMethod.Post, U(baseUrl, "/api/sync/push"))
            {
                Content = JsonContent.Create(new SyncPushRequest(changes)),
            };
            // The header is set on this message rather than on the client's defaults, and the
            // message is disposed with the method.
            push.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokens.Token);
            var pushResp = await client.SendAsync(push, ct);
            if (!pushResp.IsSuccessStatusCode)
            {
                // A rejected push still returns the refresh token from step 1, so the caller keeps
                // a usable token even when the data was refused.
                return new SyncPushResult(false, 0, 0, tokens.RefreshToken, $"push: {(int)pushResp.StatusCode}");
            }

            var result = await pushResp.Content.ReadFromJsonAsync<SyncPushResponse>(ct);
            // A success status with an empty or null JSON body is still reported as success, with
            // 0 applied and 0 skipped.
            return new SyncPushResult(true, result?.Applied ?? 0, result?.Skipped ?? 0, tokens.RefreshToken, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException
                                   or InvalidOperationException or JsonException)
        {
            // The exception may occur after the rotation succeeded. The new token is then returned,
            // or the caller would be left holding a spent one.
            return new SyncPushResult(false, 0, 0, tokens?.RefreshToken, ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<SyncPullResult> PullAsync(
        string baseUrl, string refreshToken, long sinceSeq, CancellationToken ct = default)
    {
        // Same refresh-then-request sequence as PushAsync, with the rotated token captured here
        // for the catch block.
        TokenPair? tokens = null;
        try
        {
            using var client = _clientFactory();

            // 1) refresh token → short-lived access JWT (server rotates it — keep the new one).
            var refreshResp = await client.PostAsJsonAsync(
                U(baseUrl, "/auth/refresh"), new { refreshToken }, ct);
            if (!refreshResp.IsSuccessStatusCode)
            {
                return new SyncPullResult(false, Array.Empty<ChangeRow>(), null,
                    $"refresh: {(int)refreshResp.StatusCode}");
            }

            tokens = await refreshResp.Content.ReadFromJsonAsync<TokenPair>(ct);
            if (tokens?.Token is not { Length: > 0 })
            {
                return new SyncPullResult(false, Array.Empty<ChangeRow>(), null,
                    "refresh: no access token in response");
            }

            // 2) authed changes query (tenant from JWT, never a URL).
            using var pull = new HttpRequestMessage(HttpMethod.Get,
                U(baseUrl, $"/api/sync/changes?since={sinceSeq}&take=500"));
            // The request above pages by sequence: with sinceSeq = 1200 it asks for
            // /api/sync/changes?since=1200&take=500, and the page size is fixed at 500.
            pull.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokens.Token);
            var pullResp = await client.SendAsync(pull, ct);
            if (!pullResp.IsSuccessStatusCode)
            {
                return new SyncPullResult(false, Array.Empty<ChangeRow>(), tokens.RefreshToken,
                    $"pull: {(int)pullResp.StatusCode}");
            }

            // A null body becomes an empty list, so on success the rows are never null; every
            // failure path returns an empty array instead.
            var rows = await pullResp.Content.ReadFromJsonAsync<List<ChangeRow>>(ct);
            return new SyncPullResult(true, rows ?? new List<ChangeRow>(), tokens.RefreshToken, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException
                                   or InvalidOperationException or JsonException)
        {
            return new SyncPullResult(false, Array.Empty<ChangeRow>(), tokens?.RefreshToken, ex.Message);
        }
    }

    /// <summary>
    /// The gateway's seat reply; Code and MachineId may be absent, and the seat counts default to 0
    /// when the whole body is missing.
    /// </summary>
    private sealed record SeatBody(bool Granted, string? Code, string? MachineId,
        int SeatsUsed, int SeatsTotal);

    /// <inheritdoc />
    public async Task<SyncSeatResult> CheckOutSeatAsync(
        string baseUrl, string refreshToken, string fingerprint, string? machineName,
        CancellationToken ct = default)
    {
        TokenPair? tokens = null;
        try
        {
            using var client = _clientFactory();

            var refreshResp = await client.PostAsJsonAsync(
                U(baseUrl, "/auth/refresh"), new { refreshToken }, ct);
            if (!refreshResp.IsSuccessStatusCode)
            {
                return new SyncSeatResult(false, false, null, null, 0, 0, null,
                    $"refresh: {(int)refreshResp.StatusCode}");
            }
            tokens = await refreshResp.Content.ReadFromJsonAsync<TokenPair>(ct);
            if (tokens?.Token is not { Length: > 0 })
            {
                return new SyncSeatResult(false, false, null, null, 0, 0, null, "refresh: no access token in response");
            }

            using var req = new HttpRequestMessage(HttpMethod.Post, U(baseUrl, "/api/sync/seat"))
            {
                Content = JsonContent.Create(
                    new { Fingerprint = fingerprint, MachineId = machineName }),
            };
            req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokens.Token);
            // The status is not checked before parsing, so granted and refused replies are both
            // read from the body. A body that isn't JSON throws JsonException and ends as a failed
            // result.
            var resp = await client.SendAsync(req, ct);
            // Parse the body either way, then report refused when not granted.
            var body = resp.Content is not null
                ? await resp.Content.ReadFromJsonAsync<SeatBody>(ct)
                : null;
            // The first result flag means the exchange completed, and `granted` carries the seat
            // decision. A refusal is therefore a successful call with Granted false, not a
            // failure.
            var granted = body?.Granted ?? false;
            // When refused, the error is the body's Code if present, otherwise the status, e.g.
            // "seat check: 403". A granted seat has no error text.
            return new SyncSeatResult(true, granted,
                body?.Code, body?.MachineId, body?.SeatsUsed ?? 0, body?.SeatsTotal ?? 0, tokens.RefreshToken,
                granted ? null : body?.Code ?? $"seat check: {(int)resp.StatusCode}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException
                                   or InvalidOperationException or JsonException)
        {
            return new SyncSeatResult(false, false, null, null, 0, 0, tokens?.RefreshToken, ex.Message);
        }
    }

    // Fetches the accounting-identity preconfig profile (refresh → read →
    // return). See ISyncPusher.GetPreconfigProfileAsync.
    private sealed record PreconfigProfileBody(bool Available, string? ClinicLegalName,
        string? VatNumber, string? FiscalNumber, int? VatRegime, string? Currency);

    /// <inheritdoc />
    public async Task<SyncPreconfigResult> GetPreconfigProfileAsync(
        string baseUrl, string refreshToken, CancellationToken ct = default)
    {
        TokenPair? tokens = null;
        try
        {
            using var client = _clientFactory();

            var refreshResp = await client.PostAsJsonAsync(
                U(baseUrl, "/auth/refresh"), new { refreshToken }, ct);
            if (!refreshResp.IsSuccessStatusCode)
            {
                return new SyncPreconfigResult(false, false, null, null, null, null, null, null,
                    $"refresh: {(int)refreshResp.StatusCode}");
            }
            tokens = await refreshResp.Content.ReadFromJsonAsync<TokenPair>(ct);
            if (tokens?.Token is not { Length: > 0 })
            {
                // Unlike the other methods, this path returns whatever refresh token came back
                // with the incomplete reply, which may still be null.
                return new SyncPreconfigResult(false, false, null, null, null, null, null, tokens?.RefreshToken,
                    "refresh: no access token");
            }

            using var req = new HttpRequestMessage(HttpMethod.Get, U(baseUrl, "/api/tenant/preconfig-profile"));
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokens.Token);
            var resp = await client.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                return new SyncPreconfigResult(false, false, null, null, null, null, null,
                    tokens.RefreshToken, $"preconfig: {(int)resp.StatusCode}");
            }

            var body = await resp.Content.ReadFromJsonAsync<PreconfigProfileBody>(ct);
            // A null body and `Available == false` are treated alike: the call succeeds, the
            // profile is not available, and every profile field stays null.
            if (body is null || !body.Available)
            {
                // Not available — not an error, not applied.
                return new SyncPreconfigResult(true, false, null, null, null, null, null, tokens.RefreshToken, null);
            }
            // The profile fields are passed through unchanged, and VatRegime stays a nullable
            // number as sent by the server.
            return new SyncPreconfigResult(true, true, body.ClinicLegalName, body.VatNumber,
                body.FiscalNumber, body.VatRegime, body.Currency, tokens.RefreshToken, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException
                                   or InvalidOperationException or JsonException)
        {
            return new SyncPreconfigResult(false, false, null, null, null, null, null, tokens?.RefreshToken, ex.Message);
        }
    }

    // Marks the profile applied on THIS clinic.
    // refresh→POST. See ISyncPusher.MarkPreconfigProfileAppliedAsync.
    /// <inheritdoc />
    public async Task<(bool Applied, string? NewRefreshToken)> MarkPreconfigProfileAppliedAsync(
        string baseUrl, string refreshToken, CancellationToken ct = default)
    {
        TokenPair? tokens = null;
        try
        {
            using var client = _clientFactory();

            var refreshResp = await client.PostAsJsonAsync(
                U(baseUrl, "/auth/refresh"), new { refreshToken }, ct);
            if (!refreshResp.IsSuccessStatusCode)
            {
                // All failures collapse to false with no reason. The caller cannot tell a refresh
                // failure from a rejected mark.
                return (false, null);
            }
            tokens = await refreshResp.Content.ReadFromJsonAsync<TokenPair>(ct);
            if (tokens?.Token is not { Length: > 0 })
            {
                // The rotated refresh token is returned when present even though the mark was not
                // attempted.
                return (false, tokens?.RefreshToken);
            }

            using var req = new HttpRequestMessage(HttpMethod.Post,
                U(baseUrl, "/api/tenant/preconfig-profile/applied"));
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokens.Token);
            var resp = await client.SendAsync(req, ct);
            // Only the status decides the outcome; any response body is ignored.
            return (resp.IsSuccessStatusCode, tokens.RefreshToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException
                                   or InvalidOperationException or JsonException)
        {
            // Any listed exception gives false, together with the rotated token if the refresh
            // step had already succeeded.
            return (false, tokens?.RefreshToken);
        }
    }

    // Null/empty base URL → a relative Uri, which throws InvalidOperationException at the call
    // (relative request URIs are invalid without a BaseAddress) — keeps the
    // endpoint paths defined in one place.
    private static Uri U(string baseUrl, string path) =>
        string.IsNullOrWhiteSpace(baseUrl) ? new Uri(path, UriKind.Relative) : new Uri(baseUrl.TrimEnd('/') + path, UriKind.Absolute);
}
