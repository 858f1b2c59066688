using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.Composition;

/// <summary>The clinic's locations and the one this session works in (null: all locations).</summary>
public sealed class LocationContext
{
    public IReadOnlyList<LocationItem> Locations { get; private set; } = [];

    public Guid? CurrentLocationId { get; private set; }

    public Guid? FirstLocationId => Locations.Count > 0 ? Locations[0].Id : null;

    /// <summary>Raised after the list or the current location changed.</summary>
    public event Action? Changed;

    public void SetLocations(IReadOnlyList<LocationItem> locations)
    {
        Locations = locations;
        // A current location that no longer exists falls back to all locations.
        if (CurrentLocationId is { } id && !locations.Any(l => l.Id == id)) CurrentLocationId = null;
        Changed?.Invoke();
    }

    public void SetCurrent(Guid? locationId)
    {
        CurrentLocationId = locationId;
        Changed?.Invoke();
    }
}
