/*
 * Splits one CSV line into fields in a single pass, toggling a quoted flag at each double quote so
 * that commas inside quotes stay in the field.
 */
using System.Text;

namespace PelviTro.Application.Imports;

/// <summary>CSV line splitter (double-quote escaping, "" → ").</summary>
public static class CsvLine
{
    public static List<string> Split(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                // Inside quotes, a doubled quote adds one literal quote and skips the second, so
                // "a""b" yields a"b.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (ch == ',' && !quoted)
            {
                fields.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(ch);
            }
        }

        // The last field is added after the loop, so an empty line yields one empty field.
        fields.Add(sb.ToString());
        return fields;
    }
}
