/*
 * Decides whether a file can be previewed inline in the browser by matching its extension,
 * case-insensitively, against a fixed set of common image formats.
 */
namespace PelviTro.Shared.Contracts;

/// <summary>TIFF/PACS sənədləri — brauzer önizləməsi yoxdur.</summary>
public static class ImageFormatGate
{
    private static readonly HashSet<string> Inline = new(StringComparer.OrdinalIgnoreCase)
    {
        "png", "jpg", "jpeg", "bmp", "gif",
    };

    public static bool CanPreviewInline(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        // GetExtension keeps the leading dot, so "scan.JPG" yields ".JPG", trimmed to "JPG", which
        // matches "jpg" in the set.
        var ext = Path.GetExtension(fileName).TrimStart('.');
        return Inline.Contains(ext);
    }
}
