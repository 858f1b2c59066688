/*
 * Turns CSV text into patient creation inputs, one per usable line, with cells split by
 * CsvLine.Split. Blank lines are skipped, as are lines with fewer than two cells and lines whose
 * first and last names are both empty. The first line with at least two cells is dropped if either
 * name cell matches a known header word, ignoring case.
 */
using System.Globalization;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Imports;

/// <summary>Columns: FirstName, LastName, Phone, NationalId, BirthDate, Allergies (header row skipped if it looks like one).</summary>
public static class PatientCsvParser
{
    private static readonly HashSet<string> HeaderWords = new(StringComparer.OrdinalIgnoreCase)
        { "firstname", "first name", "emri", "name", "lastname", "last name", "mbiemri" };

    public static IReadOnlyList<CreatePatientInput> Parse(string csv)
    {
        var rows = new List<CreatePatientInput>();
        // Cleared on the first line with at least two cells, so only that line is ever tested as a
        // header.
        var first = true;
        foreach (var raw in csv.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var cells = CsvLine.Split(line);
            if (cells.Count < 2)
            {
                continue;
            }

            var firstName = cells[0].Trim();
            var lastName = cells[1].Trim();
            if (first)
            {
                first = false;
                if (HeaderWords.Contains(firstName) || HeaderWords.Contains(lastName))
                {
                    continue;
                }
            }

            // One name is enough to keep the row; the other may be empty.
            if (firstName.Length == 0 && lastName.Length == 0)
            {
                continue;
            }

            // Phone defaults to an empty string, unlike NationalId and Allergies, which become null when
            // blank.
            var phone = cells.Count > 2 ? cells[2].Trim() : string.Empty;
            var nationalId = cells.Count > 3 && cells[3].Trim().Length > 0 ? cells[3].Trim() : null;
            // An unparseable birth date becomes null instead of rejecting the row.
            DateOnly? dob = cells.Count > 4 && DateOnly.TryParse(cells[4].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
            var allergies = cells.Count > 5 && cells[5].Trim().Length > 0 ? cells[5].Trim() : null;
            rows.Add(new CreatePatientInput(firstName, lastName, phone, nationalId, dob, allergies));
        }

        return rows;
    }
}
