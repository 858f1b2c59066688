namespace PelviTro.Shared.Contracts;

/// <summary>
/// One service in the clinic's catalog with its price and tax.
/// </summary>
public sealed record ServiceCatalogRow(
    Guid Id,
    string Name,
    string Code,
    decimal Price,
    int Tax,
    bool IsActive,
    string Category = "",
    int DurationMinutes = 0,
    bool ToothScoped = false);
