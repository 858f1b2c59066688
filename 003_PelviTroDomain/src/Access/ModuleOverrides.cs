/*
 * Merges several comma-separated module lists into one ordered list, keeping each name where it
 * first appears and skipping blank inputs.
 */
namespace PelviTro.Domain.Access;

public static class ModuleOverrides
{
    // The union of the platform + regime CSVs, de-duplicated in first-seen order.
    public static IReadOnlyList<string> Union(params string[] csvs)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>();
        foreach (var csv in csvs)
        {
            if (string.IsNullOrWhiteSpace(csv)) continue;
            // Entries are trimmed before the ordinal duplicate check, so "a, a ,A" yields "a" then
            // "A".
            foreach (var m in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (seen.Add(m)) list.Add(m);
        }
        return list;
    }
}
