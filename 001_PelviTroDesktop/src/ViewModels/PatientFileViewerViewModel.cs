using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Clinical;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// The in-app viewer of one patient file: preview, kind and tooth link, and box markers drawn
/// over the image (stored as fractions of the image through <see cref="FileAnnotationCodec"/>).
/// </summary>
public sealed partial class PatientFileViewerViewModel : ObservableObject
{
    readonly PatientFileItem _item;
    readonly ILocalizationService _loc;
    readonly IPatientFileService _files;
    readonly Func<Task> _changed;

    public PatientFileViewerViewModel(PatientFileItem item, ILocalizationService loc, IPatientFileService files,
        bool canEdit, Func<Task> changed)
    {
        _item = item; _loc = loc; _files = files; _changed = changed;
        CanEdit = canEdit;
        _kindIndex = item.Kind;
        _fdi = item.Fdi ?? "";
        // A preview is tried only for formats the gate allows and for a file that exists. A failed
        // decode only drops the preview, and the width and height then stay 0.
        if (ImageFormatGate.CanPreviewInline(item.FileName) && File.Exists(item.StoredPath))
        {
            try
            {
                using var stream = File.OpenRead(item.StoredPath);
                Image = new Bitmap(stream);
                ImageWidth = Image.PixelSize.Width;
                ImageHeight = Image.PixelSize.Height;
            }
            catch { Image = null; }
        }
        // Markers are built even without a preview. Their pixel boxes are then all 0, but the
        // stored fractions are unchanged, so saving keeps them.
        foreach (var a in FileAnnotationCodec.Decode(item.Annotations))
            Markers.Add(new Marker(a, ImageWidth, ImageHeight));
    }

    /// <summary>One marker box placed in image pixels for the view.</summary>
    public sealed class Marker(FileAnnotation a, double width, double height)
    {
        public FileAnnotation Annotation => a;
        /// <summary>
        /// For example, X 0.25 on an image 800 pixels wide gives Left 200.
        /// </summary>
        public double Left => a.X * width;
        public double Top => a.Y * height;
        public double Width => a.W * width;
        public double Height => a.H * height;
        public string Label => a.Label ?? "";
    }

    /// <summary>Closes the viewer; set by the page that opened it.</summary>
    public Action? OnClose { get; set; }

    public PatientFileItem Item => _item;
    public string FileName => _item.FileName;
    public string Meta => $"{_item.SizeDisplay} · {_item.AddedAt.ToLocalTime():yyyy-MM-dd}";
    public Bitmap? Image { get; }
    public bool HasPreview => Image is not null;
    public double ImageWidth { get; }
    public double ImageHeight { get; }
    public bool CanEdit { get; }

    public ObservableCollection<Marker> Markers { get; } = [];
    /// <summary>The markers as stored.</summary>
    public IReadOnlyList<FileAnnotation> Annotations => Markers.Select(m => m.Annotation).ToList();

    /// <summary>
    /// There are four kinds. The chosen index is cast to PatientFileKind on save, so the option
    /// order must follow the kind values 0..3.
    /// </summary>
    public string[] KindOptions => Enumerable.Range(0, 4).Select(k => _loc[$"Files.kind.{k}"]).ToArray();
    [ObservableProperty] int _kindIndex;
    [ObservableProperty] string _fdi;
    /// <summary>Label given to the next drawn box.</summary>
    [ObservableProperty] string _markerLabel = "";
    [ObservableProperty] string _status = "";

    public string Title => _loc["Imaging.title"];
    public string NoPreviewLabel => _loc["Imaging.noPreview"];
    public string OpenExternalLabel => _loc["Imaging.openExternal"];
    public string KindLabel => _loc["Imaging.kind"];
    public string LinkToothLabel => _loc["Imaging.linkTooth"];
    public string MarkupLabel => _loc["Imaging.markup"];
    public string DrawLabel => _loc["Imaging.draw"];
    public string MarkerLabelPlaceholder => _loc["Imaging.markerLabel"];
    public string ClearLabel => _loc["Imaging.clear"];
    public string UndoLabel => _loc["Imaging.undo"];
    public string SaveLabel => _loc["Imaging.save"];
    public string CloseLabel => _loc["Imaging.close"];

    /// <summary>Adds a box; coordinates are fractions (0..1) of the image.</summary>
    public void AddBox(double x, double y, double w, double h)
    {
        // A box with zero or negative size is ignored. X and Y are not range-checked.
        if (!CanEdit || w <= 0 || h <= 0) return;
        var label = string.IsNullOrWhiteSpace(MarkerLabel) ? null : MarkerLabel.Trim();
        Markers.Add(new Marker(new FileAnnotation("rect", x, y, w, h, label), ImageWidth, ImageHeight));
    }

    [RelayCommand]
    void Undo() { if (CanEdit && Markers.Count > 0) Markers.RemoveAt(Markers.Count - 1); }

    [RelayCommand]
    void Clear() { if (CanEdit) Markers.Clear(); }

    /// <summary>Stores the markers, the kind and the tooth link, then lets the page reload.</summary>
    [RelayCommand]
    async Task Save()
    {
        if (!CanEdit) return;
        try
        {
            // The annotations are saved first. If the link update then fails, they stay saved, the
            // status shows the failure, and _changed is not called.
            await _files.SaveAnnotationsAsync(_item.Id, FileAnnotationCodec.Encode(Annotations));
            await _files.UpdateLinkAsync(_item.Id, string.IsNullOrWhiteSpace(Fdi) ? null : Fdi.Trim(), (PatientFileKind)KindIndex);
            Status = _loc["Imaging.saved"];
            await _changed();
        }
        catch
        {
            Status = _loc["Settings.saveFailed"];
        }
    }

    [RelayCommand]
    void OpenExternal()
    {
        try
        {
            if (!File.Exists(_item.StoredPath)) { Status = _loc["Files.openFailed"]; return; }
            // Shell execute opens the file with the system's default program for its type.
            Process.Start(new ProcessStartInfo(_item.StoredPath) { UseShellExecute = true });
        }
        catch { Status = _loc["Files.openFailed"]; }
    }

    [RelayCommand]
    void Close() => OnClose?.Invoke();
}
