using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop;

public partial class App
{
    /// <summary>
    /// The "lab" row's screen: the lab cases, loading. "New case" opens the lab case form, whose save or
    /// cancel returns to the reloaded list; a scan opens in the file viewer, whose close returns to the list.
    /// </summary>
    /// <param name="show">Puts a sub-screen into the shell's page host.</param>
    internal static LabViewModel CreateLab(IServiceProvider services, AuthenticatedUser user, Action<object> show)
    {
        var loc = services.GetRequiredService<ILocalizationService>();
        var files = services.GetRequiredService<IPatientFileService>();
        var readOnly = !SessionWrites(services, user)("lab.write");
        var list = new LabViewModel(services.GetRequiredService<ILabQueries>(), services.GetRequiredService<ILabService>(),
            files, services.GetRequiredService<IFileOpenService>(), loc, readOnly);
        list.OnNewCase = () => show(CreateLabCaseForm(services, () =>
        {
            show(list);
            _ = list.LoadAsync();
        }));
        list.OnOpenFile = item => show(new PatientFileViewerViewModel(item, loc, files, !readOnly, () => Task.CompletedTask)
        {
            OnClose = () => show(list),
        });
        _ = list.LoadAsync();
        return list;
    }
}
