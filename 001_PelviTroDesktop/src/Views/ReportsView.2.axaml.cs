using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace PelviTro.Desktop.Views;

public partial class ReportsView : Window
{
    /// <summary>
    /// Sets no DataContext, so whoever opens this window must assign a ReportsViewModel.
    /// </summary>
    public ReportsView() { InitializeComponent(); }
}
