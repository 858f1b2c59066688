using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// The lab cases: a new case opens the case form, Advance moves a case one status on, and a case's
/// scans are its patient's files (attached from disk, the newest opened in the file viewer).
/// </summary>
public sealed partial class LabViewModel : ViewModelBase
{
    private readonly ILabQueries _queries;
    private readonly ILabService _service;
    private readonly IPatientFileService _files;
    private readonly IFileOpenService _fileOpen;
    private readonly ILocalizationService _loc;
    private readonly bool _readOnly;

    public LabViewModel(ILabQueries queries, ILabService service, IPatientFileService files, IFileOpenService fileOpen,
        ILocalizationService loc, bool readOnly = false)
    {
        _queries = queries; _service = service; _files = files; _fileOpen = fileOpen; _loc = loc;
        _readOnly = readOnly;
        _loc.CultureChanged += (_, _) =>
        {
            foreach (var r in Rows) r.Refresh();
        };
    }

    public ObservableCollection<LabCaseRowViewModel> Rows { get; } = new();

    /// <summary>The outcome of the last action: the attached scan, or no scan.</summary>
    [ObservableProperty] private string _message = "";

    /// <summary>The last action's refusal with its reason.</summary>
    [ObservableProperty] private string _error = "";

    /// <summary>Opens the new-case form; set by the composition.</summary>
    public Action? OnNewCase { get; set; }

    /// <summary>Shows a patient file in the file viewer; set by the composition.</summary>
    public Action<PatientFileItem>? OnOpenFile { get; set; }

    public bool CanWrite => !_readOnly;

    public async Task LoadAsync()
    {
        var cases = await _queries.ListAsync();
        Rows.Clear();
        foreach (var c in cases) Rows.Add(new LabCaseRowViewModel(c, _loc));
    }

    [RelayCommand]
    private void NewCase() => OnNewCase?.Invoke();

    /// <summary>Moves the case to its next status; a fitted or cancelled case is refused with the service's reason.</summary>
    [RelayCommand(CanExecute = nameof(CanWrite))]
    private async Task AdvanceAsync(LabCaseRowViewModel row)
    {
        Message = Error = "";
        try
        {
            row.Status = (int)(await _service.AdvanceAsync(row.Item.Id)).Status;
        }
        catch (Exception ex)
        {
            Error = $"{_loc["Lab.actionFailed"]}: {ex.Message}";
        }
    }

    /// <summary>Picks a file from disk and stores it as a file of the case's patient.</summary>
    [RelayCommand(CanExecute = nameof(CanWrite))]
    private async Task AttachScanAsync(LabCaseRowViewModel row)
    {
        Message = Error = "";
        try
        {
            var picked = await _fileOpen.OpenAsync(
                "Files",
                new[] { "jpg", "jpeg", "png", "pdf", "dcm", "rvg", "stl", "doc", "docx" });
            if (picked is null) return;
            await _files.AttachAsync(row.Item.PatientId, picked.Name, picked.Bytes);
            Message = string.Format(_loc["Lab.scanAttached"], picked.Name);
        }
        catch (Exception ex)
        {
            Error = $"{_loc["Lab.actionFailed"]}: {ex.Message}";
        }
    }

    /// <summary>Opens the newest file of the case's patient; Lab.noScan when the patient has none.</summary>
    [RelayCommand]
    private async Task OpenScanAsync(LabCaseRowViewModel row)
    {
        Message = Error = "";
        var newest = (await _files.ListAsync(row.Item.PatientId)).FirstOrDefault();
        if (newest is null) Message = _loc["Lab.noScan"];
        else OnOpenFile?.Invoke(newest);
    }
}
