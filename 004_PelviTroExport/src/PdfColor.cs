namespace PelviTro.Export;

/// <summary>
/// An RGB color in the 0..1 range, as used by PDF content streams.
/// </summary>
public readonly record struct PdfColor(double R, double G, double B)
{
    /// <summary>
    /// Black is a tinted near-black, not 0,0,0, and FromHex returns it for every rejected input.
    /// </summary>
    public static readonly PdfColor Black = new(0.10, 0.12, 0.15);
    public static readonly PdfColor Gray = new(0.45, 0.48, 0.52);
    public static readonly PdfColor Teal = new(0.05, 0.55, 0.60);
    public static readonly PdfColor Red = new(0.70, 0.14, 0.09);
    public static readonly PdfColor Line = new(0.85, 0.87, 0.89);
    public static readonly PdfColor White = new(1, 1, 1);

    /// <summary>
    /// Parses a <c>#RRGGBB</c> hex string into a PDF color. Unparseable input
    /// yields black.
    /// </summary>
    public static PdfColor FromHex(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return Black;
        }

        var trimmed = hex.Trim();
        if (trimmed.StartsWith('#'))
        {
            trimmed = trimmed[1..];
        }

        // Only six digits pass, so shorthand "#FFF" or eight-digit "#RRGGBBAA" falls back to
        // Black.
        if (trimmed.Length != 6)
        {
            return Black;
        }

        try
        {
            // Dividing by 255.0 maps each byte into 0..1; for example "80" gives 128 / 255 ≈
            // 0.502.
            var r = Convert.ToInt32(trimmed[..2], 16) / 255.0;
            var g = Convert.ToInt32(trimmed.Substring(2, 2), 16) / 255.0;
            var b = Convert.ToInt32(trimmed.Substring(4, 2), 16) / 255.0;
            return new PdfColor(r, g, b);
        }
        catch
        {
            // Malformed hex characters — fall back to black.
            return Black;
        }
    }

    /// <summary>
    /// Relative luminance of the color (0..1).
    /// </summary>
    public double Luminance => 0.299 * R + 0.587 * G + 0.114 * B;
}
