using CommunityToolkit.Mvvm.ComponentModel;

namespace PelviTro.Desktop.ViewModels;

/// <summary>Base of every view model: change notification from the MVVM toolkit.</summary>
public abstract class ViewModelBase : ObservableObject
{
}
