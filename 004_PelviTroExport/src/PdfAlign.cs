/*
 * Horizontal alignment options for placing text and table cells in PDFs.
 */
namespace PelviTro.Export;

public enum PdfAlign { Left, Center, Right }
