namespace PelviTro.Export;

/// <summary>
/// A single table cell: a text string placed at an x-offset with a width and
/// alignment.
/// </summary>
public readonly record struct PdfCell(string Text, double X, double Width, PdfAlign Align = PdfAlign.Left);
