using PelviTro.Application.Abstractions;
using Velopack;

namespace PelviTro.Desktop.Services;

/// <summary>
/// Updates through Velopack's <see cref="UpdateManager"/> from the release feed at
/// <paramref name="feedUrl"/> (PELVITRO_UPDATE_URL). Without a feed, or in a program that Velopack
/// did not install, there is nothing to update.
/// </summary>
public sealed class VelopackUpdateService(string? feedUrl) : IUpdateService
{
    /// <summary>The environment setting that names the release feed (a URL or a folder).</summary>
    public const string FeedVariable = "PELVITRO_UPDATE_URL";

    private readonly UpdateManager? _manager = string.IsNullOrWhiteSpace(feedUrl) ? null : new UpdateManager(feedUrl);
    private UpdateInfo? _found;

    public bool IsConfigured => _manager is { IsInstalled: true };

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        _found = IsConfigured ? await _manager!.CheckForUpdatesAsync() : null;
        return new UpdateCheckResult(_found?.TargetFullRelease.Version.ToString());
    }

    /// <summary>Downloads the newer build and restarts into it; false when there is none.</summary>
    public async Task<bool> DownloadAndApplyAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return false;
        var update = _found ?? await _manager!.CheckForUpdatesAsync();
        if (update is null) return false;
        await _manager!.DownloadUpdatesAsync(update, null, ct);
        _manager.ApplyUpdatesAndRestart(update);
        return true;
    }
}
