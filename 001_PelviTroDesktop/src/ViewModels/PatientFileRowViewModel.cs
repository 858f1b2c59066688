using System;
using System.Diagnostics;
using System.IO;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// One stored image/document linked to the patient, shown as a row in the
/// Files menu. Thumbnails are decoded once, lazily, and only for image kinds.
/// </summary>
public sealed class PatientFileRowViewModel
{
    private readonly PatientFileItem _f;
    private readonly ILocalizationService _loc;
    private readonly Action<string>? _status;
    private readonly Action<PatientFileItem>? _openViewer;
    private Bitmap? _thumbnail;
    /// <summary>
    /// Set on the first read, so a missing or undecodable file is tried once and not again on every
    /// binding read.
    /// </summary>
    private bool _thumbTried;

    public PatientFileRowViewModel(PatientFileItem f, ILocalizationService loc,
        Action<string>? status = null, Action<PatientFileItem>? openViewer = null)
    {
        _f = f; _loc = loc; _status = status; _openViewer = openViewer;
        OpenCommand = new RelayCommand(Open);
        PrimaryCommand = new RelayCommand(Primary);
        // palette mirrors the web .ft-* tag colours
        (string fg, string bg, string border) = TagPalette(f.Kind);
        TagFg = new SolidColorBrush(Avalonia.Media.Color.Parse(fg));
        TagBg = new SolidColorBrush(Avalonia.Media.Color.Parse(bg));
        TagBorder = new SolidColorBrush(Avalonia.Media.Color.Parse(border));
    }

    public PatientFileItem Item => _f;
    public string FileName => _f.FileName;

    // ── tag (kind) ─────────────────────────────────────────────
    public string TagLabel => _loc[$"Files.kind.{_f.Kind}"];
    public string Meta => $"{_f.SizeDisplay} · {_f.AddedAt.UtcDateTime:d MMM yyyy}";
    public IBrush TagFg { get; }
    public IBrush TagBg { get; }
    public IBrush TagBorder { get; }

    // ── tooth link ─────────────────────────────────────────────
    public bool HasTooth => !string.IsNullOrWhiteSpace(_f.Fdi);
    /// <summary>
    /// The localized format receives the FDI number as its argument. The label is empty when no
    /// tooth is linked.
    /// </summary>
    public string ToothLabel => HasTooth ? string.Format(_loc["Imaging.tooth"], _f.Fdi) : "";

    // ── thumbnail — decode-or-hide, image kinds only ───────────
    public bool IsImage => ImageFormatGate.CanPreviewInline(_f.FileName);
    /// <summary>False when the composition root wired no viewer, so the
    /// View affordance hides rather than dead-ending.</summary>
    public bool CanOpenViewer => _openViewer != null;

    /// <summary>Decoded thumbnail; null when the kind is not an image or the
    /// file is missing/unreadable — the row simply renders without one.</summary>
    public Bitmap? Thumbnail
    {
        get
        {
            if (_thumbTried) return _thumbnail;
            // The flag is set before any disk access, so skipped and failed decodes also return
            // the cached null afterwards.
            _thumbTried = true;
            if (IsImage && File.Exists(_f.StoredPath))
            {
                try
                {
                    // Avalonia Bitmap, decoded straight from the stream —
                    // not System.Drawing, whose GDI+ bindings are gone on
                    // linux/osx.
                    using var stream = File.OpenRead(_f.StoredPath);
                    // Decoded at 120 px width, keeping the aspect ratio, so a large scan never
                    // sits in memory at full size.
                    _thumbnail = Bitmap.DecodeToWidth(stream, 120);
                }
                catch { _thumbnail = null; }
            }
            return _thumbnail;
        }
    }

    /// <summary>
    /// Reading this triggers the lazy decode.
    /// </summary>
    public bool HasThumbnail => Thumbnail != null;

    // ── actions ────────────────────────────────────────────────
    /// <summary>Open with the OS default app (the Open text-link, unchanged).</summary>
    public string OpenLabel => _loc["Files.open"];
    /// <summary>Open in the in-app viewer (shown on the thumbnail, image kinds only).</summary>
    public string ViewLabel => _loc["Imaging.view"];
    public IRelayCommand OpenCommand { get; }
    public IRelayCommand PrimaryCommand { get; }

    /// <summary>The thumbnail's own action: in-app viewer for images, OS-open
    /// for documents — the row's primary action, so a thumbnail click opens
    /// visibly.</summary>
    private void Primary()
    {
        // Falls back to the OS app when no viewer was wired or the file is not an image.
        if (_openViewer != null && IsImage) _openViewer(_f);
        else Open();
    }

    private void Open()
    {
        try
        {
            // A missing file is reported through the status callback instead of being handed to
            // the shell. With no callback the failure is silent.
            if (!File.Exists(_f.StoredPath)) { _status?.Invoke(_loc["Files.openFailed"]); return; }
            // UseShellExecute is required so the OS opens the document path in its associated app.
            // In .NET it defaults to false.
            Process.Start(new ProcessStartInfo(_f.StoredPath) { UseShellExecute = true });
        }
        catch { _status?.Invoke(_loc["Files.openFailed"]); }
    }

    /// <summary>Tag palette per kind (web .ft-*): xray teal, lab amber, rx
    /// violet, other grey.</summary>
    private static (string fg, string bg, string border) TagPalette(int kind) => kind switch
    {
        1 => ("#0B6B7A", "#E7F6F8", "#BFE6EC"),   // xray — teal
        2 => ("#A35A08", "#FFF7ED", "#F7D9B0"),   // lab — amber
        3 => ("#5A3AA3", "#F1EDFB", "#DDD2F4"),   // rx — violet
        _ => ("#475467", "#F2F4F7", "#E1E6EC")
    };
}
