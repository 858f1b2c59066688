using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelviTro.Desktop.Views;

/// <summary>The platform's tenant list.</summary>
public partial class PlatformTenantsView : UserControl
{
    public PlatformTenantsView() => InitializeComponent();

    /// <summary>
    /// Loads the paired XAML into this control when it is constructed.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
