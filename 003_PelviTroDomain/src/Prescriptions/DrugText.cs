using System.Globalization;
using System.Text;

namespace PelviTro.Domain.Prescriptions;

/// <summary>
/// Pure free-text drug matching, shared by Prescriptions (clinic) and the tablet — the one
/// established rule for logic the two apps share, same as <see cref="AllergyMatch"/>. A
/// prescribed drug is free text, so fee/product matching is substring-on-a-normalized-name,
/// never a most-specific-wins product lookup. Lives here — no UI, no persistence — so the
/// two apps cannot drift.
/// </summary>
public static class DrugText
{
    /// <summary>Trimmed, lowercased, diacritic-stripped name; null reads as empty.</summary>
    public static string Normalize(string? s)
    {
        // Null becomes empty, so callers need no null guard. The steps match AllergyMatch's
        // normalizing.
        string lower = (s ?? string.Empty).Trim().ToLowerInvariant();
        var sb = new StringBuilder(lower.Length);
        foreach (char c in lower.Normalize(NormalizationForm.FormD))
        {
            UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(c);
            if (cat != UnicodeCategory.NonSpacingMark) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>True when the normalized name contains any fragment (ordinal substring).</summary>
    public static bool ContainsAny(string normalizedName, string[] fragments)
    {
        // The comparison is ordinal, so fragments must already be normalized; "Ibuprofen" with a
        // capital never matches. An empty array returns false.
        foreach (string f in fragments)
            if (normalizedName.Contains(f, StringComparison.Ordinal)) return true;
        return false;
    }
}
