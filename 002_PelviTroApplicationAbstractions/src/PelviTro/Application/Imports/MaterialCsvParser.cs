using System.Globalization;

namespace PelviTro.Application.Imports;

/// <summary>Columns: SKU, Name, Unit, Qty, ReorderLevel, Cost.</summary>
public static class MaterialCsvParser
{
    /// <summary>
    /// Rows missing a parseable quantity, SKU or name are dropped silently, so a header row falls out
    /// because its Qty cell isn't a number.
    /// </summary>
    public static IReadOnlyList<MaterialCsvRow> Parse(string csv)
    {
        var rows = new List<MaterialCsvRow>();
        foreach (var raw in csv.Split('\n'))
        {
            // Trimming '\r' lets CRLF files split on '\n' alone.
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var cells = CsvLine.Split(line);
            if (cells.Count < 4 || !TryDec(cells[3], out var qty))
            {
                continue;
            }

            // A missing or unparseable ReorderLevel or Cost becomes 0 rather than rejecting the row.
            var reorder = cells.Count > 4 && TryDec(cells[4], out var v) ? v : 0m;
            var cost = cells.Count > 5 && TryDec(cells[5], out var c) ? c : 0m;
            var sku = cells[0].Trim();
            var name = cells[1].Trim();
            if (sku.Length == 0 || name.Length == 0)
            {
                continue;
            }

            rows.Add(new MaterialCsvRow(sku, name, cells[2].Trim(), qty, reorder, cost));
        }

        return rows;
    }

    /// <summary>
    /// Invariant culture: "1,234.50" parses as 1234.50, while "12,50" reads the comma as a group
    /// separator and gives 1250.
    /// </summary>
    private static bool TryDec(string s, out decimal value) =>
        decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
}
