using System.Globalization;

namespace PelviTro.Domain.Patients;

/// <summary>Patient codes: "P-" and the sequence padded to four digits, e.g. "P-0007".</summary>
public static class PatientCode
{
    public static string From(int sequence) => "P-" + sequence.ToString("D4", CultureInfo.InvariantCulture);
}
