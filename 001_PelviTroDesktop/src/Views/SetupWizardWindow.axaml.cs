/*
 * Window code-behind whose constructor only calls InitializeComponent to set up the window.
 */
using Avalonia.Controls;

namespace PelviTro.Desktop.Views;

public partial class SetupWizardWindow : Window
{
    public SetupWizardWindow()
    {
        InitializeComponent();
    }
}
