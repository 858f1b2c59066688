using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using PelviTro.Desktop.ViewModels;

namespace PelviTro.Desktop.Views;

/// <summary>
/// Cashbox view with keyboard shortcuts.
/// Ctrl+P=Print (the X-read).
/// </summary>
public partial class CashboxView : UserControl
{
    public CashboxView()
    {
        InitializeComponent();
    }

    /// <summary>Keydown handler for keyboard shortcuts.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (DataContext is not CashboxViewModel vm)
        {
            base.OnKeyDown(e);
            return;
        }

        // Ctrl+P = Print the X-read
        if (e.Key == Key.P && e.KeyModifiers == KeyModifiers.Control)
        {
            if (vm.XReadCommand.CanExecute(null))
            {
                vm.XReadCommand.Execute(null);
                e.Handled = true;
            }
        }

        // Handled stays false when no command could run, so the key keeps routing.
        base.OnKeyDown(e);
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
