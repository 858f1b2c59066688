using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;

namespace PelviTro.Desktop.Composition;

/// <summary>
/// One sync with the clinic server over the stored connection, for Settings' "Sync now" and the
/// auto-sync timer: pushes the change journal's rows after the push cursor, pulls the server's rows
/// after the pull cursor (applied through <see cref="ISyncApplier"/>), advances both cursors and
/// stores each rotated refresh token. Each run works on a scope of its own; runs never overlap, since
/// every call spends the refresh token the one before it left.
/// </summary>
public sealed class ClinicSync(IServiceScopeFactory scopes, TimeProvider clock)
{
    /// <summary>How often auto-sync runs while the program is open.</summary>
    public static readonly TimeSpan AutoSyncInterval = TimeSpan.FromMinutes(1);

    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Pulled and Pushed count the rows the receiving side applied; Error is null when every call
    /// succeeded. Without a stored connection nothing runs and Connected is false.
    /// </summary>
    public async Task<(bool Connected, int Pulled, int Pushed, string? Error)> RunAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            using var scope = scopes.CreateScope();
            var sp = scope.ServiceProvider;
            var state = sp.GetRequiredService<IClinicStateStore>();
            var pusher = sp.GetRequiredService<ISyncPusher>();
            var (url, token) = await state.GetSyncConnectionAsync(ct);
            if (url.Length == 0 || token.Length == 0) return (false, 0, 0, null);
            var cursors = await state.GetAsync(ct);

            var journal = sp.GetRequiredService<IChangeLog>();
            var pushed = 0;
            for (var rows = await journal.SinceAsync(cursors.LastSyncedSeq, ct: ct); rows.Count > 0;
                 rows = await journal.SinceAsync(rows[^1].Seq, ct: ct))
            {
                var push = await pusher.PushAsync(url, token, rows, ct);
                token = await KeepAsync(state, url, token, push.NewRefreshToken, ct);
                if (!push.Ok) return (true, 0, pushed, push.Error);
                pushed += push.Applied;
                await state.SetSyncedAsync(rows[^1].Seq, clock.GetUtcNow(), ct);
            }

            var applier = sp.GetRequiredService<ISyncApplier>();
            var pulled = 0;
            for (var since = cursors.LastPulledSeq; ;)
            {
                var pull = await pusher.PullAsync(url, token, since, ct);
                token = await KeepAsync(state, url, token, pull.NewRefreshToken, ct);
                if (!pull.Ok) return (true, pulled, pushed, pull.Error);
                if (pull.Changes.Count == 0) return (true, pulled, pushed, null);
                pulled += (await applier.ApplyAsync(pull.Changes, ct)).Applied;
                since = pull.Changes[^1].Seq;
                await state.SetPulledAsync(since, ct);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs <see cref="RunAsync"/> every <see cref="AutoSyncInterval"/> until <paramref name="ct"/>
    /// ends, while the signed-in clinic has auto-sync on; a failed run waits for the next tick.
    /// </summary>
    public async Task RunAutoSyncAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(AutoSyncInterval, clock);
        while (await timer.WaitForNextTickAsync(ct))
        {
            try
            {
                using (var scope = scopes.CreateScope())
                    if (!(await scope.ServiceProvider.GetRequiredService<IClinicStateStore>().GetAsync(ct)).AutoSyncEnabled)
                        continue;
                await RunAsync(ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>The rotated token, once stored, replaces the spent one.</summary>
    private static async Task<string> KeepAsync(IClinicStateStore state, string url, string token, string? rotated,
        CancellationToken ct)
    {
        if (string.IsNullOrEmpty(rotated)) return token;
        await state.SetSyncConnectionAsync(url, rotated, ct);
        return rotated;
    }
}
