using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Export;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// Onboarding wizard: welcome → bank details → team.
/// Creates the clinic (DB + admin); the hero shows the live invoice-format preview.
/// </summary>
public partial class OnboardingViewModel : ObservableObject
{
    // ───── Step 1 intro copy (the BrandHero column) ─────
    public string Title => "Set up your clinic in 5 minutes";
    public string Sub => "Point your AI assistant at the import guide — it asks the questions. Or do it by hand.";

    /// <summary>
    /// Holds "welcome", "bank" or "team", which IsStep1–IsStep3 compare against exactly; any other
    /// value shows no step.
    /// </summary>
    [ObservableProperty] private string activeStep = "welcome";
    /// <summary>
    /// Seeded with the "welcome" intro so the first screen has copy before any step change.
    /// </summary>
    [ObservableProperty] private string intro = SlideIntroTexts.For("welcome");

    // step1
    [ObservableProperty] private string clinicName = "Sunrise Dental";
    [ObservableProperty] private string bossName = "Dr. Sample Owner";
    [ObservableProperty] private string bossPhone = "+9610000000";
    [ObservableProperty] private string bossPass = "2468";

    // step2 — bank
    [ObservableProperty] private string bankName = "Bank of Beirut";
    [ObservableProperty] private string iban = "LB00 0000 0000 0000 0000 0000 0002";
    [ObservableProperty] private string accountHolder = "Sunrise Dental SAL";
    [ObservableProperty] private string sealSigner = "Dr. Sample Owner";

    // invoice format
    [ObservableProperty] private InvoiceNumberFormat format = InvoiceNumberFormat.PerMonth;
    /// <summary>
    /// Kept as text and shown verbatim in the Continuous preview; nothing here parses it as a
    /// number.
    /// </summary>
    [ObservableProperty] private string start = "1";

    // team (add the first members)
    /// <summary>The members being created. New items default to Doctors; the creator is pre-filled as the admin.</summary>
    public ObservableCollection<OnboardingTeamRow> Team { get; }
    [ObservableProperty] private string? loginError;
    [ObservableProperty] private string finishLabel = "Done — go to Home";

    /// <summary>The wizard has no tax registration step: tax is set up afterwards. Kept for bindings; always false.</summary>
    public bool IsTaxNone => false;

    /// <summary>A clinic name is required to advance past Step 1.</summary>
    public bool CanContinueStep1 => !string.IsNullOrWhiteSpace(ClinicName);

    public bool IsStep1 => ActiveStep == "welcome";
    public bool IsStep2 => ActiveStep == "bank";
    public string Step2Title => UiStrings.OnbStep2Title;
    public string Step2Desc => UiStrings.OnbStep2Desc;
    public string FormatLabel => UiStrings.OnbFormatLabel;
    public string PreviewLabel => UiStrings.OnbPreviewLabel;
    /// <summary>
    /// Continuous with Start "1" gives "NC-1"; every other format shows the fixed sample string.
    /// SumInvoice embeds this same value.
    /// </summary>
    public string InvoicePreview => format == InvoiceNumberFormat.Continuous ? $"NC-{start}" : "NC-2026-07-0001";
    public bool IsStep3 => ActiveStep == "team";
    public string Step3Title => UiStrings.OnbStep3Title;
    public string Step3Desc => UiStrings.OnbStep3Desc;
    /// <summary>
    /// Always false, so the step 4 panel never shows even though its title and description are
    /// still bound.
    /// </summary>
    public bool IsStep4 => false;
    public string Step4Title => UiStrings.Tr("Account types + first logins / اختلافات الأنواع + الدخول الأول", "Account types + first logins");
    public string Step4Desc => UiStrings.OnbStep4Desc;
    public string SumClinic => ClinicName;
    public string SumFiscal => $"{Iban} · {AccountHolder} · {UiStrings.OnbSumSeal} {SealSigner}";
    public string SumTax => UiStrings.OnbSkipped;
    public string TaxChoiceLabel => UiStrings.Tr("Tax registration", "Tax registration");
    public string SumInvoice => $"{Format} · {UiStrings.OnbStartingAt} {Start} · {UiStrings.OnbSample} {InvoicePreview}";
    /// <summary>
    /// Members are joined with a double-spaced dot, e.g. "A (Doctor)  ·  B (Admin)"; an empty team
    /// uses OnbTeamNone instead.
    /// </summary>
    public string SumTeam => Team.Count == 0
        ? UiStrings.OnbTeamNone
        : string.Join("  ·  ", Team.Select(m => $"{m.DisplayName} ({m.Role})"));
    /// <summary>
    /// Chooses the empty or non-empty hint from the live member count.
    /// </summary>
    public string TeamSummary => Team.Count == 0
        ? "No staff added yet — you can add them later from Team."
        : "The clinic is row #1; the Administrator creates further staff from Team → Create.";
}

/// <summary>
/// One team member being created: name, phone, PIN, role.
/// </summary>
public sealed partial class OnboardingTeamRow : ObservableObject
{
    [ObservableProperty] private string displayName = "";
    [ObservableProperty] private string phone = "";
    [ObservableProperty] private string pin = "";
    /// <summary>
    /// New rows start as Doctor until a role is picked.
    /// </summary>
    [ObservableProperty] private TeamRole role = TeamRole.Doctor;
    [ObservableProperty] private string? rowError;

    /// <summary>"DR" badge — DoctorAvatar's initials → Latin-only font.</summary>
    public string Initials => DoctorAvatar.Initials(string.IsNullOrWhiteSpace(DisplayName) ? DoctorName.Placeholder : DisplayName);
    /// <summary>Role shown as the label (resource keys).</summary>
    public string RoleName => Role switch
    {
        TeamRole.Admin  => "clinic-staff.role-admin",
        TeamRole.Doctor => "clinic-staff.role-doctor",
        _               => "clinic-staff.role-assistant",
    };
}
