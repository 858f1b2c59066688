namespace PelviTro.Export;

/// <summary>
/// Localized labels bag for the prescription PDF.
/// </summary>
public sealed record PrescriptionPdfLabels(
    string Title,
    string For,
    string Allergies,
    string Diagnosis,
    string Notes,
    string? Override,
    string Signature,
    string QtyFormat);
