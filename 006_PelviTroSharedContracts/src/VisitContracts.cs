namespace PelviTro.Shared.Contracts;

/// <summary>A completed visit for the patient timeline.</summary>
public sealed record VisitEncounter(
    Guid Id,
    DateTimeOffset CompletedAt,
    string Notes,
    Guid? InvoiceId,
    string? LocationName);

/// <summary>One cart line of an open visit draft, stored as JSON with the draft.</summary>
/// <remarks>Tax is the TaxTreatment value (0, 8 or 18).</remarks>
public sealed record VisitCartLineData(
    string Label,
    decimal Price,
    int Qty,
    int Tax,
    string Teeth = "",
    string ToothTag = "",
    bool IsLab = false,
    bool SentToLab = false,
    Guid? ServiceCatalogItemId = null,
    long? ChartSeq = null);
