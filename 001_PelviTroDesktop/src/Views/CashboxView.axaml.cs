using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using PelviTro.Desktop.ViewModels;

namespace PelviTro.Desktop.Views;

/// <summary>
/// F-CX-5: Cashbox view with keyboard shortcuts.
/// Ctrl+S=Redeem, Ctrl+N=New Plan, Ctrl+P=Print, Enter=Submit, Esc=Back.
/// </summary>
public partial class CashboxView : UserControl
{
    public CashboxView()
    {
        InitializeComponent();
    }

    /// <summary>Keydown handler for F-CX-5 keyboard shortcuts.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (DataContext is not CashboxViewModel vm)
        {
            base.OnKeyDown(e);
            return;
        }

        // Ctrl+S = "Redeem" — context-aware: either ProcessScan (if scan text available) or RedeemVoucher
        if (e.Key == Key.S && e.KeyModifiers == KeyModifiers.Control)
        {
            // A null or empty scan text falls through to redeeming, as does scan text when
            // ProcessScan can't run.
            if (vm.ScanVoucherText?.Length > 0 && vm.ProcessScanCommand.CanExecute(null))
            {
                vm.ProcessScanCommand.Execute(null);
                e.Handled = true;
            }
            else if (vm.RedeemVoucherCommand.CanExecute(null))
            {
                vm.RedeemVoucherCommand.Execute(null);
                e.Handled = true;
            }
        }
        // Ctrl+N = New plan (prefill from current scan)
        else if (e.Key == Key.N && e.KeyModifiers == KeyModifiers.Control)
        {
            if (vm.PrefillPlanFromScanCommand.CanExecute(null))
            {
                vm.PrefillPlanFromScanCommand.Execute(null);
                e.Handled = true;
            }
        }
        // Ctrl+P = Print receipt
        else if (e.Key == Key.P && e.KeyModifiers == KeyModifiers.Control)
        {
            if (vm.PrintReceiptCommand.CanExecute(null))
            {
                vm.PrintReceiptCommand.Execute(null);
                e.Handled = true;
            }
        }
        // Enter = Submit (context-aware: RedeemVoucher > ProcessScan)
        else if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            // Enter acts only while a TextBox has focus, so Enter on a focused button keeps its
            // own behaviour.
            var focusedControl = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
            if (focusedControl is TextBox)
            {
                // Redeem is tried before ProcessScan here, the reverse of Ctrl+S.
                if (vm.RedeemVoucherCommand.CanExecute(null))
                {
                    vm.RedeemVoucherCommand.Execute(null);
                    e.Handled = true;
                }
                else if (vm.ProcessScanCommand.CanExecute(null))
                {
                    vm.ProcessScanCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }
        // Escape = Back
        else if (e.Key == Key.Escape)
        {
            // Escape matches with any modifiers held, while the other shortcuts need exactly
            // theirs, so Ctrl+Shift+S does nothing.
            if (vm.GoBackCommand.CanExecute(null))
            {
                vm.GoBackCommand.Execute(null);
                e.Handled = true;
            }
        }

        // Handled stays false when no command could run, so the key keeps routing.
        base.OnKeyDown(e);
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
