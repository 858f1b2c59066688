namespace PelviTro.Shared.Contracts;

/// <summary>A completed visit for the patient timeline.</summary>
public sealed record VisitEncounter(
    Guid Id,
    DateTimeOffset CompletedAt,
    string Notes,
    Guid? InvoiceId,
    string? LocationName);

/// <summary>One cart line of an open visit draft, stored as JSON with the draft.</summary>
public sealed record VisitCartLineData;
