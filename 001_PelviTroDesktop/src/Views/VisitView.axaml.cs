using Avalonia.Controls;

namespace PelviTro.Desktop.Views;

/// <summary>The visit workspace: patient picker, odontogram and perio chart, cart and payment.</summary>
public partial class VisitView : UserControl
{
    public VisitView()
    {
        InitializeComponent();
    }
}
