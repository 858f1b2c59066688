namespace PelviTro.Domain.Patients;

/// <summary>Phone matching on digits only, so "+383 44 123 456" and "+38344123456" agree.</summary>
public static class PhoneSearch
{
    /// <summary>The digits of <paramref name="phone"/> in order; null gives "".</summary>
    public static string Normalize(string? phone)
        => phone is null ? string.Empty : new string(phone.Where(char.IsAsciiDigit).ToArray());
}
