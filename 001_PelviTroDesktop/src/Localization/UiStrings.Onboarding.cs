using PelviTro.Desktop.Localization;

namespace PelviTro.Desktop;

/// <summary>The onboarding wizard's labels (OnboardingViewModel), from the localization service.</summary>
public static partial class UiStrings
{
    public static string OnbStep2Title => L("Onb.s2");
    public static string OnbStep2Desc => L("Onb.s2d");
    public static string OnbFormatLabel => L("Onb.format");
    public static string OnbPreviewLabel => L("Onb.preview");
    public static string OnbStep3Title => L("Onb.s3");
    public static string OnbStep3Desc => L("Onb.s3d");
    public static string OnbStep4Desc => L("Onb.s4d");
    // No Onb.* key holds these four; written as pairs like the other inline texts.
    public static string OnbSumSeal => Tr("Seal:", "Vula:");
    public static string OnbSkipped => Tr("Skipped", "Anashkaluar");
    public static string OnbStartingAt => Tr("starting at", "duke filluar nga");
    public static string OnbSample => Tr("sample", "shembull");
    public static string OnbTeamNone => Tr("No team members", "Asnjë anëtar i ekipit");
}

/// <summary>The intro line above each onboarding step, by step name.</summary>
public static class SlideIntroTexts
{
    /// <summary>"welcome", "bank" or "team"; any other step has no intro.</summary>
    public static string For(string step) => step switch
    {
        "welcome" => LocalizationService.Instance["Onb.s0d"],
        "bank" => LocalizationService.Instance["Onb.s2d"],
        "team" => LocalizationService.Instance["Onb.s3d"],
        _ => "",
    };
}
