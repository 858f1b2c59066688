using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Tenancy;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Onboarding flag, sync cursors and sync connection, kept in the onboarding/sync columns of the
/// current clinic's <see cref="ClinicSettings"/> row.
/// </summary>
public sealed class EfClinicStateStore(PelviTroDbContext db) : IClinicStateStore
{
    public async Task<ClinicState> GetAsync(CancellationToken ct = default)
    {
        var s = await db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(ct) ?? new ClinicSettings();
        // Without a row, the defaults of a new ClinicSettings are returned, including onboarding
        // not complete.
        return new ClinicState(s.LastSyncedSeq, s.LastSyncAt, s.OnboardingComplete, s.LastPulledSeq, s.AutoSyncEnabled);
    }

    /// <summary>
    /// Both sync fields are written together in one save.
    /// </summary>
    public Task SetSyncedAsync(long seq, DateTimeOffset at, CancellationToken ct = default) =>
        UpdateAsync(s => { s.LastSyncedSeq = seq; s.LastSyncAt = at; }, ct);

    public Task SetOnboardingCompleteAsync(CancellationToken ct = default) =>
        UpdateAsync(s => s.OnboardingComplete = true, ct);

    /// <summary>Empty strings when the clinic has no sync connection.</summary>
    public async Task<SyncConnection> GetSyncConnectionAsync(CancellationToken ct = default)
    {
        var s = await db.ClinicSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        return new SyncConnection(s?.SyncServerUrl ?? "", s?.SyncRefreshToken ?? "");
    }

    /// <summary>
    /// The URL and token are stored exactly as given; there is no blank-to-null mapping here.
    /// </summary>
    public Task SetSyncConnectionAsync(string url, string refreshToken, CancellationToken ct = default) =>
        UpdateAsync(s => { s.SyncServerUrl = url; s.SyncRefreshToken = refreshToken; }, ct);

    public Task SetPulledAsync(long seq, CancellationToken ct = default) =>
        UpdateAsync(s => s.LastPulledSeq = seq, ct);

    public Task SetAutoSyncAsync(bool enabled, CancellationToken ct = default) =>
        UpdateAsync(s => s.AutoSyncEnabled = enabled, ct);

    /// <summary>
    /// Goes through RowOrNewAsync, so the first write of any field creates the settings row.
    /// </summary>
    private async Task UpdateAsync(Action<ClinicSettings> change, CancellationToken ct)
    {
        change(await EfClinicSettingsService.RowOrNewAsync(db, ct));
        await db.SaveChangesAsync(ct);
    }
}
