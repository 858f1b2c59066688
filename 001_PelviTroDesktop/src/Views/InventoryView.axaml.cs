using Avalonia.Controls;

namespace PelviTro.Desktop.Views;

/// <summary>The Inventory tab; its layout is InventoryView.axaml.</summary>
public partial class InventoryView : UserControl
{
    public InventoryView()
    {
        InitializeComponent();
    }
}
