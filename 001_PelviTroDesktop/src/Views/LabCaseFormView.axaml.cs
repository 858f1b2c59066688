using Avalonia.Controls;

namespace PelviTro.Desktop.Views;

public partial class LabCaseFormView : UserControl
{
    /// <summary>
    /// Loads the paired XAML layout; this view has no logic of its own.
    /// </summary>
    public LabCaseFormView() => InitializeComponent();
}
