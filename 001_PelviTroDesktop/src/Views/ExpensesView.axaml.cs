using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelviTro.Desktop.Views;

/// <summary>Expenses: totals per category, recent expenses and the new-expense form.</summary>
public partial class ExpensesView : UserControl
{
    public ExpensesView()
    {
        InitializeComponent();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
