namespace PelviTro.Desktop.ViewModels;

/// <summary>How the onboarding wizard previews invoice numbers.</summary>
public enum InvoiceNumberFormat
{
    PerMonth,
    Continuous,
}

/// <summary>The role a member gets in the onboarding wizard's team step.</summary>
public enum TeamRole
{
    Admin,
    Doctor,
    Assistant,
}

/// <summary>Initials for a person's avatar badge.</summary>
public static class DoctorAvatar
{
    /// <summary>First letters of the first and last word; one word gives its first two letters.</summary>
    public static string Initials(string name)
    {
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var text = words.Length > 1 ? $"{words[0][0]}{words[^1][0]}" : new string(words[0].Take(2).ToArray());
        return text.ToUpperInvariant();
    }
}

/// <summary>Names shown where a person has none yet.</summary>
public static class DoctorName
{
    /// <summary>Gives the "DR" badge of an unnamed member.</summary>
    public const string Placeholder = "Dr";
}
