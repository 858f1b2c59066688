using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One recorded periodontal exam; prints as the perio chart PDF.</summary>
public sealed partial class PerioExamRowViewModel(PerioExamHistoryItem e, ILocalizationService loc, Func<Guid, Task> print)
{
    public Guid Id => e.Id;
    /// <summary>
    /// The stored time is shown in the machine's local zone, in 24-hour form, with the same format
    /// under every language.
    /// </summary>
    public string RecordedAt => e.RecordedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    public string PrintLabel => loc["Perio.print"];

    [RelayCommand]
    Task Print() => print(e.Id);
}
