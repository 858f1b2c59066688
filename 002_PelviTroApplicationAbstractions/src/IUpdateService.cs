/*
 * Checks for updates and downloads and applies one; IsConfigured reports whether updating is set
 * up.
 */
namespace PelviTro.Application.Abstractions;

public interface IUpdateService
{
    bool IsConfigured { get; }
    Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default);
    Task<bool> DownloadAndApplyAsync(CancellationToken ct = default);
}
