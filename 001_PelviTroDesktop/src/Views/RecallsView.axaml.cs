using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelviTro.Desktop.Views;

/// <summary>The due recalls, their generation and reminders, and the recall conversion.</summary>
public partial class RecallsView : UserControl
{
    public RecallsView()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
