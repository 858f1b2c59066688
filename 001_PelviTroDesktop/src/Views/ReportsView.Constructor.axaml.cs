using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace PelviTro.Desktop.Views;

public partial class ReportsView : UserControl
{
    /// <summary>
    /// Sets no DataContext, so whoever opens this view must assign a ReportsViewModel.
    /// </summary>
    public ReportsView() { InitializeComponent(); }
}
