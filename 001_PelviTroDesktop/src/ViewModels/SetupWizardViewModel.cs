using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// First-run setup: language, deployment mode, licence, owner account, starting data, clinic
/// profile; finishes through <see cref="ISetupService"/>. The join modes follow the licence step
/// with one step that joins a clinic server instead (SetupWizardViewModel.Join.cs). The licence
/// step does not let the wizard continue until the program's own licence check accepts a licence.
/// </summary>
public partial class SetupWizardViewModel : ViewModelBase
{
    public const int StepCount = 6;
    /// <summary>
    /// The licence step's index; IsLicenseStep and StepError both key on it, while the owner and
    /// profile checks use the plain indexes 3 and 5.
    /// </summary>
    private const int LicenseStep = 2;

    private readonly ISetupService _setup;
    private readonly ILicenseService _licenses;
    private readonly ILicenseState _licenseState;
    private readonly IClinicSettingsService _settings;
    private readonly ILocalizationService _loc;
    private readonly TimeProvider _clock;
    private readonly IFileOpenService? _files;
    private readonly IRemoteJoinService? _join;
    private readonly ClinicContext? _clinic;
    private string? _licenseBlob;
    private Guid _licensedClinicId;

    public SetupWizardViewModel(ISetupService setup, ILicenseService licenses, ILicenseState licenseState,
        IClinicSettingsService settings, ILocalizationService loc, TimeProvider clock, IFileOpenService? files = null,
        IRemoteJoinService? join = null, ClinicContext? clinic = null)
    {
        _setup = setup;
        _licenses = licenses;
        _licenseState = licenseState;
        _settings = settings;
        _loc = loc;
        _clock = clock;
        _files = files;
        _join = join;
        _clinic = clinic;
        // Every text is read through the indexer, so one refresh of all properties follows the culture.
        _loc.CultureChanged += (_, _) =>
        {
            // "Item[]" is the name that indexer bindings listen for; the empty name then covers
            // computed texts such as Title, StepText and NextLabel.
            OnPropertyChanged("Item[]");
            OnPropertyChanged(string.Empty);
        };
    }

    /// <summary>Raised after setup finished; the host shows the login.</summary>
    public event Action<SetupResult>? Completed;

    /// <summary>Text lookup for the view: <c>{Binding [Setup.s0]}</c>.</summary>
    public string this[string key] => _loc[key];

    public string Title => _loc["Setup.title"];
    /// <summary>
    /// Step is zero-based, so the first of six steps reads as 1 of 6; in join mode the count ends
    /// at the join step.
    /// </summary>
    public string StepText => string.Format(_loc["Setup.stepOf"], Step + 1, IsJoinMode ? JoinStep + 1 : StepCount);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StepText), nameof(CanGoBack), nameof(IsLastStep), nameof(NextLabel),
        nameof(IsLanguageStep), nameof(IsModeStep), nameof(IsLicenseStep), nameof(IsOwnerStep),
        nameof(IsSeedStep), nameof(IsProfileStep), nameof(IsJoinStep))]
    private int _step;

    public bool IsLanguageStep => Step == 0;
    public bool IsModeStep => Step == 1;
    public bool IsLicenseStep => Step == LicenseStep;
    /// <summary>
    /// The owner panel never shows in join mode, whatever index the join step has.
    /// </summary>
    public bool IsOwnerStep => Step == 3 && !IsJoinMode;
    public bool IsSeedStep => Step == 4;
    public bool IsProfileStep => Step == 5;
    public bool CanGoBack => Step > 0;
    public bool IsLastStep => Step == StepCount - 1;
    public string NextLabel => IsJoinStep ? ModeText("Setup.lan.join", "Setup.cloud.connect") : _loc[IsLastStep ? "Setup.finish" : "Setup.next"];

    /// <summary>The current step's refusal, or null.</summary>
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _busy;

    // ---- language --------------------------------------------------------

    public bool IsAlbanian => _loc.Culture == LocalizationService.Albanian;
    public bool IsEnglish => _loc.Culture == LocalizationService.English;

    [RelayCommand] private void SetLanguage(string culture) => _loc.SetCulture(culture);

    // ---- licence ---------------------------------------------------------

    [ObservableProperty] private string _activationCode = string.Empty;
    [ObservableProperty] private string? _licenseMessage;
    [ObservableProperty] private bool _licenseAccepted;

    [RelayCommand]
    private async Task ActivateAsync()
    {
        var blob = await _licenses.ActivateAsync(ActivationCode.Trim());
        Accept(blob, "Setup.lic.activated");
    }

    [RelayCommand]
    private async Task ImportLicenseAsync()
    {
        // Without a file service the import does nothing and shows no message.
        if (_files is null) return;
        var file = await _files.OpenAsync(_loc["Setup.lic.fileType"], [".lic"]);
        if (file is null) return;
        // Surrounding whitespace, such as a trailing newline in the file, is dropped before
        // evaluation.
        Accept(Encoding.UTF8.GetString(file.Bytes).Trim(), "Setup.lic.imported");
    }

    /// <summary>Keeps the licence only when its evaluation is valid (or in grace).</summary>
    private void Accept(string? blob, string acceptedKey)
    {
        // The injected clock decides expiry and grace, so a fixed TimeProvider gives repeatable
        // results.
        var snapshot = _licenseState.Evaluate(blob ?? string.Empty, _clock.GetUtcNow());
        // The "or" belongs to the pattern, so this reads as (Valid or Grace) together with a
        // payload being present.
        if (snapshot.Status is LicenseStatus.Valid or LicenseStatus.Grace && snapshot.Payload is { } payload)
        {
            // A later refused attempt leaves this licence, its clinic id and LicenseAccepted as
            // they were.
            _licenseBlob = blob;
            // This clinic id is the one sent in the SetupRequest.
            _licensedClinicId = payload.ClinicId;
            LicenseAccepted = true;
            LicenseMessage = _loc[acceptedKey];
            // Clears the licence-required refusal left by an earlier Next.
            Error = null;
            return;
        }
        // A signed licence that is refused anyway belongs to another install.
        LicenseMessage = _loc[snapshot.Payload is null ? "Setup.lic.invalid" : "Setup.lic.mismatch"];
    }

    // ---- owner account ---------------------------------------------------

    [ObservableProperty] private string _ownerName = string.Empty;
    [ObservableProperty] private string _ownerUsername = string.Empty;
    [ObservableProperty] private string _ownerPassword = string.Empty;
    [ObservableProperty] private string _ownerConfirm = string.Empty;

    // ---- starting data ---------------------------------------------------

    /// <summary>False: start blank; true: load the demo sample.</summary>
    [ObservableProperty] private bool _seedDemo;

    // ---- clinic profile --------------------------------------------------

    [ObservableProperty] private string _clinicName = string.Empty;
    [ObservableProperty] private string _legalName = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _vatNumber = string.Empty;
    [ObservableProperty] private string _currency = "EUR";

    // ---- navigation ------------------------------------------------------

    [RelayCommand]
    private void Back()
    {
        Error = null;
        if (Step > 0) Step--;
    }

    [RelayCommand]
    private async Task NextAsync()
    {
        // StepError checks its arms in order and only the first failure shows. On the owner step
        // that means the name first, then a username of at least 3 trimmed characters, then a
        // password of at least 6 characters as typed, then the confirmation.
        Error = StepError();
        if (Error is not null) return;
        // The join step is checked before IsLastStep, because joining ends through JoinAsync and
        // never through CompleteAsync.
        if (IsJoinStep)
        {
            await JoinAsync();
            return;
        }
        if (!IsLastStep)
        {
            Step++;
            return;
        }
        Busy = true;
        try
        {
            // Every field is trimmed except the password, which is sent exactly as typed.
            var result = await _setup.CompleteAsync(new SetupRequest(_licensedClinicId, ClinicName.Trim(),
                LegalName.Trim(), Address.Trim(), VatNumber.Trim(), Currency.Trim(), OwnerName.Trim(),
                OwnerUsername.Trim(), OwnerPassword, SeedDemo));
            // The licence step can't be passed until Accept has stored a blob. The blob is saved
            // only after CompleteAsync returns, and Completed fires only after both succeed.
            await _settings.SaveLicenseBlobAsync(_licenseBlob!);
            Completed?.Invoke(result);
        }
        catch (Exception)
        {
            // Any failure maps to one message, and Completed is not raised.
            Error = _loc["Setup.profile.errFinish"];
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Why the current step cannot be left forward, or null.</summary>
    private string? StepError() => Step switch
    {
        LicenseStep when !LicenseAccepted => _loc["Setup.lic.required"],
        JoinStep when IsJoinMode => LicenseAccepted ? null : _loc["Setup.lic.required"],
        3 when OwnerName.Trim().Length == 0 => _loc["Setup.owner.errName"],
        3 when OwnerUsername.Trim().Length < 3 => _loc["Setup.owner.errUser"],
        3 when OwnerPassword.Length < 6 => _loc["Setup.owner.errPass"],
        3 when OwnerPassword != OwnerConfirm => _loc["Setup.owner.errConfirm"],
        5 when ClinicName.Trim().Length == 0 => _loc["Setup.profile.errName"],
        _ => null,
    };
}
