using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Access;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Charting;
using PelviTro.Shared.Contracts;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Export;

namespace PelviTro.Desktop.ViewModels;

/// <summary>Visit workspace — patients · odontogram &amp; charting · service cart &amp; totals
/// · clinical alerts · notes. Completion issues the invoice through IInvoiceService.</summary>
public partial class VisitViewModel : ViewModelBase
{
    private readonly ILocalizationService _loc;

    // ── Patient ───────────────────────────────────────────────────────
    private readonly IMoneyFormatter _money = PelviTro.Application.MoneyFormatter.Current;
    public ObservableCollection<PatientPickViewModel> PatientResults { get; } = new();
    [ObservableProperty] private string _patientSearchText = "";
    private Guid _patientId;
    [ObservableProperty] private string? _patientAllergies;

    // ── Services + procedure entry ────────────────────────────────────
    private System.Collections.Generic.List<ServiceOption> _allServices = new();
    public ObservableCollection<CategoryChipViewModel> Categories { get; } = new();
    /// <summary>True when the clinic's catalog has no active services. Default true;
    /// cleared once LoadServicesAsync lands.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanAddProcedure))]
    private bool _isCatalogEmpty = true;
    [ObservableProperty] private bool _isPatientPicked;
    [ObservableProperty] private bool _isPickerEmpty;
    [ObservableProperty] private CategoryChipViewModel? _selectedCategory;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanAddProcedure))]
    private string _manualProcedureName = "";   // visit-local free-text fallback
    /// <summary>Catalog services matching the search/category.</summary>
    public ObservableCollection<ServiceOption> Services { get; } = new();
    [ObservableProperty]
    private ServiceOption? _selectedService;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanAddProcedure))]
    private string _priceText = "";   // editable; the catalog default fills in
    [ObservableProperty] private string _qtyText = "1";

    // The doctor-note template library.
    private readonly INoteTemplateService _noteTemplates;
    public ObservableCollection<TemplatePickViewModel> TemplatePicks { get; } = new();
    [ObservableProperty] private bool _isTemplatePickerOpen;

    // ── Files — this patient's attachments.
    private readonly IPatientFileService _patientFiles;
    private readonly IFileOpenService _fileOpen;
    public ObservableCollection<VisitFileGroupViewModel> FileGroups { get; } = new();
    [ObservableProperty] private bool _hasFiles;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFileViewerOpen))]
    private PatientFileViewerViewModel? _selectedFileViewer;

    // ── Notes ─────────────────────────────────────────────────────────
    [ObservableProperty] private string _notes = "";

    // ── Odontogram ────────────────────────────────────────────────────
    public ObservableCollection<ToothTileViewModel> UpperTeeth { get; } = new();
    public ObservableCollection<ToothTileViewModel> LowerTeeth { get; } = new();
    public ObservableCollection<ConditionToolViewModel> ConditionTools { get; } = new();
    public ObservableCollection<ConditionGroupViewModel> ConditionGroups { get; } = new();
    [ObservableProperty] private ConditionToolViewModel? _selectTool;
    private ToothCondition? _armedCondition;

    // ── Cart & totals & tax code ──────────────────────────────────────
    public ObservableCollection<CartLineViewModel> Cart { get; } = new();
    [ObservableProperty] private string _patientName = "—";
    [ObservableProperty] private string _patientMeta = "";
    [ObservableProperty] private string _balanceChip = "";

    // ── Services ──────────────────────────────────────────────────────
    private readonly IPatientRepository _patients;
    private readonly IChartRepository _chart;
    private readonly IVisitDraftService _visitDrafts;   // most-recent draft → restore on re-entry
    private readonly IInvoiceQueries _invoiceQueries;   // balance chip + reopen lookup
    private readonly IClinicSettingsService _clinicSettings; // auto-bill + VAT settings
    /// <summary>Auto-bill charted treatments (default on); loaded from the clinic settings.</summary>
    private bool _autoBillCharted = true;
    private readonly IInvoiceTemplateService? _invoiceTemplate; // the active HTML invoice template
    /// <summary>The invoice issued for this visit by Complete — its number fills the receipt header.</summary>
    private InvoiceResult? _issuedInvoice;
    [ObservableProperty] private bool _isCompleted;
    [ObservableProperty] private string? _invoiceNumber;
    private readonly IFileSaveService? _fileSave;             // where a saved file goes
    private readonly ILabService? _labService;                // lab orders + result PDFs to file under this patient
    private readonly IPerioExamService? _perioExams;          // the parodontal exam series, per visit
    private readonly IMedicalHistoryService? _medHistory;     // the immutable medical snapshot — alert source
    private readonly IBillOfMaterialsService? _bom;           // the in-house compound catalog (materials + labor)
    /// <summary>
    /// Null means no exam has been stored yet. Otherwise it holds the visit id the stored exam
    /// belongs to.
    /// </summary>
    private System.Guid? _perioPersistedForVisit;             // the visit id the stored exam was written for
    private int _nextLineColor;
    private Guid? _completedInvoiceId;   // the committed visit's invoice
    // The session's recording location.
    private readonly Guid? _sessionLocationId;
    // Permission gates, resolved once in the constructor.
    private readonly bool _canCompletePerm;
    private readonly bool _canIssuePerm;
    private readonly bool _canTakePaymentPerm;
    private readonly bool _canLabWritePerm;
    private readonly bool _canReopenPerm;
    // The shared density context; null when constructed without one.
    private readonly DensityContext? _density;
    private readonly LicenseStateHolder? _license;
    private readonly List<ToothChartEntry> _chartEntries;
    private readonly IInvoiceService _invoices;
    private readonly IPaymentService _payments;
    private long _seq;
    /// <summary>
    /// This starts at -1 so it differs from any sequence value, which is never below 0. Until a
    /// save records a sequence here, the chart counts as not persisted.
    /// </summary>
    private long _persistedSeq = -1;
    /// <summary>
    /// This defaults to true, so VAT columns show until the clinic settings say otherwise.
    /// </summary>
    private bool _vatRegistered = true;   // clinic Vat regime — false ⇒ no VAT columns, lines stay tax-free
    private bool _pricesIncludeVat;
    private TaxTreatment _defaultTax;
    // Percent (of subtotal) vs absolute amount.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPercentDiscount))]
    private bool _discountIsPercent = true;
    [ObservableProperty] private string _discountText = "";
    /// <summary>
    /// These are placeholder readouts until Recalc formats the real totals with _money.
    /// </summary>
    [ObservableProperty] private string _discountDisplay = "−€0.00";
    [ObservableProperty] private string _subtotalDisplay = "€0.00";
    [ObservableProperty] private string _exemptDisplay = "€0.00";
    [ObservableProperty] private string _vat8Display = "€0.00";
    [ObservableProperty] private string _vat18Display = "€0.00";
    [ObservableProperty] private string _grandDisplay = "€0.00";
    // Total paid — the cash box; the change-due readout follows every change.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowChange), nameof(ChangeDueDisplay))]
    private PaymentMethod _selectedPaymentMethod;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowChange), nameof(ChangeDueDisplay))]
    private string _payAmount = "";
    /// <summary>
    /// This is the unformatted grand total that the change-due readout compares against the paid
    /// amount.
    /// </summary>
    private decimal _grandAmount;

    // ── Periodontal chart ─────────────────────────────────────────────
    public ObservableCollection<PerioToothViewModel> PerioUpper { get; } = new();
    public ObservableCollection<PerioToothViewModel> PerioLower { get; } = new();
    [ObservableProperty] private string _perioMeanPpd = "0.0";
    [ObservableProperty] private string _perioBop = "0%";
    [ObservableProperty] private string _perioDeep = "0";
    [ObservableProperty] private string _perioMob = "0";
    [ObservableProperty] private string _perioFurc = "0";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOdontogramMode), nameof(ChartSub))]
    private bool _isPerioMode;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPerioDepthMode))]
    private bool _perioBopMode;

    // ── Clinical alerts ───────────────────────────────────────────────
    public ObservableCollection<ClinicalAlertRowViewModel> Alerts { get; } = new();
    [ObservableProperty] private bool _hasAlerts;
    [ObservableProperty] private bool _hasCriticalAlert;

    /// <summary>
    /// In history mode the closed visit's snapshot is shown instead of the live session.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsCurrentMode))] private bool _isHistoryMode;   // 历史记录: render the closed visit's snapshot
    [ObservableProperty] private string _saveStatus = "";
    /// <summary>The pick surface's hint line — names what is armed (the tooth + the
    /// condition), or that a condition is picked and a tooth is next. Empty
    /// when nothing is armed.</summary>
    [ObservableProperty] private string _selectedToothHint = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTreatmentMode))]
    private bool _isExistingMode;      // 保存已有牙体 — pre-visit charting
    [ObservableProperty] private bool _vat8Visible;         // any cart line at 8%?
    [ObservableProperty] private bool _vat18Visible;        // any cart line at 18%?

    /// <summary>The FDI arches of the current dentition.</summary>
    private (int[] Upper, int[] Lower) CurrentArches() => Dentition switch
    {
        DentitionMode.Primary => (PrimaryUpperFdi, PrimaryLowerFdi),
        DentitionMode.Mixed => (MixedUpperFdi, MixedLowerFdi),
        _ => (UpperFdi, LowerFdi),
    };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPermanentDentition), nameof(IsPrimaryDentition),
        nameof(IsMixedDentition), nameof(ChartSub))]
    private DentitionMode _dentition;

    // ── Totals + payment (discount = % or €) ──────────────────────────
    [ObservableProperty] private bool _discountVisible;
    // The plan-flip card; opening it snapshots the tooth and entry it acts on.
    [ObservableProperty] private bool _isPlanFlipOpen;
    private ToothTileViewModel? _planFlipTile;
    private ToothChartEntry? _planFlipEntry;
    private ServiceOption? _planFlipMatch;
    private ToothChartEntry? _autoBillDrawerEntry;
    private ToothTileViewModel? _autoBillDrawerTile;
    [ObservableProperty] private string _planFlipTitle = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanConfirmPlanFlip))] private string _planFlipName = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanConfirmPlanFlip))] private string _planFlipPriceText = "";

    /// <summary>The surface picked on the charting sheet.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SheetSurfaceIsMesial), nameof(SheetSurfaceIsDistal),
        nameof(SheetSurfaceIsBuccal), nameof(SheetSurfaceIsLingual), nameof(SheetSurfaceIsOcclusal))]
    private ToothSurface _sheetSurface = ToothSurface.None;
    [ObservableProperty] private bool _isToothSheetOpen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SheetTitle), nameof(SheetDetail), nameof(SheetHasPlan))]
    private ToothTileViewModel? _sheetTooth;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ZoomText))] private double _zoomFactor = 1.0;

    [ObservableProperty] private string _surfaceReadout = "";

    private long _baselineSeq;
    private string? _bridgeStartFdi;

    private bool _perioBuilding;

    public VisitViewModel(
        IPatientRepository patients,
        IInvoiceService invoices,
        IPaymentService payments,
        IChartRepository chart,
        IVisitDraftService visitDrafts,
        IServiceCatalogQueries serviceCatalog,
        INoteTemplateService noteTemplates,
        IPatientFileService patientFiles,
        IFileOpenService fileOpen,
        IAccessPolicy policy,
        AccessSubject subject,
        AccessScope scope,
        ILocalizationService loc,
        IInvoiceQueries? invoiceQueries = null,
        IClinicSettingsService? clinicSettings = null,
        IFileSaveService? fileSave = null,
        ILabService? labService = null,
        Guid? initialPatientId = null,
        LicenseStateHolder? license = null,
        IInvoiceTemplateService? invoiceTemplate = null,
        IPerioExamService? perioExams = null,
        IMedicalHistoryService? medicalHistory = null,
        IBillOfMaterialsService? bom = null,
        Guid? initialAppointmentId = null,
        Guid? sessionLocationId = null,
        DensityContext? density = null)
    {
        _loc = loc;
        _sessionLocationId = sessionLocationId;
        _license = license;
        _density = density;
        if (_density is not null)
        {
            // Touch mode is derived from the shared density, so it is raised here on every density
            // change.
            _density.Changed += () =>
            {
                OnPropertyChanged(nameof(IsTouchMode));
                RaisePerioTouchMode();
            };
        }
        _invoiceTemplate = invoiceTemplate;
        _perioExams = perioExams;
        _medHistory = medicalHistory;
        _bom = bom;
        _patients = patients;
        _chart = chart;
        _visitDrafts = visitDrafts;
        // The null-forgiving operator only silences the compiler. The field is null when the
        // argument is omitted, so every use needs a null check.
        _invoiceQueries = invoiceQueries!;
        // Same as above: this stays null without a settings service, and LoadAutoBillSettingAsync
        // checks for that before reading it.
        _clinicSettings = clinicSettings!;
        _fileSave = fileSave;
        _labService = labService;
        _invoices = invoices;
        _payments = payments;
        _noteTemplates = noteTemplates;
        _patientFiles = patientFiles;
        _fileOpen = fileOpen;

        // Permissions are read once here. A policy change made after construction is not seen
        // until a new view model is built. Under an expired licence the visit only reads.
        bool Can(string permission) => license?.BlocksWrites != true && policy.Can(subject, permission, scope);
        CanBill = Can("visit.write");
        _canCompletePerm = Can("visit.complete");
        _canIssuePerm = Can("invoice.issue");
        _canTakePaymentPerm = Can("payment.take");
        _canLabWritePerm = Can("lab.write");
        // Reopening a completed visit is gated by the invoice-void permission, not by a visit
        // permission.
        _canReopenPerm = Can("invoice.void");

        _chartEntries = new List<ToothChartEntry>();
        // The sequence starts at the entry count, which is 0 because the list was just created.
        _seq = _chartEntries.Count;
        BuildConditionTools();
        // Projecting the empty entry list gives every tile its blank state. The arches are built
        // from the permanent FDI lists, whatever Dentition holds.
        var states = OdontogramProjection.ProjectDetailed(_chartEntries);
        foreach (var fdi in UpperFdi) UpperTeeth.Add(Tile(fdi, states));
        foreach (var fdi in LowerFdi) LowerTeeth.Add(Tile(fdi, states));
        BuildPerio();
        // This is taken after the tiles and the perio chart are built, so setting up the chart
        // never counts as an unsaved change.
        _baselineSeq = _seq;

        SurfaceReadout = _loc["Visit.surfHint"];
        // The labels are computed from _loc, so they must be raised again when the culture
        // changes.
        _loc.CultureChanged += (_, _) => RaiseLabels();
        // The alerts weigh the carted procedures, so a cart change checks them again.
        Cart.CollectionChanged += (_, _) => RefreshAlerts();

        // These loads start without being awaited and may finish in any order after the
        // constructor returns.
        if (initialPatientId is { } patientId)
            OpenForPatientAsync(patientId, initialAppointmentId);
        else
            LoadPickerAsync(PatientSearchText);
        LoadServicesAsync(serviceCatalog);
        LoadAutoBillSettingAsync();
        // This first recalculation runs with the default VAT settings. LoadAutoBillSettingAsync
        // recalculates again once the clinic settings arrive.
        Recalc();
    }

    /// <summary>Reads the clinic settings: auto-bill toggle, VAT regime, price basis
    /// and the default tax treatment. A failure keeps the defaults.</summary>
    private async Task LoadAutoBillSettingAsync()
    {
        // With no settings service the defaults stay: auto-bill on, VAT-registered, prices without
        // VAT, and the default TaxTreatment value.
        if (_clinicSettings is null) return;
        try
        {
            var settings = await _clinicSettings.GetAsync(CancellationToken.None);
            _autoBillCharted = settings.AutoBillChartedTreatments;
            // Only regime 1 counts as VAT-registered. Any other value turns VAT off, and lines
            // stay tax-free.
            _vatRegistered = settings.VatRegime == 1;
            _pricesIncludeVat = settings.PricesIncludeVat;
            // IsVatEnabled is a computed property, so its change must be raised by hand.
            OnPropertyChanged(nameof(IsVatEnabled));
            // The setting holds a percentage. Only 8 and 18 map to a VAT rate; 0 or any other
            // number falls back to Exempt.
            _defaultTax = settings.DefaultTaxTreatment switch
            {
                8 => TaxTreatment.Reduced8,
                18 => TaxTreatment.Standard18,
                _ => TaxTreatment.Exempt,
            };
            // This recalculates so the totals use the loaded regime, price basis and default tax
            // instead of the constructor's defaults.
            Recalc();
        }
        catch
        {
            // Settings unavailable — keep the defaults.
        }
    }

    public bool IsVatEnabled => _vatRegistered;

    public string PickTitle => _loc["Visit.pickTitle"];
    public string PickHint => _loc["Visit.pickHint"];
    public string PickEmptyLabel => _loc["Visit.pickEmpty"];
    public string PickSearchPlaceholder => _loc["Visit.pickSearch"];

    public string ChangePatientLabel => _loc["Visit.changePatient"];
    [RelayCommand] private async Task ChangePatientAsync()
    {
        // Back to the picker — tear the session down so the old patient's state
        // does not linger, then unlock the picker.
        await AbandonSessionAsync();
        ConfirmMessage = "";
        PlanMessage = "";
        ResetTransientForm();
        IsPatientPicked = false;
        PatientSearchText = "";
        // The search text was just cleared, so the picker is loaded unfiltered. The task is
        // discarded, so the command finishes before the list arrives.
        _ = LoadPickerAsync("");
    }

}
