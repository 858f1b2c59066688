/*
 * Code-behind that builds this user control from its paired XAML markup when it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelviTro.Desktop.Views;

public partial class SetupWizardView : UserControl
{
    public SetupWizardView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
