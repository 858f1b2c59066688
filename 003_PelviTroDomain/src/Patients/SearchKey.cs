using System.Globalization;
using System.Text;

namespace PelviTro.Domain.Patients;

/// <summary>Folded search keys: trimmed, lower-case, diacritics removed, inner whitespace collapsed.</summary>
public static class SearchKey
{
    /// <summary>"  Ëlira   Berisha " gives "elira berisha"; null gives "".</summary>
    public static string Fold(string? text)
    {
        var lower = (text ?? string.Empty).Trim().ToLowerInvariant();
        var sb = new StringBuilder(lower.Length);
        var space = false;
        foreach (var c in lower.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsWhiteSpace(c))
            {
                space = true;
                continue;
            }
            if (space && sb.Length > 0) sb.Append(' ');
            space = false;
            sb.Append(c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
