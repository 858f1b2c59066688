using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PelviTro.Desktop.ViewModels;

namespace PelviTro.Desktop.Views;

/// <summary>The file viewer; a drag over the image draws a marker box.</summary>
public partial class PatientFileViewerView : UserControl
{
    /// <summary>
    /// Where the current drag began, in surface coordinates. It is null while no drag is in
    /// progress.
    /// </summary>
    Point? _start;

    public PatientFileViewerView()
    {
        InitializeComponent();
        // Capturing the pointer keeps move and release events coming even when the drag leaves the
        // surface.
        Surface.PointerPressed += (_, e) => { _start = e.GetPosition(Surface); e.Pointer.Capture(Surface); };
        Surface.PointerMoved += (_, e) =>
        {
            if (_start is not { } s) return;
            var p = e.GetPosition(Surface);
            Rubber.IsVisible = true;
            Rubber.Margin = new Thickness(Math.Min(s.X, p.X), Math.Min(s.Y, p.Y), 0, 0);
            Rubber.Width = Math.Abs(p.X - s.X);
            Rubber.Height = Math.Abs(p.Y - s.Y);
        };
        Surface.PointerReleased += (_, e) =>
        {
            if (_start is not { } s) return;
            _start = null;
            Rubber.IsVisible = false;
            e.Pointer.Capture(null);
            var p = e.GetPosition(Surface);
            // The box is stored as fractions of the image size, so a zero size is skipped.
            // Example: a drag from (100,50) to (300,150) on a 400×200 image gives 0.25, 0.25, 0.5,
            // 0.5.
            if (DataContext is not PatientFileViewerViewModel vm || vm.ImageWidth <= 0 || vm.ImageHeight <= 0) return;
            vm.AddBox(Math.Min(s.X, p.X) / vm.ImageWidth, Math.Min(s.Y, p.Y) / vm.ImageHeight,
                Math.Abs(p.X - s.X) / vm.ImageWidth, Math.Abs(p.Y - s.Y) / vm.ImageHeight);
        };
    }
}
