/*
 * Avalonia user control whose layout comes entirely from its paired markup file.
 */
using Avalonia.Controls;

namespace PelviTro.Desktop.Views;

public partial class LoginView : UserControl
{
    /// <summary>
    /// InitializeComponent loads that markup; without it the control renders empty.
    /// </summary>
    public LoginView() => InitializeComponent();
}
