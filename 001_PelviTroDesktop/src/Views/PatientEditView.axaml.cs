using Avalonia.Controls;

namespace PelviTro.Desktop.Views;

/// <summary>The create / edit screen for a patient-master record.</summary>
public partial class PatientEditView : UserControl
{
    /// <summary>
    /// Builds the controls from the paired AXAML; the DataContext must be a PatientEditViewModel.
    /// </summary>
    public PatientEditView() => InitializeComponent();
}
