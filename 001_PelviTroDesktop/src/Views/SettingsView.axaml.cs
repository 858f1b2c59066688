using Avalonia.Controls;

namespace PelviTro.Desktop.Views;

/// <summary>The settings screen: one tab per section.</summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
