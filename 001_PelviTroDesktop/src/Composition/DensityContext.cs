namespace PelviTro.Desktop.Composition;

/// <summary>This device's layout density (desktop or touch), shared by every screen.</summary>
public sealed class DensityContext
{
    private bool _isTouch;

    /// <summary>Raised after <see cref="IsTouch"/> changed.</summary>
    public event Action? Changed;

    public bool IsTouch
    {
        get => _isTouch;
        set
        {
            if (_isTouch == value) return;
            _isTouch = value;
            Changed?.Invoke();
        }
    }
}
