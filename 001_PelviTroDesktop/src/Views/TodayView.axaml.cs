using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelviTro.Desktop.Views;

/// <summary>The Today row: the day board, the calendar list, the waitlist and the block-time form.</summary>
public partial class TodayView : UserControl
{
    public TodayView()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
