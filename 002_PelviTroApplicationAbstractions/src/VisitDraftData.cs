using PelviTro.Domain.Billing;

namespace PelviTro.Shared.Contracts;

/// <summary>
/// The content of a patient's open visit draft; BaselineSeq is kept from the draft's creation.
/// </summary>
public sealed record VisitDraftData(
    string? Notes,
    IReadOnlyList<VisitCartLineData> Cart,
    long BaselineSeq,
    string? PerioJson,
    DiscountKind DiscountKind,
    decimal DiscountValue);
