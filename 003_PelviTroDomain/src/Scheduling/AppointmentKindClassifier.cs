namespace PelviTro.Domain.Scheduling;

/// <summary>Keyword heuristics lifted from the legacy WinForms VisitKind/VisitDurationMinutes.</summary>
/// <remarks>
/// <see cref="AppointmentKind.Default"/> is the result when no keyword group matches. Recall, Cosmetic,
/// Filling and Default all get 45 minutes.
/// </remarks>
public static class AppointmentKindClassifier
{
    public static AppointmentKind Classify(string? reason)
    {
        // Null or empty reads as Default. Lowercasing makes the ordinal Contains checks below
        // case-insensitive.
        string r = (reason ?? string.Empty).ToLowerInvariant();
        // Groups are tested in this order and the first hit wins. For example, "crown after
        // checkup" is Recall, not Crown, so reordering changes the results.
        if (Has(r, "recall", "scaling", "polish", "checkup", "kontroll", "maintenance", "higjien", "pastrim")) return AppointmentKind.Recall;
        if (Has(r, "crown", "prep", "bridge", "delivery", "kuror", "urë", "ure ")) return AppointmentKind.Crown;
        if (Has(r, "root canal", "endo", "kanal")) return AppointmentKind.Endo;
        if (Has(r, "implant", "extract", "surg", "nxjerr", "kirurg")) return AppointmentKind.Surgery;
        if (Has(r, "whiten", "cosmet", "veneer", "zbardh", "faseta")) return AppointmentKind.Cosmetic;
        if (Has(r, "consult", "new patient", "i ri", "konsult")) return AppointmentKind.Consult;
        if (Has(r, "filling", "composite", "restorat", "mbush")) return AppointmentKind.Filling;
        return AppointmentKind.Default;
    }

    /// <summary>Default appointment length for a reason.</summary>
    public static int DefaultDurationMinutes(string? reason)
        => Classify(reason) switch
        {
            AppointmentKind.Surgery => 90,
            AppointmentKind.Endo => 75,
            AppointmentKind.Crown => 60,
            AppointmentKind.Consult => 30,
            _ => 45
        };

    private static bool Has(string text, params string[] needles) => needles.Any(text.Contains);
}
