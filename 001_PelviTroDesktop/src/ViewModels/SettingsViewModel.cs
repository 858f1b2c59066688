using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;

namespace PelviTro.Desktop.ViewModels;

/// <summary>"Run the clinic": Preferences.</summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly IClinicSettingsService _settings;
    private readonly IInvoiceTemplateService _invoiceTemplate;
    private readonly IUserQueries _users;
    private readonly IUserManagementService _userManagement;
    private readonly ICustomRoleService _customRoles;
    private readonly IServiceCatalogQueries _catalog;
    private readonly IServiceCatalogService _catalogService;
    private readonly IBillToCompanyService _companies;
    private readonly IModuleSettingsService _modules;
    private readonly Action _onModulesChanged;
    private readonly ILocalizationService _loc;
    private readonly IBackupService _backups;
    private readonly IGdprService _gdpr;
    private readonly ILocationService _locations;
    private readonly INoteTemplateService _noteTemplates;
    private readonly IRecallRuleService _recallRules;
    private readonly IClinicStateStore _clinicState;
    private readonly ISyncPusher _syncPusher;
    private readonly IUpdateService _updates;
    private readonly IPatientRepository _patients;
    private readonly IFileSaveService _fileSave;
    private readonly IFileOpenService _fileOpen;
    private readonly ILicenseService _licenseService;
    private readonly LicenseStateHolder _license;
    private readonly KeygenLicenseCoordinator _keygen;
    private readonly DensityContext _density;
    private readonly IMessageSender _messageSender;
    /// <summary>
    /// Fixed for the lifetime of this instance, since it is readonly and can only be set during
    /// construction.
    /// </summary>
    private readonly Guid _clinicId;
    private readonly Guid _currentUserId;

    /// <summary>True while Load applies saved values, so pref changes don't re-save.</summary>
    private bool _prefsLoading;

    // ---- Notifications (communications) ------------------------------
    // Mutually-exclusive provider switch: exactly one comms channel is on at a time.
    [ObservableProperty] private bool _smtpEnabled = true;
    /// <summary>
    /// SMS and WhatsApp start off while SMTP starts on, so a fresh instance already has exactly one
    /// channel enabled.
    /// </summary>
    [ObservableProperty] private bool _smsEnabled;
    [ObservableProperty] private bool _whatsAppEnabled;

    [ObservableProperty] private int _count;

    [ObservableProperty] private bool _showRoleEditor;
    /// <summary>
    /// This is a plain field with no change notification. Bindings never see it change, so anything
    /// the view shows about the role being edited has to be raised separately.
    /// </summary>
    private string? _editingRoleKey;

    /// <summary>Starting point for a new role: blank, a built-in or a custom role; null = none picked.</summary>
    [ObservableProperty] private RoleOption? _selectedClone;

    // ---- Users & access (add-user form) -----------------------------
    /// <summary>"Add a user" form is open; "+ Add user" toggles it.</summary>
    [ObservableProperty] private bool _showAddUserForm;
    /// <summary>
    /// Null until a role is picked in the add-user form.
    /// </summary>
    [ObservableProperty] private RoleOption? _selectedRole;
    /// <summary>No branches yet → the add-user form offers inline branch creation.</summary>
    [ObservableProperty] private bool _hasBranches;

    // ---- Pricing: service catalogue (inline add/edit form) ----------
    /// <summary>Selected index in DepartmentOptions; changing it reloads the list.</summary>
    [ObservableProperty] private int _catalogDeptIndex;
    /// <summary>
    /// Two separate flags let the view tell an empty catalogue apart from a filter that matches
    /// nothing. Both can be false when items are shown.
    /// </summary>
    [ObservableProperty] private bool _isCatalogEmpty;
    [ObservableProperty] private bool _isCatalogNoMatch;

    // ---- Pricing: Add/Edit-service form (shared bound fields) -------
    /// <summary>Tax remembered from branch defaults.</summary>
    private int _defaultServiceTaxIndex;
    [ObservableProperty] private bool _newServiceToothScoped;
    /// <summary>
    /// ServiceFormTitle is re-read when the form opens or closes, as well as when EditingServiceId
    /// changes. That way the title never keeps the previous Add or Edit wording.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ServiceFormTitle))]
    private bool _isServiceFormOpen;
    /// <summary>Null → Add mode; set → the form saves an update instead.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEditingService), nameof(AddServiceLabel), nameof(ServiceFormTitle))]
    private Guid? _editingServiceId;
    [ObservableProperty] private bool _isBankOpen;
    /// <summary>
    /// Like _editingServiceId, this tells edit from add, but it raises no notifications. Set it
    /// before IsBankOpen opens the form.
    /// </summary>
    private Guid? _editingBankId;

    // ---- Invoices & receipts ----------------------------------------
    /// <summary>Header style: 0 name and address line (default, "nameaddress"), 1 name only ("name").</summary>
    [ObservableProperty] private int _invHeaderStyleIndex;
    /// <summary>
    /// InvHasLogo is raised from both this flag and the logo bitmap, so the preview updates when
    /// either changes. Dropping either NotifyPropertyChangedFor leaves a stale logo state in the
    /// view.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(InvHasLogo))] private bool _invShowLogo = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(InvVatColumnEffective))] private bool _invShowVatColumn = true;
    [ObservableProperty] private bool _invShowBankAccounts = true;
    [ObservableProperty] private bool _invShowPaidStamp = true;
    /// <summary>Paper size: 0 A5 (default), 1 A4.</summary>
    [ObservableProperty] private int _invPaperIndex;
    /// <summary>
    /// A change here also refreshes InvHasLogo. A null bitmap counts as no logo, whatever
    /// InvShowLogo says.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(InvHasLogo))] private Bitmap? _invLogoBitmap;
    /// <summary>Held bytes of the pending upload, shown while unsaved.</summary>
    private byte[]? _invLogoBytes;

    // ---- Taxation & VAT ---------------------------------------------
    /// <summary>"Default tax" index (0 Exempt, 1 8 %, 2 18 %) — items without a per-item choice inherit this.</summary>
    [ObservableProperty] private int _defaultTaxIndex;

    // ---- Branches (add-branch form) ----------------------------------
    [ObservableProperty] private bool _isLocationOpen;

    // ---- Template editor (shared bound fields) -----------------------
    [ObservableProperty] private bool _isTemplateOpen;
    /// <summary>
    /// A plain field that raises nothing. It must be set before IsTemplateOpen changes so the
    /// opened form sees the right mode.
    /// </summary>
    private Guid? _editingTemplateId;

    // ---- Backup & restore --------------------------------------------
    /// <summary>A restore is staged for next start (notice + blocked controls shown).</summary>
    [ObservableProperty] private bool _hasPendingRestore;

    /// <summary>Backup frequency choice; Load seeds it explicitly.</summary>
    [ObservableProperty] private PrefOptionViewModel? _selectedBackupFreq;

    [ObservableProperty] private bool _isRestoreOpen;

    /// <summary>
    /// Starts null, so nothing is picked until the user chooses a snapshot.
    /// </summary>
    [ObservableProperty] private SnapshotOptionViewModel? _selectedSnapshot;

    // ---- Export patient & Erase patient ------------------------------
    /// <summary>Exports the selected patient's records as one JSON file; independent of schedule.</summary>
    [ObservableProperty] private bool _isExportOpen;
    [ObservableProperty] private PatientOptionViewModel? _selectedExportPatient;
    /// <summary>Destructive and irreversible.</summary>
    [ObservableProperty] private bool _isEraseOpen;
    /// <summary>
    /// Export and erase keep separate patient selections. Picking a patient for export never
    /// preselects one for the irreversible erase.
    /// </summary>
    [ObservableProperty] private PatientOptionViewModel? _selectedErasePatient;
    /// <summary>
    /// Starts null. The erase mode has to be chosen before an erase has a mode to apply.
    /// </summary>
    [ObservableProperty] private PrefOptionViewModel? _selectedEraseMode;

    // ---- Cloud sync connection ----------------------------
    /// <summary>The mode radio switches pages AND applies; Load surfaces the stored mode on open.</summary>
    [ObservableProperty] private bool _isCloudMode;
    /// <summary>
    /// Kept apart from IsCloudMode, so cloud mode can be selected while SyncConnected is still
    /// false.
    /// </summary>
    [ObservableProperty] private bool _syncConnected;

    // ---- Updates (Velopack) ---------------------------------------------
    /// <summary>Busy flag for [Check for updates].</summary>
    [ObservableProperty] private bool _updateBusy;
    /// <summary>The feed holds a newer build ([Download &amp; restart] is shown).</summary>
    [ObservableProperty] private bool _updateReady;

    // ---- License ---------------------------------------------------------
    [ObservableProperty] private bool _licShowActivate;
    /// <summary>
    /// These license flags are independent booleans. The shown code does not force only one of them
    /// to be true.
    /// </summary>
    [ObservableProperty] private bool _licShowRenew;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LicGraceBanner))] private bool _licIsGrace;
    [ObservableProperty] private bool _licIsExpired;
    [ObservableProperty] private bool _licIsInvalid;
    [ObservableProperty] private bool _licKeygen;
    [ObservableProperty] private bool _licShowDeactivate;
    /// <summary>
    /// Busy flag for license actions, separate from UpdateBusy, so the two can run at the same
    /// time.
    /// </summary>
    [ObservableProperty] private bool _licBusy;
}
