using System.Globalization;
using System.Text;

namespace PelviTro.Domain.Prescriptions;

/// <summary>
/// Pure allergy-vs-drug matching, shared by Prescriptions and the tablet. A patient's
/// allergy list is free text ("Penicillin, NSAIDs, Latex") and a prescribed
/// drug is free text too, so a catalog check is impossible — this finds the intersection with a
/// conservative family map instead. One universal assumption, hard-coded rather than exposed as a
/// setting: an allergy to an ingredient makes every product containing it unsafe, so
/// "Brufen / Ibuprofen 200 mg" must trip an "NSAIDs" allergy. Lives here — no UI, no persistence,
/// nothing clinic-configurable — so the apps share one implementation.
/// </summary>
public static class AllergyMatch
{
    /// <summary>
    /// Drug names in <paramref name="drugNames"/> flagged by <paramref name="allergies"/>, in drug
    /// order. Each hit keeps the allergy word that matched (trimmed, as written), so a
    /// caller can phrase the warning "allergic to NSAIDs" rather than echoing the drug back.
    /// Substring containment BOTH ways — the free-text drug "Amoxicillin 500 mg" must hit the
    /// allergy word "Amoxicillin", and the allergy word "NSAID" must hit the drug "NSAIDs gel"
    /// plainly written, without any family mapping in between.
    /// </summary>
    public static IReadOnlyList<(string Drug, string MatchedBy)> Find(
        string? allergies, IEnumerable<string> drugNames)
    {
        var hits = new List<(string, string)>();
        // A null or blank allergy list gives an empty result, meaning no warning.
        if (string.IsNullOrWhiteSpace(allergies)) return hits;

        var tokens = Tokenize(allergies);
        // Every fragment may be shorter than three characters after normalizing. In that case
        // nothing can match and the result is empty.
        if (tokens.Count == 0) return hits;

        foreach (string drug in drugNames)
        {
            // Blank drug entries are skipped and never reported.
            if (string.IsNullOrWhiteSpace(drug)) continue;
            string d = Normalize(drug);

            foreach (var (raw, norm) in tokens)
            {
                if (!IsMatch(d, norm)) continue;
                // The drug is reported trimmed, and the allergy word as the user typed it, not
                // normalized.
                hits.Add((drug.Trim(), raw));
                break; // a drug flags once, by its first matching allergy
            }
        }
        return hits;
    }

    /// <summary>True when the two normalized strings match directly, or when both fall inside one
    /// family below — merged on purpose so "Amoxicillin 500 mg" (a plainly-written product, no
    /// family term appears) still flags a "Penicillin" allergy.</summary>
    private static bool IsMatch(string normalizedDrug, string allergyToken)
    {
        // Containment both ways. "nsaid" is found in the drug "nsaids gel", and the drug "brufen"
        // is found in the allergy "brufen tablets".
        if (normalizedDrug.Contains(allergyToken, StringComparison.Ordinal)
            || allergyToken.Contains(normalizedDrug, StringComparison.Ordinal))
            return true;

        // Families let an allergy hit a drug with no shared text. For example, the token
        // "penicillin" contains "penicil", so "augmentin 625" matches through that family's stems.
        // Tokens can fall in more than one family; any family that matches is enough.
        foreach (var (familyTerms, drugStems) in Families)
        {
            bool tokenInFamily = false;
            foreach (string term in familyTerms)
                if (allergyToken.Contains(term, StringComparison.Ordinal)) { tokenInFamily = true; break; }
            if (!tokenInFamily) continue;

            foreach (string stem in drugStems)
                if (normalizedDrug.Contains(stem, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>Splits the free-text allergy list on the separators users actually type, dropping
    /// fragments too short to be a real allergen word — this is also the guard against a stray
    /// two-letter word matching inside every drug name by accident.</summary>
    private static List<(string Raw, string Norm)> Tokenize(string allergies)
    {
        // Spaces are not separators, so "Penicillin allergy" stays one token. It still matches
        // through containment and families.
        string[] parts = allergies.Split(
            new[] { ',', ';', '/', '\n', '\r', '·', '|' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var tokens = new List<(string, string)>();
        foreach (string part in parts)
        {
            string norm = Normalize(part);
            // The check uses the normalized length, so a two-letter fragment is dropped even if it
            // had surrounding spaces or accents.
            if (norm.Length < 3) continue;
            tokens.Add((part.Trim(), norm));
        }
        return tokens;
    }

    /// <summary>Trimmed, lowercased, diacritics stripped — "Hjaliselektivë" must match
    /// "Hjaliselektive 10 mg", and Albanian/Turkish drug names are often typed without their accents.</summary>
    private static string Normalize(string s)
    {
        string lower = s.Trim().ToLowerInvariant();
        var sb = new StringBuilder(lower.Length);
        // FormD splits an accented letter into its base letter plus a combining mark. Dropping the
        // marks turns "ë" into "e".
        foreach (char c in lower.Normalize(NormalizationForm.FormD))
        {
            UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(c);
            if (cat != UnicodeCategory.NonSpacingMark) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// A deliberately CONSERVATIVE ingredient→product map — only commonly recognized family names,
    /// no invented or uncertain items. Expanding this edits the one place clinical-safety logic
    /// lives; do not let it drift into a per-clinic setting.
    /// </summary>
    private static readonly (string[] FamilyTerms, string[] DrugStems)[] Families =
    {
        (new[] { "penicil" },
         new[] { "penicillin", "amoxicillin", "amoxicilin", "ampicillin", "augmentin",
                 "co-amoxiclav", "flucloxacillin", "cillin" }),

        (new[] { "amoxicil" },
         new[] { "amoxicillin", "amoxicilin", "augmentin", "co-amoxiclav" }),

        (new[] { "nsaid", "ains" },
         new[] { "ibuprofen", "brufen", "diclofenac", "naproxen", "ketoprofen", "aspirin", "mefenamic" }),

        (new[] { "ibuprofen" },
         new[] { "ibuprofen", "brufen" }),

        (new[] { "aspirin", "acetilsalicil", "acetylsalicyl" },
         new[] { "aspirin", "acetylsalicylic" }),

        (new[] { "sulfa", "sulfamid" },
         new[] { "sulfamethoxazole", "co-trimoxazole", "sulfadiazine", "sulfa" }),

        (new[] { "codein", "kodein" },
         new[] { "codeine", "co-codamol" }),

        (new[] { "metronidazol" },
         new[] { "metronidazole", "flagyl" }),

        (new[] { "erythromycin", "eritromic", "macrolid", "makrolid" },
         new[] { "erythromycin", "clarithromycin", "azithromycin" }),

        // No stems: latex travels in products, so there is no drug-text to match against.
        (new[] { "latex", "lateks" }, Array.Empty<string>()),
    };
}
