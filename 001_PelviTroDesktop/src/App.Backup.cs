using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;

namespace PelviTro.Desktop;

public partial class App
{
    /// <summary>
    /// Takes an automatic snapshot when the newest automatic one is older than the clinic's backup
    /// frequency (none yet counts as due); "off" takes none.
    /// </summary>
    internal static async Task BackupIfDueAsync(IServiceProvider services)
    {
        try
        {
            var now = services.GetRequiredService<TimeProvider>().GetUtcNow();
            DateTimeOffset? dueBefore = (await services.GetRequiredService<IClinicSettingsService>().GetPrefsAsync()).BackupFrequency switch
            {
                "daily" => now.AddDays(-1),
                "weekly" => now.AddDays(-7),
                "monthly" => now.AddMonths(-1),
                _ => null,
            };
            if (dueBefore is null) return;
            var backups = services.GetRequiredService<IBackupService>();
            var newest = (await backups.ListAsync()).Where(s => !s.Manual).Select(s => (DateTimeOffset?)s.At).Max();
            if (newest is null || newest < dueBefore) await backups.BackupNowAsync(manual: false);
        }
        catch (Exception)
        {
            // A failed snapshot must not keep the clinic from opening.
        }
    }
}
