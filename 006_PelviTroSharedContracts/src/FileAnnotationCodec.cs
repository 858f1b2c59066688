/*
 * Converts annotation shape lists to and from JSON, matching property names case-insensitively
 * when reading; an empty list encodes to null, which decodes back to an empty list.
 */
using System.Text.Json;

namespace PelviTro.Shared.Contracts;

/// <summary>Encodes/decodes the <c>FileAnnotations</c> JSON column.</summary>
public static class FileAnnotationCodec
{
    private static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    public static IReadOnlyList<FileAnnotation> Decode(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        // Malformed JSON or a literal null also yields an empty list instead of throwing.
        try { return JsonSerializer.Deserialize<List<FileAnnotation>>(json, Opts) ?? []; }
        catch { return []; }
    }

    public static string? Encode(IReadOnlyList<FileAnnotation> shapes) =>
        shapes.Count == 0 ? null : JsonSerializer.Serialize(shapes, Opts);
}
