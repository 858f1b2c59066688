using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelviTro.Desktop.Views;

/// <summary>Campaigns (audiences, recent campaigns, message templates) and the Recalls tab.</summary>
public partial class CommsView : UserControl
{
    public CommsView()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
