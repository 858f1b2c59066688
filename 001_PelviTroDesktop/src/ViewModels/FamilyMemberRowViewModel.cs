using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>A household member row — name + code; opening it picks the member.</summary>
public sealed partial class FamilyMemberRowViewModel(HouseholdMemberRow m, Action<Guid> open) : ObservableObject
{
    /// <summary>
    /// These read through to the wrapped row and never raise PropertyChanged.
    /// </summary>
    public string FullName => m.FullName;
    public string Code => m.Code;

    [RelayCommand]
    private void Open() => open(m.Id);
}
