using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelviTro.Desktop.Views;

/// <summary>The new-tenant wizard.</summary>
public partial class PlatformWizardView : UserControl
{
    public PlatformWizardView() => InitializeComponent();

    /// <summary>
    /// Loads the paired XAML into this control when it is constructed.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
