/*
 * Represents one tooth filter chip: selecting it passes its Fdi code to the supplied callback, and
 * IsActive is a notifying flag this class never sets.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One chip of the odontogram tooth filter.</summary>
public sealed partial class ToothFilterViewModel(string fdi, string label, Action<string> select) : ObservableObject
{
    public string Fdi { get; } = fdi;
    public string Label { get; } = label;

    [ObservableProperty] private bool _isActive;

    /// <summary>
    /// Select leaves IsActive unchanged, so the chip's highlight changes only when code holding
    /// this instance sets IsActive.
    /// </summary>
    [RelayCommand]
    private void Select() => select(Fdi);
}
