using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Desktop.Composition;

namespace PelviTro.Desktop;

internal partial class Program
{
    /// <summary>Brings local.db up to this build's schema before the UI starts.</summary>
    internal static void ApplyDatabaseMigrations(IServiceProvider? services = null)
    {
        using var scope = (services ?? DesktopServices.Provider).CreateScope();
        scope.ServiceProvider.GetRequiredService<DbContext>().Database.Migrate();
    }
}
