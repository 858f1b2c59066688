using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

// Placeholders so the visit compiles on its own; the profile helper writes the real classes.

/// <summary>Placeholder: one clinical alert row.</summary>
public sealed class ClinicalAlertRowViewModel
{
}

/// <summary>Placeholder: the file viewer, as VisitViewModel opens it.</summary>
public sealed class PatientFileViewerViewModel
{
    public PatientFileViewerViewModel(PatientFileItem item, ILocalizationService loc, IPatientFileService files,
        bool canEdit, Func<Task> reload)
    {
    }

    public Action? OnClose { get; set; }
}
