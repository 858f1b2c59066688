using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Identity;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// The settings screen: construction, loading and the actions of each section (clinic, billing and
/// invoice design, services, team and roles, modules, templates, data, licence, scheduling,
/// messaging, preferences).
/// </summary>
public partial class SettingsViewModel
{
    /// <summary>Service tax choices: 0 the clinic default, then Exempt, 8 %, 18 %.</summary>
    private static readonly TaxTreatment?[] ServiceTaxes = [null, TaxTreatment.Exempt, TaxTreatment.Reduced8, TaxTreatment.Standard18];

    private readonly ILicenseState _licenseState;
    private ClinicSettingsData? _loaded;
    private InvoiceTemplateData _template = InvoiceTemplateData.Default;
    private IReadOnlyList<ServiceCatalogRow> _allServices = [];
    private IReadOnlyList<CustomRoleItem> _customRoleItems = [];

    public SettingsViewModel(IClinicSettingsService settings, IInvoiceTemplateService invoiceTemplate, IUserQueries users,
        IUserManagementService userManagement, ICustomRoleService customRoles, IServiceCatalogQueries catalog,
        IServiceCatalogService catalogService, IBillToCompanyService companies, IModuleSettingsService modules, Action onModulesChanged,
        ILocalizationService loc, IBackupService backups, IGdprService gdpr, ILocationService locations,
        INoteTemplateService noteTemplates, IRecallRuleService recallRules, IClinicStateStore clinicState,
        ISyncPusher syncPusher, IUpdateService? updates, IPatientRepository patients, IFileSaveService fileSave,
        IFileOpenService fileOpen, ILicenseService licenseService, ILicenseState licenseState, LicenseStateHolder license,
        KeygenLicenseCoordinator keygen, DensityContext density, IMessageSender messageSender, Guid clinicId, Guid currentUserId)
    {
        _settings = settings; _invoiceTemplate = invoiceTemplate; _users = users; _userManagement = userManagement;
        _customRoles = customRoles; _catalog = catalog; _catalogService = catalogService; _companies = companies; _modules = modules;
        _onModulesChanged = onModulesChanged; _loc = loc; _backups = backups; _gdpr = gdpr; _locations = locations;
        _noteTemplates = noteTemplates; _recallRules = recallRules; _clinicState = clinicState; _syncPusher = syncPusher;
        _updates = updates!; _patients = patients; _fileSave = fileSave; _fileOpen = fileOpen;
        _licenseService = licenseService; _licenseState = licenseState; _license = license; _keygen = keygen;
        _density = density; _messageSender = messageSender; _clinicId = clinicId; _currentUserId = currentUserId;
        BackupFreqOptions = new[] { "off", "daily", "weekly", "monthly" }.Select(k => new PrefOptionViewModel(k, _loc[$"Bkp.freq.{k}"])).ToList();
        EraseModeOptions = [new("anonymize", _loc["Bkp.mode.anonymize"]), new("erase", _loc["Bkp.mode.erase"])];
        // The four entries line up with ServiceTaxes by index. The label text stands in the null
        // (clinic default) slot.
        TaxOptions = [_loc["Settings.tax.treatment.label"], _loc["Settings.tag.exempt"], "8%", "18%"];
        // Permissions are grouped by the text before the first dot. For example, settings.users
        // falls under the heading PermGroup.settings.
        PermissionGroups = Permissions.All.GroupBy(k => k.Split('.')[0]).Select(g => new PermissionGroupViewModel(_loc[$"PermGroup.{g.Key}"],
            g.Select(k => new PermissionTickViewModel(k, _loc[$"Perm.{k}"])).ToList())).ToList();
        // "1" matches the fallback AddLocationAsync uses when the chair count will not parse.
        _newLocationChairs = "1"; _newLocationHours = _newRecallName = _newRecallInterval = _recallRuleStatus = "";
        _tplName = _tplBodySq = _tplBodyEn = _lastBackupText = _backupStatus = _restoreConfirmText = _eraseReason = "";
        _syncUrl = _syncUsername = _syncPassword = _syncConnectStatus = _updateStatus = _licStateText = _licStateDetail = "";
        // The first frequency, "off", is the starting choice.
        _selectedBackupFreq = BackupFreqOptions[0];
    }

    // ---- Lists the sections show ---------------------------------------
    public ObservableCollection<ServiceCatalogRow> Services { get; } = new();
    public ObservableCollection<string> DepartmentOptions { get; } = new();
    public IReadOnlyList<string> TaxOptions { get; }
    public ObservableCollection<UserRowViewModel> Users { get; } = new();
    public ObservableCollection<RoleOption> RoleOptions { get; } = new();
    public ObservableCollection<RoleOption> CloneOptions { get; } = new();
    /// <summary>The role editor's ticks: each desk permission under its group's heading.</summary>
    public IReadOnlyList<PermissionGroupViewModel> PermissionGroups { get; }
    public ObservableCollection<CustomRoleItem> CustomRoles { get; } = new();
    public ObservableCollection<ModuleRowViewModel> Modules { get; } = new();
    public ObservableCollection<NoteTemplateItem> Templates { get; } = new();
    public ObservableCollection<LocationItem> Locations { get; } = new();
    public ObservableCollection<ClinicBankAccountData> BankAccounts { get; } = new();
    public ObservableCollection<BillToCompanyRow> Companies { get; } = new();
    public ObservableCollection<RecallRuleRowViewModel> RecallRules { get; } = new();
    public ObservableCollection<BranchOptionViewModel> BranchOptions { get; } = new();
    public ObservableCollection<SnapshotOptionViewModel> Snapshots { get; } = new();
    public ObservableCollection<PatientOptionViewModel> ExportPatients { get; } = new();
    public ObservableCollection<PatientOptionViewModel> ErasePatients { get; } = new();
    public IReadOnlyList<PrefOptionViewModel> BackupFreqOptions { get; }
    public IReadOnlyList<PrefOptionViewModel> EraseModeOptions { get; }

    [ObservableProperty] private UserRowViewModel? _selectedUser;
    [ObservableProperty] private BranchOptionViewModel? _selectedUserBranch;
    [ObservableProperty] private string _serviceStatus = "";

    // ---- Derived members the fields notify ------------------------------
    public bool IsEditingService => EditingServiceId is not null;
    public string AddServiceLabel => _loc[IsEditingService ? "Settings.btn.saveService" : "Settings.btn.addService"];
    public string ServiceFormTitle => _loc[IsEditingService ? "Settings.svc.editTitle" : "Settings.svc.addTitle"];
    public bool InvHasLogo => InvShowLogo && InvLogoBitmap is not null;
    public bool InvHasFooter => !string.IsNullOrWhiteSpace(InvFooterText);
    public bool InvHasThankYou => !string.IsNullOrWhiteSpace(InvThankYou);
    /// <summary>
    /// A colour that will not parse shows gray.
    /// </summary>
    public IBrush InvAccentBrush => Color.TryParse(InvAccentHex, out var c) ? new SolidColorBrush(c) : Brushes.Gray;
    public bool ShowTempPasswordReveal => !string.IsNullOrEmpty(NewUserTempPassword);
    public string BankFormTitle => _loc[_editingBankId is null ? "Settings.bank.title" : "Settings.bank.editTitle"];

    // ---- Scheduling ------------------------------------------------------
    [ObservableProperty] private string _apptMinutes = "30";
    [ObservableProperty] private string _slotMinutes = "15";
    [ObservableProperty] private string _dayStart = "08:00";
    [ObservableProperty] private string _dayEnd = "17:00";
    [ObservableProperty] private bool _autoBill = true;

    // ---- Messaging providers ----------------------------------------------
    [ObservableProperty] private string _smtpHost = "";
    [ObservableProperty] private string _smtpPort = "587";
    [ObservableProperty] private bool _smtpUseTls = true;
    [ObservableProperty] private string _smtpFrom = "";
    [ObservableProperty] private string _smtpUsername = "";
    [ObservableProperty] private string _smtpPassword = "";
    [ObservableProperty] private string _twilioSid = "";
    [ObservableProperty] private string _twilioToken = "";
    [ObservableProperty] private string _twilioFrom = "";
    [ObservableProperty] private string _commsStatus = "";

    /// <summary>
    /// Turning a provider on turns the other two off; turning one off leaves the others as they
    /// are.
    /// </summary>
    partial void OnSmtpEnabledChanged(bool value) { if (value) { SmsEnabled = false; WhatsAppEnabled = false; } }
    partial void OnSmsEnabledChanged(bool value) { if (value) { SmtpEnabled = false; WhatsAppEnabled = false; } }
    partial void OnWhatsAppEnabledChanged(bool value) { if (value) { SmtpEnabled = false; SmsEnabled = false; } }

    // ---- Licence -----------------------------------------------------------
    [ObservableProperty] private string _licCode = "";
    [ObservableProperty] private string _licMessage = "";

    /// <summary>This computer's device ID, which a Keygen licence file must list.</summary>
    public string LicDevice => string.Format(_loc["Lic.keygen.device"], _keygen.DeviceId);

    /// <summary>The grace banner, with the day the grace ends.</summary>
    public string LicGraceBanner => string.Format(_loc["Lic.banner.grace"],
        _license.Snapshot.GraceUntil is { } until ? _loc.ShortDate(until.ToDateTime(TimeOnly.MinValue)) : "");

    // ---- Preferences -------------------------------------------------------
    public bool IsTouch
    {
        get => _density.IsTouch;
        set { _density.IsTouch = value; OnPropertyChanged(); }
    }

    [RelayCommand] private void SetLanguage(string culture) => _loc.SetCulture(culture);

    /// <summary>Reads every section from the services.</summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        // The flag is set while fields are filled from storage; finally clears it even when a read
        // throws.
        _prefsLoading = true;
        try
        {
            // _loaded is kept as the base SaveClinicAsync copies from.
            var s = _loaded = await _settings.GetAsync();
            DisplayName = s.DisplayName; LegalName = s.LegalName; FiscalNumber = s.FiscalNumber; VatNumber = s.VatNumber;
            Nui = s.Nui ?? ""; Address = s.Address; Phone = s.Phone; Email = s.Email; Footer = s.InvoiceFooter;
            BankIban = s.Iban; VatRate = s.DefaultVatRate.ToString(CultureInfo.InvariantCulture); Currency = s.Currency;
            IsVatRegistered = s.VatRegime == 1; PricesIncludeVat = s.PricesIncludeVat;
            // DefaultTaxIndex leaves out ServiceTaxes[0] (the clinic default), so it is the array
            // index minus one. Reduced8 at index 2 gives 1. An unknown treatment gives -1 - 1 =
            // -2, which is raised to 0 (Exempt).
            DefaultTaxIndex = Math.Max(0, Array.IndexOf(ServiceTaxes, (TaxTreatment?)(TaxTreatment)s.DefaultTaxTreatment) - 1);
            ApptMinutes = s.DefaultAppointmentMinutes.ToString(); SlotMinutes = s.SlotMinutes.ToString();
            DayStart = s.DayStart; DayEnd = s.DayEnd; AutoBill = s.AutoBillChartedTreatments;
            Reset(BankAccounts, await _settings.ListBankAccountsAsync());
            Reset(Companies, await _companies.ListAsync());

            // _template is kept so SaveInvoiceDesignAsync can copy it with only the form's members
            // changed.
            var t = _template = await _invoiceTemplate.GetAsync();
            InvAccentHex = t.AccentColorHex; InvShowLogo = t.ShowLogo; InvFooterText = t.FooterText ?? "";
            InvThankYou = t.ThankYouText ?? ""; InvShowQty = t.ShowQty; InvShowUnitPrice = t.ShowUnitPrice;
            InvShowVatColumn = t.ShowVatColumn; InvShowVatBreakdown = t.ShowVatBreakdown; InvShowBankAccounts = t.ShowBankAccounts;
            InvShowPaidStamp = t.ShowPaidStamp; InvPaperIndex = t.PaperSize == "A4" ? 1 : 0; InvAccentBold = t.AccentFontBold;
            InvHeaderStyleIndex = t.HeaderStyle == "name" ? 1 : 0;
            _invLogoBytes = t.LogoPng;
            InvLogoBitmap = t.LogoPng is { Length: > 0 } png ? new Bitmap(new MemoryStream(png)) : null;

            var c = await _settings.GetCommsProviderAsync();
            // Each Enabled setter below runs the exclusivity handlers. If more than one provider
            // is stored as enabled, the last one set here wins: SMS clears SMTP, and WhatsApp
            // clears both.
            SmtpEnabled = c.SmtpEnabled; SmtpHost = c.SmtpHost; SmtpPort = c.SmtpPort.ToString(); SmtpUseTls = c.SmtpUseTls;
            // Stored secrets are never put back into the form. A blank secret on save keeps the
            // stored one.
            SmtpFrom = c.SmtpFrom; SmtpUsername = c.SmtpUsername; SmtpPassword = "";
            SmsEnabled = c.SmsEnabled; TwilioSid = c.TwilioAccountSid ?? ""; TwilioToken = ""; TwilioFrom = c.TwilioFromNumber ?? "";
            WhatsAppEnabled = c.WhatsAppEnabled; WhatsAppPhoneId = c.WhatsAppPhoneNumberId ?? ""; WhatsAppToken = "";

            await LoadServicesAsync();
            await LoadUsersAsync();
            await LoadModulesAsync();
            Reset(Templates, await _noteTemplates.ListAsync());
            await LoadLocationsAsync();
            await LoadRecallRulesAsync();
            await LoadBackupsAsync();
            await LoadMaintenanceAsync();
            var patients = await _patients.SearchAsync(null);
            // The first export entry has a null id and stands for every patient. Erase has no such
            // entry, so it always targets one patient.
            Reset(ExportPatients, new[] { new PatientOptionViewModel(null, string.Format(_loc["Bkp.allPatients"], patients.Count)) }
                .Concat(patients.Select(p => new PatientOptionViewModel(p.Id, $"{p.FullName} · {p.Code}"))));
            Reset(ErasePatients, patients.Select(p => new PatientOptionViewModel(p.Id, $"{p.FullName} · {p.Code}")));
            // Export starts on the all-patients entry.
            SelectedExportPatient = ExportPatients[0];
            await LoadSyncAsync();
            RefreshLicense();
        }
        finally { _prefsLoading = false; }
    }

    // ---- Clinic, billing, scheduling --------------------------------------

    [RelayCommand]
    private Task SaveClinicAsync() => TryAsync(async () =>
    {
        // A save before any load reads the stored settings as its base.
        var s = _loaded ?? await _settings.GetAsync();
        // The stored regime is kept unless the tick box disagrees with it, and only then becomes 1
        // or 0. A stored regime of 2 with the box left unticked is saved as 2.
        var regime = IsVatRegistered == (s.VatRegime == 1) ? s.VatRegime : IsVatRegistered ? 1 : 0;
        _loaded = s with
        {
            DisplayName = DisplayName.Trim(), LegalName = LegalName.Trim(), FiscalNumber = FiscalNumber.Trim(),
            VatNumber = VatNumber.Trim(), Nui = Nui.Trim(), Address = Address.Trim(), Phone = Phone.Trim(), Email = Email.Trim(),
            Iban = BankIban.Trim(), InvoiceFooter = Footer,
            DefaultVatRate = int.TryParse(VatRate, out var rate) ? rate : s.DefaultVatRate, Currency = Currency.Trim(),
            VatRegime = regime, PricesIncludeVat = PricesIncludeVat, DefaultTaxTreatment = (int)ServiceTaxes[DefaultTaxIndex + 1]!,
            DefaultAppointmentMinutes = int.TryParse(ApptMinutes, out var appt) ? appt : s.DefaultAppointmentMinutes,
            SlotMinutes = int.TryParse(SlotMinutes, out var slot) ? slot : s.SlotMinutes,
            DayStart = DayStart.Trim(), DayEnd = DayEnd.Trim(), AutoBillChartedTreatments = AutoBill,
        };
        await _settings.SaveAsync(_loaded);
    }, m => SaveMessage = m, "Settings.saved");

    /// <summary>Adds a bank account, or saves the one being edited.</summary>
    [RelayCommand]
    private Task AddBankAsync() => TryAsync(async () =>
    {
        if (_editingBankId is { } id) await _settings.UpdateBankAccountAsync(id, BankLabel.Trim(), BankName.Trim(), BankAccountIban.Trim());
        else await _settings.AddBankAccountAsync(BankLabel.Trim(), BankName.Trim(), BankAccountIban.Trim());
        Reset(BankAccounts, await _settings.ListBankAccountsAsync());
        // The fields are cleared before the form closes. Closing then runs OnIsBankOpenChanged,
        // which ends the edit.
        BankLabel = BankName = BankAccountIban = ""; IsBankOpen = false;
    }, m => SaveMessage = m, "Settings.saved");

    /// <summary>Opens the bank form on <paramref name="account"/>; its save updates that account.</summary>
    [RelayCommand]
    private void EditBank(ClinicBankAccountData account)
    {
        (BankLabel, BankName, BankAccountIban) = (account.Label, account.BankName, account.Iban);
        _editingBankId = account.Id;
        // BankFormTitle reads a plain field, so it has to be re-announced by hand.
        OnPropertyChanged(nameof(BankFormTitle));
        IsBankOpen = true;
    }

    /// <summary>Closing the bank form ends an edit, so the next open adds.</summary>
    partial void OnIsBankOpenChanged(bool value)
    {
        // Only closing an edit resets the form. Closing an unsaved add keeps what was typed.
        if (value || _editingBankId is null) return;
        _editingBankId = null;
        BankLabel = BankName = BankAccountIban = "";
        OnPropertyChanged(nameof(BankFormTitle));
    }

    [RelayCommand]
    private Task RemoveBankAsync(ClinicBankAccountData account) => TryAsync(async () =>
    {
        await _settings.DeleteBankAccountAsync(account.Id);
        Reset(BankAccounts, await _settings.ListBankAccountsAsync());
    }, m => SaveMessage = m, "Settings.saved");

    [RelayCommand]
    private Task SetPrimaryBankAsync(ClinicBankAccountData account) => TryAsync(async () =>
    {
        await _settings.SetPrimaryBankAsync(account.Id);
        Reset(BankAccounts, await _settings.ListBankAccountsAsync());
    }, m => SaveMessage = m, "Settings.saved");

    // ---- Companies an invoice can be billed to -------------------------------
    [ObservableProperty] private string _newCompanyName = "";
    [ObservableProperty] private string _newCompanyFiscal = "";
    [ObservableProperty] private string _newCompanyVat = "";
    [ObservableProperty] private string _newCompanyNui = "";

    /// <summary>Adds a company with its fiscal and VAT numbers and NUI; the patient form's company picker offers it.</summary>
    [RelayCommand]
    private Task AddCompanyAsync() => TryAsync(async () =>
    {
        await _companies.AddAsync(NewCompanyName, NewCompanyFiscal, NewCompanyVat, NewCompanyNui);
        Reset(Companies, await _companies.ListAsync());
        NewCompanyName = NewCompanyFiscal = NewCompanyVat = NewCompanyNui = "";
    }, m => SaveMessage = m, "Settings.saved");

    [RelayCommand]
    private Task AddLocationAsync() => TryAsync(async () =>
    {
        await _locations.AddAsync(NewLocationName.Trim(), NewLocationAddress.Trim(),
            int.TryParse(NewLocationChairs, out var chairs) ? chairs : 1, NewLocationHours.Trim());
        await LoadLocationsAsync();
        NewLocationName = NewLocationAddress = ""; IsLocationOpen = false;
    }, m => SaveMessage = m, "Settings.saved");

    /// <summary>The branches, and the default-branch choices for users (none first).</summary>
    private async Task LoadLocationsAsync()
    {
        Reset(Locations, await _locations.ListAsync());
        HasBranches = Locations.Count > 0;
        Reset(BranchOptions, new[] { new BranchOptionViewModel(null, _loc["Settings.user.noBranch"]) }
            .Concat(Locations.Select(l => new BranchOptionViewModel(l.Id, l.Name))));
    }

    // ---- Recall rules --------------------------------------------------------

    private async Task LoadRecallRulesAsync() => Reset(RecallRules, (await _recallRules.ListAsync())
        .Select(r => new RecallRuleRowViewModel(r, string.Format(_loc["Recall.everyMonths"], r.IntervalMonths))));

    /// <summary>Adds a rule from its name and interval in whole months.</summary>
    [RelayCommand]
    private async Task AddRecallRuleAsync()
    {
        var name = NewRecallName.Trim();
        // The name must be non-blank and the interval a whole number before anything is sent.
        if (name.Length == 0 || !int.TryParse(NewRecallInterval.Trim(), out var months)) { RecallRuleStatus = _loc["Recall.addFailed"]; return; }
        // okKey is null, so the success text with the rule's name is set here after the add
        // succeeds.
        if (await TryAsync(async () =>
            {
                await _recallRules.AddAsync(name, months);
                await LoadRecallRulesAsync();
            }, m => RecallRuleStatus = m, null, "Recall.addFailed"))
        {
            RecallRuleStatus = string.Format(_loc["Recall.added"], name);
            NewRecallName = NewRecallInterval = "";
        }
    }

    [RelayCommand]
    private Task ToggleRecallRuleAsync(RecallRuleRowViewModel row) => TryAsync(async () =>
    {
        // The new state comes from the row as last loaded. The reload then shows what was stored.
        await _recallRules.SetActiveAsync(row.Rule.Id, !row.Rule.Active);
        await LoadRecallRulesAsync();
    }, m => RecallRuleStatus = m, null);

    // ---- Invoice design --------------------------------------------------

    [RelayCommand]
    private Task SaveInvoiceDesignAsync() => TryAsync(async () =>
    {
        // Building from _template keeps any members the form does not edit.
        _template = _template with
        {
            AccentColorHex = InvAccentHex.Trim(), ShowLogo = InvShowLogo, LogoPng = _invLogoBytes,
            FooterText = InvHasFooter ? InvFooterText : null, ThankYouText = InvHasThankYou ? InvThankYou : null,
            ShowQty = InvShowQty, ShowUnitPrice = InvShowUnitPrice, ShowVatColumn = InvShowVatColumn,
            ShowVatBreakdown = InvShowVatBreakdown, ShowBankAccounts = InvShowBankAccounts, ShowPaidStamp = InvShowPaidStamp,
            PaperSize = InvPaperIndex == 1 ? "A4" : "A5", AccentFontBold = InvAccentBold,
            HeaderStyle = InvHeaderStyleIndex == 1 ? "name" : "nameaddress",
        };
        await _invoiceTemplate.SaveAsync(_template);
    }, m => InvSaveMessage = m, "Settings.invoice.saved", "Settings.invoice.saveFailed");

    [RelayCommand]
    private async Task UploadLogoAsync()
    {
        var file = await _fileOpen.OpenAsync(_loc["Settings.invoice.logoType"], [".png"]);
        if (file is null) return;
        try
        {
            // Decoding comes first, so a file that fails to decode leaves the current logo bytes
            // and bitmap in place.
            InvLogoBitmap = new Bitmap(new MemoryStream(file.Bytes));
            _invLogoBytes = file.Bytes;
            InvShowLogo = true;
        }
        catch (Exception) { InvSaveMessage = _loc["Settings.invoice.logoBad"]; }
    }

    [RelayCommand]
    private void RemoveLogo() { _invLogoBytes = null; InvLogoBitmap = null; }

    // ---- Service catalogue -------------------------------------------------

    private async Task LoadServicesAsync()
    {
        _allServices = await _catalog.ListAsync();
        var depts = _allServices.Select(s => s.Category).Where(c => c.Length > 0).Distinct().Order().ToList();
        // The department index is taken before the list is rebuilt and kept only if it still fits.
        // It goes by position, so if the list shrinks from 5 to 3 entries, index 4 falls back to 0
        // (all departments).
        var dept = CatalogDeptIndex;
        Reset(DepartmentOptions, new[] { _loc["Settings.svc.allDepts"] }.Concat(depts));
        CatalogDeptIndex = dept < DepartmentOptions.Count ? dept : 0;
        RefreshServiceCatalog();
    }

    /// <summary>Filters the catalogue by the search text and the department.</summary>
    private void RefreshServiceCatalog()
    {
        var q = CatalogSearch.Trim();
        // Index 0 is "all departments" and applies no department filter.
        var dept = CatalogDeptIndex > 0 && CatalogDeptIndex < DepartmentOptions.Count ? DepartmentOptions[CatalogDeptIndex] : null;
        Reset(Services, _allServices.Where(s => (dept is null || s.Category == dept) && (q.Length == 0
            || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || s.Code.Contains(q, StringComparison.OrdinalIgnoreCase))));
        // Count is the whole catalogue, not the filtered list. The two flags tell an empty
        // catalogue apart from a search that matched nothing.
        Count = _allServices.Count;
        IsCatalogEmpty = _allServices.Count == 0;
        IsCatalogNoMatch = !IsCatalogEmpty && Services.Count == 0;
    }

    [RelayCommand]
    private void OpenServiceForm()
    {
        EditingServiceId = null;
        NewServiceName = NewServiceCode = NewServiceCategory = NewServiceDuration = "";
        // Index 3 is Standard18 in ServiceTaxes, the preset for a new service.
        NewServicePrice = "0"; NewServiceTaxIndex = 3; NewServiceToothScoped = false;
        IsServiceFormOpen = true;
    }

    [RelayCommand]
    private void EditService(ServiceCatalogRow row)
    {
        NewServiceName = row.Name; NewServiceCode = row.Code; NewServiceCategory = row.Category;
        NewServicePrice = row.Price.ToString(CultureInfo.InvariantCulture);
        NewServiceDuration = row.DurationMinutes > 0 ? row.DurationMinutes.ToString() : "";
        // A service's own treatment is shown from index 1 on. Index 0 (the clinic default) is
        // never picked on edit, and an unknown value also falls to 1 (Exempt).
        NewServiceTaxIndex = Math.Max(1, Array.IndexOf(ServiceTaxes, (TaxTreatment?)(TaxTreatment)row.Tax));
        NewServiceToothScoped = row.ToothScoped;
        EditingServiceId = row.Id;
        IsServiceFormOpen = true;
    }

    [RelayCommand]
    private void CancelServiceForm() { IsServiceFormOpen = false; EditingServiceId = null; }

    [RelayCommand]
    private Task SaveServiceAsync() => TryAsync(async () =>
    {
        // The price is parsed with the invariant culture to match how EditService writes it, so
        // '.' is the decimal point whatever the UI culture. Unreadable text saves 0.
        var price = decimal.TryParse(NewServicePrice, NumberStyles.Number, CultureInfo.InvariantCulture, out var p) ? p : 0m;
        // A blank or unreadable duration saves 0, and EditService shows 0 as blank.
        var minutes = int.TryParse(NewServiceDuration, out var d) ? d : 0;
        // Index 0 gives a null treatment. On an update, null keeps the row's stored treatment; on
        // an add, null is passed to AddAsync as it is.
        var tax = ServiceTaxes[Math.Clamp(NewServiceTaxIndex, 0, ServiceTaxes.Length - 1)];
        if (EditingServiceId is { } id)
            await _catalogService.UpdateAsync(id, NewServiceName.Trim(), NewServiceCode.Trim(), price,
                tax ?? (TaxTreatment)_allServices.First(s => s.Id == id).Tax, minutes, NewServiceToothScoped, NewServiceCategory.Trim());
        else
            await _catalogService.AddAsync(NewServiceName.Trim(), NewServiceCode.Trim(), price, tax, minutes,
                NewServiceToothScoped, NewServiceCategory.Trim());
        IsServiceFormOpen = false; EditingServiceId = null;
        await LoadServicesAsync();
    }, m => ServiceStatus = m, "Settings.saved");

    [RelayCommand]
    private Task ToggleServiceAsync(ServiceCatalogRow row) => TryAsync(async () =>
    {
        await _catalogService.SetActiveAsync(row.Id, !row.IsActive);
        await LoadServicesAsync();
    }, m => ServiceStatus = m, null);

    // ---- Team and roles ----------------------------------------------------

    private static readonly string[] SystemRoles = ["owner", "admin", "dentist", "nurse", "reception", "accountant", "labtech"];

    /// <summary>settings.users: adding users and changing their role, branch, password and active switch are offered.</summary>
    public bool CanManageUsers { get; init; }

    /// <summary>settings.roles.manage: the role editor's save, clone and delete are offered.</summary>
    public bool CanManageRoles { get; init; }

    private async Task LoadUsersAsync()
    {
        // Ids and keys are captured because every row and option is rebuilt below as a new object,
        // and the selection is found again by value.
        var (selected, role) = (SelectedUser?.User.Id, SelectedRole?.Key);
        _customRoleItems = await _customRoles.ListAsync();
        Reset(CustomRoles, _customRoleItems);
        Reset(RoleOptions, SystemRoles.Select(k => new RoleOption(k, _loc))
            .Concat(_customRoleItems.Select(r => new RoleOption(r.RoleKey, _loc, r.Name))));
        // The blank entry's key "" means start from no permissions in CloneFrom and is what
        // CreateAsync receives when nothing was picked.
        Reset(CloneOptions, RoleOptions.Prepend(new RoleOption("", _loc, _loc["Settings.roles.blank"])));
        Reset(Users, (await _users.ListAsync()).Select(u => new UserRowViewModel(u,
            RoleOptions.FirstOrDefault(r => r.Key == u.RoleKey)?.Label ?? _loc[$"Role.{u.RoleKey}"])));
        SelectedUser = Users.FirstOrDefault(u => u.User.Id == selected);
        // Setting SelectedUser just above runs OnSelectedUserChanged, which picks that user's
        // role; this line runs after it so the role picked in the list before the reload wins.
        SelectedRole = RoleOptions.FirstOrDefault(r => r.Key == role);
    }

    /// <summary>
    /// CanManageUsers is init-only, so whether the command can run is fixed for the life of this
    /// view model.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanManageUsers))]
    private async Task AddUserAsync()
    {
        if (string.IsNullOrWhiteSpace(NewUserName) || string.IsNullOrWhiteSpace(NewUserUsername) || SelectedRole is null)
        {
            UserStatus = _loc["Settings.user.invalid"];
            return;
        }
        // The password is cleared first so that ShowTempPasswordReveal below is true only when
        // this add returned one. That reveal is the success test.
        NewUserTempPassword = "";
        await TryAsync(async () =>
        {
            NewUserTempPassword = await _userManagement.AddAsync(NewUserName.Trim(), NewUserUsername.Trim(), SelectedRole.Key);
            await LoadUsersAsync();
        }, m => UserStatus = m, null);
        if (ShowTempPasswordReveal)
        {
            UserStatus = string.Format(_loc["Settings.user.added"], NewUserName.Trim());
            NewUserName = NewUserUsername = ""; ShowAddUserForm = false;
        }
    }

    [RelayCommand]
    private void DismissTempPassword() => NewUserTempPassword = "";

    partial void OnSelectedUserChanged(UserRowViewModel? value)
    {
        // A null user or a user with no home branch matches the first entry, whose Id is null ("no
        // branch").
        SelectedUserBranch = BranchOptions.FirstOrDefault(b => b.Id == value?.User.HomeLocationId);
        SelectedRole = RoleOptions.FirstOrDefault(r => r.Key == value?.User.RoleKey);
    }

    /// <summary>Gives the selected user the branch picked for them; their sign-in starts on it.</summary>
    [RelayCommand(CanExecute = nameof(CanManageUsers))]
    private async Task SetUserBranchAsync()
    {
        // The "no branch" entry sends a null location id.
        if (SelectedUser?.User is not { } user || SelectedUserBranch is null) return;
        await TryAsync(async () =>
        {
            await _userManagement.SetHomeLocationAsync(user.Id, SelectedUserBranch.Id);
            await LoadUsersAsync();
        }, m => UserStatus = m, "Settings.saved");
    }

    /// <summary>Gives the selected user a new temporary password, shown once as for a new user.</summary>
    [RelayCommand(CanExecute = nameof(CanManageUsers))]
    private async Task ResetUserPasswordAsync()
    {
        if (SelectedUser?.User is not { } user) return;
        NewUserTempPassword = UserStatus = "";
        await TryAsync(async () => NewUserTempPassword = await _userManagement.ResetPasswordAsync(user.Id), m => UserStatus = m, null);
    }

    /// <summary>Gives the selected user the role picked in the role list.</summary>
    [RelayCommand(CanExecute = nameof(CanManageUsers))]
    private async Task ChangeRoleAsync()
    {
        if (SelectedUser?.User is not { } user || SelectedRole is null) { UserStatus = _loc["Settings.user.invalid"]; return; }
        await TryAsync(async () =>
        {
            await _userManagement.SetRoleAsync(user.Id, SelectedRole.Key);
            await LoadUsersAsync();
        }, m => UserStatus = m, "Settings.saved");
    }

    [RelayCommand(CanExecute = nameof(CanManageUsers))]
    private Task ToggleUserActiveAsync(UserRowViewModel row) => TryAsync(async () =>
    {
        await _userManagement.SetActiveAsync(row.User.Id, !row.User.IsActive);
        await LoadUsersAsync();
    }, m => UserStatus = m, "Settings.saved");

    [RelayCommand]
    private void OpenRoleEditor(CustomRoleItem? role)
    {
        _editingRoleKey = role?.RoleKey;
        RoleEditorName = role?.Name ?? "";
        Tick(role?.Permissions ?? []);
        SelectedClone = null; RoleActionStatus = "";
        ShowRoleEditor = true;
    }

    /// <summary>Starts the role being edited from the permissions of the picked role.</summary>
    [RelayCommand(CanExecute = nameof(CanCloneFrom))]
    private void CloneFrom()
    {
        if (SelectedClone is null) return;
        // A built-in holds every desk permission, as at sign-in.
        var key = SelectedClone.Key;
        // An empty key ticks nothing, a custom key takes that role's stored permissions, and any
        // other key is a built-in.
        Tick(key == "" ? [] : CustomRole.IsCustomKey(key) ? _customRoleItems.Single(r => r.RoleKey == key).Permissions : Permissions.All);
        RoleActionStatus = string.Format(_loc["Settings.roles.basedOn"], SelectedClone.Label);
    }

    private bool CanCloneFrom() => CanManageRoles && SelectedClone is not null;

    private void Tick(IReadOnlyCollection<string> keys)
    {
        // Every tick is set, so permissions missing from keys are unticked. Keys with no tick are
        // ignored.
        foreach (var tick in PermissionGroups.SelectMany(g => g.Ticks)) tick.IsTicked = keys.Contains(tick.Key);
    }

    [RelayCommand(CanExecute = nameof(CanManageRoles))]
    private async Task SaveRoleAsync()
    {
        if (string.IsNullOrWhiteSpace(RoleEditorName)) { RoleActionStatus = _loc["Settings.roles.nameRequired"]; return; }
        var ticked = PermissionGroups.SelectMany(g => g.Ticks).Where(t => t.IsTicked).Select(t => t.Key).ToList();
        var saved = await TryAsync(async () =>
        {
            if (_editingRoleKey is { } key) await _customRoles.UpdateAsync(key, RoleEditorName.Trim(), ticked);
            else await _customRoles.CreateAsync(RoleEditorName.Trim(), ticked, SelectedClone?.Key ?? "");
            await LoadUsersAsync();
        }, m => RoleActionStatus = m, "Settings.saved", "Settings.roles.saveFailed");
        if (saved) ShowRoleEditor = false;
    }

    [RelayCommand(CanExecute = nameof(CanManageRoles))]
    private Task DeleteRoleAsync(CustomRoleItem role) => TryAsync(async () =>
    {
        // DeleteAsync returns false for a role still in use. Throwing sends the in-use text
        // through TryAsync as "{saveFailed}: {message}".
        if (!await _customRoles.DeleteAsync(role.RoleKey))
            throw new InvalidOperationException(string.Format(_loc["Settings.roles.inUse"], role.Name));
        await LoadUsersAsync();
    }, m => RoleActionStatus = m, null, "Settings.roles.saveFailed");

    // ---- Modules -----------------------------------------------------------

    private async Task LoadModulesAsync() =>
        Reset(Modules, (await _modules.ListAsync()).Select(m => new ModuleRowViewModel(m, _loc[$"Settings.module.{m.Module}"],
            _loc[m.Availability switch
            {
                ModuleAvailability.LocallyDisabled => "Settings.module.off",
                ModuleAvailability.OutsidePlan => "Settings.module.upgrade",
                ModuleAvailability.RegimeDisabled => "Settings.module.regime",
                ModuleAvailability.ManagedByPlatform or ModuleAvailability.ProvisioningLock => "Settings.module.managed",
                _ => "Settings.module.on",
            }])));

    /// <summary>Turns a module on or off for this clinic (where the licence and platform let it).</summary>
    [RelayCommand]
    private Task ToggleModuleAsync(ModuleRowViewModel row) => TryAsync(async () =>
    {
        // The module is enabled only when it is locally disabled. Every other availability sends
        // false.
        await _modules.SetEnabledAsync(row.Toggle.Module, row.Toggle.Availability == ModuleAvailability.LocallyDisabled);
        await LoadModulesAsync();
        // The callback runs after the list reloads, and only when the save did not throw.
        _onModulesChanged();
    }, m => SaveMessage = m, null);

    // ---- Note templates ----------------------------------------------------

    [RelayCommand]
    private void OpenTemplate(NoteTemplateItem? item)
    {
        _editingTemplateId = item?.Id;
        TplName = item?.Name ?? ""; TplBodySq = item?.BodySq ?? ""; TplBodyEn = item?.BodyEn ?? "";
        IsTemplateOpen = true;
    }

    [RelayCommand]
    private Task SaveTemplateAsync() => TryAsync(async () =>
    {
        if (_editingTemplateId is { } id) await _noteTemplates.UpdateAsync(id, TplName.Trim(), TplBodySq, TplBodyEn);
        else await _noteTemplates.AddAsync(TplName.Trim(), TplBodySq, TplBodyEn);
        Reset(Templates, await _noteTemplates.ListAsync());
        IsTemplateOpen = false;
    }, m => SaveMessage = m, "Settings.saved");

    // ---- Messaging providers -------------------------------------------------

    /// <summary>Saves the providers; blank secrets keep the stored ones.</summary>
    [RelayCommand]
    private Task SaveCommsAsync() => TryAsync(() => _settings.SaveCommsProviderAsync(new CommsProviderData(
        SmtpEnabled, SmtpHost.Trim(), int.TryParse(SmtpPort, out var port) ? port : 587, SmtpUseTls, SmtpFrom.Trim(),
        SmtpUsername.Trim(), SmtpPassword, SmsEnabled, TwilioSid.Trim(), TwilioToken, TwilioFrom.Trim(),
        WhatsAppEnabled, WhatsAppPhoneId.Trim(), WhatsAppToken)), m => CommsStatus = m, "Settings.msg.saved", "Settings.msg.saveFailed");

    // ---- Data: backup, restore, GDPR ---------------------------------------

    private async Task LoadBackupsAsync()
    {
        // Newest first, so the first snapshot is the last backup. "—" is shown when there are
        // none.
        Reset(Snapshots, (await _backups.ListAsync()).OrderByDescending(s => s.At).Select(s => new SnapshotOptionViewModel(s)));
        LastBackupText = Snapshots.FirstOrDefault()?.Label ?? "—";
        HasPendingRestore = _backups.HasPendingRestore;
    }

    [RelayCommand]
    private Task BackupNowAsync() => TryAsync(async () =>
    {
        await _backups.BackupNowAsync();
        await LoadBackupsAsync();
    }, m => BackupStatus = m, "Bkp.done", "Bkp.failed", write: false);

    /// <summary>Stages the picked snapshot for the next start once RESTORE is typed.</summary>
    [RelayCommand]
    private async Task StageRestoreAsync()
    {
        // The confirmation must be exactly RESTORE after trimming, and the match is
        // case-sensitive.
        if (SelectedSnapshot is null || RestoreConfirmText.Trim() != "RESTORE") { BackupStatus = _loc["Bkp.typeRestore"]; return; }
        if (await TryAsync(() => _backups.StageRestoreAsync(SelectedSnapshot.Snapshot.Id), m => BackupStatus = m,
                "Bkp.restoreStaged", "Bkp.failed", write: false))
        {
            HasPendingRestore = _backups.HasPendingRestore;
            IsRestoreOpen = false; RestoreConfirmText = "";
        }
    }

    /// <summary>Saves the picked patient's records (or everyone's) as one JSON file.</summary>
    [RelayCommand]
    private Task ExportPatientAsync() => TryAsync(async () =>
    {
        var id = SelectedExportPatient?.Id;
        var json = await _gdpr.ExportJsonAsync(id);
        // The "N" format writes the id as 32 hex digits with no hyphens.
        var name = id is { } p ? $"patient-{p:N}.json" : "patients.json";
        // A null result means the save dialog was cancelled. Throwing OperationCanceledException
        // makes TryAsync return false without showing the exported message.
        if (await _fileSave.SaveAsync(name, ".json", "JSON", Encoding.UTF8.GetBytes(json)) is null)
            throw new OperationCanceledException();
    }, m => BackupStatus = m, "Bkp.exported", "Bkp.failed", write: false);

    [RelayCommand]
    private async Task ErasePatientAsync()
    {
        if (SelectedErasePatient?.Id is not { } id || SelectedEraseMode is null || string.IsNullOrWhiteSpace(EraseReason))
        {
            BackupStatus = _loc["Bkp.reason"];
            return;
        }
        await TryAsync(async () =>
        {
            // Only the "erase" key erases; any other mode anonymises.
            if (SelectedEraseMode.Key == "erase") await _gdpr.EraseAsync(id, EraseReason.Trim());
            else await _gdpr.AnonymizeAsync(id, EraseReason.Trim());
            EraseReason = ""; IsEraseOpen = false;
        }, m => BackupStatus = m, "Bkp.erased", "Bkp.failed");
    }

    // ---- Licence -------------------------------------------------------------

    /// <summary>Shows the licence state held for this install.</summary>
    private void RefreshLicense()
    {
        var snap = _license.Snapshot;
        LicStateText = _loc[snap.Status switch
        {
            LicenseStatus.Valid => "Lic.state.valid",
            LicenseStatus.Grace => "Lic.state.grace",
            LicenseStatus.Expired => "Lic.state.expired",
            LicenseStatus.Invalid => "Lic.state.invalid",
            _ => "Lic.state.unlicensed",
        }];
        // The date is turned into midnight of that day only for ShortDate formatting.
        LicStateDetail = snap.ValidUntil is { } until ? string.Format(_loc["Lic.validUntil"], _loc.ShortDate(until.ToDateTime(TimeOnly.MinValue))) : "";
        LicIsGrace = snap.Status == LicenseStatus.Grace;
        LicIsExpired = snap.Status == LicenseStatus.Expired;
        LicIsInvalid = snap.Status == LicenseStatus.Invalid;
        // Activate is offered in every state but Valid, Grace included. Renew only in Grace or
        // Expired.
        LicShowActivate = snap.Status is not LicenseStatus.Valid;
        LicShowRenew = snap.Status is LicenseStatus.Grace or LicenseStatus.Expired;
        LicKeygen = _keygen.Current() is not null;
        // Deactivate is offered only while a Keygen licence is held.
        LicShowDeactivate = LicKeygen;
    }

    /// <summary>Keeps a licence only when the program's own check finds it valid (or in grace).</summary>
    private async Task<bool> AcceptLicenseAsync(string? blob)
    {
        var snapshot = _licenseState.Evaluate(blob ?? "", DateTimeOffset.UtcNow);
        if (snapshot.Status is not (LicenseStatus.Valid or LicenseStatus.Grace)) return false;
        // The blob is stored before the held state changes, so what Export finds matches what was
        // accepted.
        await _settings.SaveLicenseBlobAsync(blob!);
        _license.Set(snapshot);
        RefreshLicense();
        return true;
    }

    [RelayCommand]
    private async Task ActivateLicenseAsync()
    {
        LicBusy = true;
        try
        {
            // A blank code makes no service call.
            var blob = string.IsNullOrWhiteSpace(LicCode) ? null : await _licenseService.ActivateAsync(LicCode.Trim());
            LicMessage = _loc[await AcceptLicenseAsync(blob) ? "Lic.activated" : "Lic.activateFailed"];
        }
        // Without a signing key the licence service refuses to sign.
        catch (InvalidOperationException) { LicMessage = _loc["Lic.activateFailed"]; }
        finally { LicBusy = false; }
    }

    [RelayCommand]
    private async Task RenewLicenseAsync()
    {
        LicBusy = true;
        try { LicMessage = _loc[await AcceptLicenseAsync(await _licenseService.RenewAsync(_clinicId)) ? "Lic.renewed" : "Lic.renewFailed"]; }
        // Without a signing key the licence service refuses to sign.
        catch (InvalidOperationException) { LicMessage = _loc["Lic.renewFailed"]; }
        finally { LicBusy = false; }
    }

    [RelayCommand]
    private async Task ImportLicenseAsync()
    {
        var file = await _fileOpen.OpenAsync(_loc["Lic.fileType"], [".lic"]);
        if (file is null) return;
        // Trimming drops whitespace and line breaks around the file's text before it is checked.
        var blob = Encoding.UTF8.GetString(file.Bytes).Trim();
        if (await AcceptLicenseAsync(blob)) { LicMessage = _loc["Lic.imported"]; return; }
        // After a refusal the blob is checked again to tell an unreadable file (no payload) from a
        // readable licence that did not pass.
        LicMessage = _loc[_licenseState.Evaluate(blob, DateTimeOffset.UtcNow).Payload is null ? "Lic.importInvalid" : "Lic.importMismatch"];
    }

    /// <summary>
    /// Activates this device with a Keygen licence key and its licence file; refused unless the file
    /// verifies against the coordinator's verify key.
    /// </summary>
    [RelayCommand]
    private async Task KeygenActivateAsync()
    {
        if (!_keygen.IsConfigured || string.IsNullOrWhiteSpace(LicCode)) { LicMessage = _loc["Lic.keygen.err.generic"]; return; }
        var file = await _fileOpen.OpenAsync(_loc["Lic.fileType"], [".lic"]);
        if (file is null) return;
        // A null result means the key or file was refused. This path sets only the held state and
        // does not write the licence blob to settings.
        if (_keygen.Activate(LicCode, Encoding.UTF8.GetString(file.Bytes)) is not { } snapshot)
        {
            LicMessage = _loc["Lic.keygen.err.generic"];
            return;
        }
        _license.Set(snapshot);
        RefreshLicense();
        LicMessage = _loc["Lic.activated"];
    }

    [RelayCommand]
    private void KeygenDeactivate()
    {
        _keygen.Deactivate();
        RefreshLicense();
        LicMessage = _loc["Lic.keygen.deactivated"];
    }

    /// <summary>Saves the licence file the clinic holds (as activation and import stored it), when there is one.</summary>
    [RelayCommand]
    private async Task ExportLicenseAsync()
    {
        try
        {
            if (await _settings.GetLicenseBlobAsync() is not { } blob) { LicMessage = _loc["Lic.exportNone"]; return; }
            // A null result is a cancelled dialog and leaves the message unchanged.
            if (await _fileSave.SaveAsync("license", ".lic", _loc["Lic.fileType"], Encoding.UTF8.GetBytes(blob)) is not null)
                LicMessage = _loc["Lic.exported"];
        }
        catch (Exception) { LicMessage = _loc["Lic.exportFailed"]; }
    }

    // ---- Helpers -------------------------------------------------------------

    /// <summary>
    /// Runs one action and reports it through <paramref name="show"/>; writes are refused while the
    /// licence makes the program read-only.
    /// </summary>
    private async Task<bool> TryAsync(Func<Task> work, Action<string> show, string? okKey,
        string failKey = "Settings.saveFailed", bool write = true)
    {
        // The block is checked before work runs, so a refused write has no side effects and
        // reports false.
        if (write && _license.BlocksWrites) { show(_loc["Lic.blockedWrite"]); return false; }
        try
        {
            await work();
            // A null okKey leaves the success message to the caller.
            if (okKey is not null) show(_loc[okKey]);
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex) { show($"{_loc[failKey]}: {ex.Message}"); return false; }
    }

    /// <summary>
    /// The collection is refilled in place so bindings to this instance keep working. items is read
    /// after Clear, so it must not be built from target itself.
    /// </summary>
    private static void Reset<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }
}
