/*
 * Avalonia user control whose constructor builds its layout from the paired XAML markup.
 */
using Avalonia.Controls;

namespace PelviTro.Desktop.Views;

public partial class PlaceholderScreenView : UserControl
{
    public PlaceholderScreenView()
    {
        InitializeComponent();
    }
}
