using Avalonia.Controls;

namespace PelviTro.Desktop.Views;

/// <summary>The post-login shell; DataContext is a ShellViewModel.</summary>
public partial class CompactShellWindow : Window
{
    public CompactShellWindow()
    {
        InitializeComponent();
    }
}
