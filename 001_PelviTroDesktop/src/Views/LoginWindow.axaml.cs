/*
 * Avalonia window whose constructor builds its controls from the paired XAML markup.
 */
using Avalonia.Controls;

namespace PelviTro.Desktop.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        // Loads the markup; controls declared there exist only after this call.
        InitializeComponent();
    }
}
