using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Application;

/// <summary>
/// "Join a remote clinic": validate the address speaks the sync protocol + same major line, sign in to claim a
/// seat on it, store the connection, and pull the server's clinic setup + data onto this machine. The setup
/// wizard drives it; the cloud preconfig step uses <see cref="IsCloudUrl"/> to skip the local clinic + owner.
/// </summary>
public sealed class RemoteJoinService : IRemoteJoinService
{
    private readonly ISyncPusher _pusher;
    private readonly IClinicStateStore _state;
    private readonly ISyncApplier _applier;
    private readonly string _appVersion;
    private readonly string _fingerprint;
    private readonly string _machineName;
    private readonly ISecretStore? _secrets;
    private readonly IClinicSettingsService? _settings;
    private readonly IUserManagementService? _userManagement;

    public RemoteJoinService(ISyncPusher pusher, IClinicStateStore state, ISyncApplier applier, string appVersion,
        string fingerprint = "", string machineName = "", ISecretStore? secrets = null,
        IClinicSettingsService? settings = null, IUserManagementService? userManagement = null)
    {
        _pusher = pusher; _state = state; _applier = applier; _appVersion = appVersion;
        _fingerprint = fingerprint; _machineName = string.IsNullOrWhiteSpace(machineName) ? "workstation" : machineName; _secrets = secrets; _settings = settings; _userManagement = userManagement;
    }

    public async Task<RemoteConnectionTest> TestAsync(string url, string username, string password,
        string defaultScheme = "http", CancellationToken ct = default)
    {
        var normalized = Normalize(url, defaultScheme);
        if (normalized == null) return new RemoteConnectionTest(false, SyncCompatibility.Compatible, false, null, "invalid address");

        var server = await _pusher.GetServerVersionAsync(normalized, ct);
        if (server == null) return new RemoteConnectionTest(false, SyncCompatibility.Compatible, false, null, "unreachable");

        var compat = SyncCompatibilityCheck.Evaluate(SyncProtocol.Local(_appVersion), server);
        if (compat != SyncCompatibility.Compatible)
            return new RemoteConnectionTest(true, compat, false, server, null); // online, but not joinable from here — don't need credentials

        var connected = await _pusher.ConnectAsync(normalized, username, password, ct);
        return new RemoteConnectionTest(true, SyncCompatibility.Compatible, connected.Ok, server, connected.Ok ? null : connected.Error);
    }

    public async Task<RemoteJoinResult> JoinAsync(string url, string username, string password,
        string defaultScheme = "http", CancellationToken ct = default)
    {
        var normalized = Normalize(url, defaultScheme);
        if (normalized == null) return Fail(new RemoteConnectionTest(false, SyncCompatibility.Compatible, false, null, "invalid address"));

        var server = await _pusher.GetServerVersionAsync(normalized, ct);
        if (server == null) return Fail(new RemoteConnectionTest(false, SyncCompatibility.Compatible, false, null, "unreachable"));
        var compat = SyncCompatibilityCheck.Evaluate(SyncProtocol.Local(_appVersion), server);
        if (compat != SyncCompatibility.Compatible)
            return Fail(new RemoteConnectionTest(true, compat, false, server, null));

        var connected = await _pusher.ConnectAsync(normalized, username, password, ct);
        var test = new RemoteConnectionTest(true, SyncCompatibility.Compatible, connected.Ok, server, connected.Ok ? null : connected.Error);
        // A sign-in without a refresh token is treated as a failure, since the seat check-out and
        // every later call need that token.
        if (!connected.Ok || string.IsNullOrEmpty(connected.RefreshToken)) return Fail(test);

        // ---- claim a seat. Sign-in alone isn't enough; the server may have no free seat.
        //      Denied -> return seat:<code> and do NOT store the connection or join.
        var seat = await _pusher.CheckOutSeatAsync(normalized, connected.RefreshToken!, _fingerprint, _machineName, ct);

        // The check-out rotated the refresh token — that's the durable one going forward.
        var durable = !string.IsNullOrEmpty(seat.NewRefreshToken) ? seat.NewRefreshToken! : connected.RefreshToken!;

        // On a denied seat the connection is not stored and onboarding is not marked complete; the
        // seat counts are returned so the caller can show them.
        if (!seat.Granted)
            return new RemoteJoinResult(false, test, 0, connected.UserId, connected.DisplayName, connected.RoleKey,
                $"seat: {seat.Code}", SeatDenied: true, SeatCode: seat.Code,
                SeatsUsed: seat.SeatsUsed, SeatsTotal: seat.SeatsTotal);

        // Stash the seat id so it can be returned later.
        if (!string.IsNullOrEmpty(seat.MachineId)) _secrets?.Set(ClinicSecretKeys.SeatMachineId, seat.MachineId);

        // ---- connection is good AND a seat is ours: remember it (durable, rotated token), pull the setup + data
        await _state.SetSyncConnectionAsync(normalized, durable, ct);
        // Pulling from sequence 0 fetches the full history for the first sync on this machine.
        var pull = await _pusher.PullAsync(normalized, durable, 0, ct);
        // The pull may rotate the token again; it is persisted before the result is checked, so
        // even a failed pull leaves the latest token stored.
        if (!string.IsNullOrEmpty(pull.NewRefreshToken)) await _state.SetSyncConnectionAsync(normalized, pull.NewRefreshToken!, ct);
        if (!pull.Ok) return new RemoteJoinResult(false, test, 0, connected.UserId, connected.DisplayName, connected.RoleKey, pull.Error ?? "initial pull failed", false, null, 0, 0);

        var applied = 0;
        if (pull.Changes.Count > 0)
        {
            var r = await _applier.ApplyAsync(pull.Changes, ct);
            applied = r.Applied;
            // The pull cursor advances to the last change's sequence, so the next pull resumes
            // after it; an empty pull leaves the cursor untouched.
            await _state.SetPulledAsync(pull.Changes[^1].Seq, ct);
        }

        // ---- apply the server's preconfigured clinic profile (name, VAT/fiscal numbers, VAT regime, currency).
        //      Best-effort: a failure here must not prevent joining.
        var durableAfter = !string.IsNullOrEmpty(pull.NewRefreshToken) ? pull.NewRefreshToken! : durable;
        if (_settings is not null)
        {
            try
            {
                var pre = await _pusher.GetPreconfigProfileAsync(normalized, durableAfter, ct);
                // Keep the newest rotated token so the applied-marker call below authenticates
                // with it.
                if (!string.IsNullOrEmpty(pre.NewRefreshToken))
                {
                    durableAfter = pre.NewRefreshToken!;
                    await _state.SetSyncConnectionAsync(normalized, durableAfter, ct);
                }
                if (pre.Ok && pre.Available)
                {
                    // Missing profile fields fall back to what the local clinic already has.
                    var existing = await _settings.GetAsync(ct);
                    // Null fields keep the local values; Currency also ignores blank strings, so
                    // an empty currency never overwrites the local one.
                    var profile = existing with
                    {
                        LegalName = pre.ClinicLegalName ?? existing.LegalName,
                        VatNumber = pre.VatNumber ?? existing.VatNumber,
                        FiscalNumber = pre.FiscalNumber ?? existing.FiscalNumber,
                        VatRegime = pre.VatRegime ?? existing.VatRegime,
                        Currency = string.IsNullOrWhiteSpace(pre.Currency) ? existing.Currency : pre.Currency!,
                    };
                    await _settings.SaveAsync(profile, ct);
                    // The server is told the profile was applied only after the local save
                    // succeeds.
                    var marked = await _pusher.MarkPreconfigProfileAppliedAsync(normalized, durableAfter, ct);
                    if (!string.IsNullOrEmpty(marked.NewRefreshToken))
                        await _state.SetSyncConnectionAsync(normalized, marked.NewRefreshToken!, ct);
                }
            }
            catch { /* optional profile: clinic/owner entry remains available locally */ }
        }

        // ---- store the signed-in account as a local login, THEN mark the workstation setup complete.
        if (_userManagement is not null && connected.UserId is { } cloudUid)
        {
            try
            {
                // The cloud user id becomes the local login's id, with the same password, so the
                // account can sign in locally; a missing role becomes an empty role key.
                await _userManagement.UpsertLocalLoginAsync(cloudUid,
                    username: username, displayName: connected.DisplayName ?? username,
                    roleKey: connected.RoleKey ?? "", password, ct);
            }
            catch { /* best-effort */ }
        }

        // Onboarding is marked complete only after the seat, the data pull and the best-effort
        // profile and login steps.
        await _state.SetOnboardingCompleteAsync(ct);

        return new RemoteJoinResult(true, test, applied, connected.UserId, connected.DisplayName, connected.RoleKey, null);
    }

    private static RemoteJoinResult Fail(RemoteConnectionTest t) => new(false, t, 0, null, null, null, t.Error);

    /// <summary>Normalise a user-typed address: trim, default the scheme, drop a trailing slash, reject the rest.</summary>
    public static string? Normalize(string? url, string defaultScheme = "http")
    {
        var s = (url ?? "").Trim();
        // Blank input returns an empty string, not null, so callers can tell "nothing typed" from
        // "invalid address".
        if (s.Length == 0) return "";
        if (!s.Contains("://", StringComparison.Ordinal)) s = defaultScheme + "://" + s;
        // Only http and https addresses are accepted; any other scheme yields null.
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https")) return null;
        return s.TrimEnd('/');
    }

    /// <summary>A non-loopback HTTPS origin = the operated cloud (preconfig skips local setup). Anything else is self-hosted.</summary>
    public static bool IsCloudUrl(string? url)
    {
        var s = Normalize(url, "http");
        return !string.IsNullOrEmpty(s) && Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Scheme == "https" && !u.IsLoopback;
    }
}
