using System.Globalization;
using System.Text.Json;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Charting;
using PelviTro.Domain.Prescriptions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>The visit session: patient, chart, cart, payment, completion, draft and perio chart.</summary>
public partial class VisitViewModel
{
    private Guid? _visitId;
    private ToothTileViewModel? _selectedTile;
    private PelviTro.Domain.Patients.MedicalHistory? _history;
    /// <summary>
    /// Money text is parsed and zoom, perio and discount figures are shown in invariant culture,
    /// whatever the UI language.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ── Permissions, modes and readouts ───────────────────────────────
    /// <summary>visit.write, and a licence that isn't expired: the chart, cart and perio chart can be edited.</summary>
    public bool CanBill { get; }
    /// <summary>
    /// Without a density service the view counts as not touch.
    /// </summary>
    public bool IsTouchMode => _density?.IsTouch ?? false;
    /// <summary>A perio cell tap toggles bleeding instead of stepping the depth.</summary>
    public bool PerioTapTogglesBop => PerioBopMode;
    public bool IsPercentDiscount => DiscountIsPercent;
    public bool IsOdontogramMode => !IsPerioMode;
    public bool IsPerioDepthMode => !PerioBopMode;
    public bool IsCurrentMode => !IsHistoryMode;
    public bool IsTreatmentMode => !IsExistingMode;
    public bool IsPermanentDentition => Dentition == DentitionMode.Permanent;
    public bool IsPrimaryDentition => Dentition == DentitionMode.Primary;
    public bool IsMixedDentition => Dentition == DentitionMode.Mixed;
    public string ChartSub => IsPerioMode ? _loc["Visit.perioSub"] : Dentition switch
    {
        DentitionMode.Primary => _loc["Visit.chartSub.primary"],
        DentitionMode.Mixed => _loc["Visit.chartSub.mixed"],
        _ => _loc["Visit.chartSub"],
    };
    public bool SheetSurfaceIsMesial => SheetSurface.HasFlag(ToothSurface.Mesial);
    public bool SheetSurfaceIsDistal => SheetSurface.HasFlag(ToothSurface.Distal);
    public bool SheetSurfaceIsBuccal => SheetSurface.HasFlag(ToothSurface.Buccal);
    public bool SheetSurfaceIsLingual => SheetSurface.HasFlag(ToothSurface.Lingual);
    public bool SheetSurfaceIsOcclusal => SheetSurface.HasFlag(ToothSurface.Occlusal);
    public string SheetTitle => SheetTooth is null ? "" : string.Format(_loc["Visit.tooth.header"], SheetTooth.Fdi);
    public ToothDetailViewModel? SheetDetail => SheetTooth?.Detail;
    public bool SheetHasPlan => SheetTooth?.HasPlan ?? false;
    public string ZoomText => ZoomFactor.ToString("0%", Inv);
    /// <summary>
    /// A null parse fails "&gt;= 0", so blank or unreadable price text keeps the confirm disabled.
    /// </summary>
    public bool CanConfirmPlanFlip => !string.IsNullOrWhiteSpace(PlanFlipName) && ParseMoney(PlanFlipPriceText) is >= 0;
    /// <summary>
    /// ParseMoney accepts a leading sign, so the "&gt;= 0" test is what keeps negative prices out
    /// of the cart.
    /// </summary>
    public bool CanAddProcedure => CanBill && !IsCompleted && ParseMoney(PriceText) is >= 0
        && (SelectedService is not null || !string.IsNullOrWhiteSpace(ManualProcedureName));
    /// <summary>
    /// A tooth-scoped service with no tile selected blocks adding and shows the hint instead.
    /// </summary>
    public bool ShowToothScopeHint => SelectedService is { ToothScoped: true } && _selectedTile is null;
    public bool CanEditCart => CanBill && !IsCompleted;
    /// <summary>
    /// Entries with a sequence above _persistedSeq are the unsaved ones and the only ones that undo
    /// may take back.
    /// </summary>
    public bool CanUndoChart => !IsCompleted && _chartEntries.Any(e => e.Sequence > _persistedSeq);
    public bool CanReopen => IsCompleted && _canReopenPerm;
    public bool CanWriteRx => IsCompleted && OnWritePrescription is not null;
    public bool IsFileViewerOpen => SelectedFileViewer is not null;
    /// <summary>
    /// A null parse compares false, so unreadable text shows no change. For example, a total of
    /// 45.00 with 50 typed in cash shows 5.00 change.
    /// </summary>
    public bool ShowChange => SelectedPaymentMethod == PaymentMethod.Cash && ParseMoney(PayAmount) > _grandAmount;
    /// <summary>
    /// This is never negative; unreadable text counts as 0.
    /// </summary>
    public string ChangeDueDisplay => _money.Format(Math.Max(0m, (ParseMoney(PayAmount) ?? 0m) - _grandAmount));

    [ObservableProperty] private string _confirmMessage = "";
    [ObservableProperty] private string _planMessage = "";

    /// <summary>Opens the prescription form for the visit's patient (wired by the host).</summary>
    public Action<Guid>? OnWritePrescription { get; set; }

    [RelayCommand] private void WriteRx() => OnWritePrescription?.Invoke(_patientId);

    /// <summary>
    /// A comma is read as the decimal point, so "12,50" gives 12.50. Blank or unreadable text gives
    /// null.
    /// </summary>
    private static decimal? ParseMoney(string? text)
        => decimal.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Number, Inv, out var v) ? v : null;

    /// <summary>
    /// The empty name makes every binding read its property again.
    /// </summary>
    private void RaiseLabels() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// Each tooth and each of its site cells re-reads the touch flag.
    /// </summary>
    private void RaisePerioTouchMode()
    {
        foreach (var t in PerioUpper.Concat(PerioLower))
        {
            t.RaiseTouchMode();
            foreach (var c in t.Buccal.Concat(t.Lingual)) c.RaiseTouchMode();
        }
    }

    partial void OnIsPatientPickedChanged(bool value) => OnPropertyChanged(nameof(CanAddProcedure));
    partial void OnManualProcedureNameChanged(string value) => OnPropertyChanged(nameof(ShowToothScopeHint));
    partial void OnDiscountIsPercentChanged(bool value) => Recalc();
    partial void OnIsPerioModeChanged(bool value) => RecalcPerio();
    partial void OnPerioBopModeChanged(bool value) => OnPropertyChanged(nameof(PerioTapTogglesBop));
    partial void OnDentitionChanged(DentitionMode value) => BuildArches();
    partial void OnIsHistoryModeChanged(bool value) => RefreshTiles();

    [RelayCommand] private void SetPermanentDentition() => Dentition = DentitionMode.Permanent;
    [RelayCommand] private void SetPrimaryDentition() => Dentition = DentitionMode.Primary;
    [RelayCommand] private void SetMixedDentition() => Dentition = DentitionMode.Mixed;
    [RelayCommand] private void SetExistingMode() => IsExistingMode = true;
    [RelayCommand] private void SetTreatmentMode() => IsExistingMode = false;
    [RelayCommand] private void ShowChart() => IsPerioMode = false;
    [RelayCommand] private void ShowPerio() => IsPerioMode = true;
    [RelayCommand] private void ShowHistory() => IsHistoryMode = true;
    [RelayCommand] private void ShowCurrent() => IsHistoryMode = false;
    [RelayCommand] private void SetPerioDepthMode() => PerioBopMode = false;
    [RelayCommand] private void SetPerioBopMode() => PerioBopMode = true;
    [RelayCommand] private void ToggleDiscountKind() => DiscountIsPercent = !DiscountIsPercent;
    /// <summary>
    /// Zoom moves in 0.1 steps within 0.6 to 1.6; ZoomText rounds to whole percent, so 1.1 shows as
    /// 110%.
    /// </summary>
    [RelayCommand] private void ZoomIn() => ZoomFactor = Math.Min(1.6, ZoomFactor + 0.1);
    [RelayCommand] private void ZoomOut() => ZoomFactor = Math.Max(0.6, ZoomFactor - 0.1);
    [RelayCommand] private void ToggleTemplatePicker() => IsTemplatePickerOpen = !IsTemplatePickerOpen;
    [RelayCommand] private void CloseFileViewer() => SelectedFileViewer = null;

    // ── Patient ───────────────────────────────────────────────────────
    private async Task LoadPickerAsync(string query)
    {
        try
        {
            // A blank query is sent as null; at most 50 rows come back.
            var rows = await _patients.SearchAsync(string.IsNullOrWhiteSpace(query) ? null : query, 50);
            PatientResults.Clear();
            // The open is not awaited; the pick callback returns at once.
            foreach (var p in rows) PatientResults.Add(new PatientPickViewModel(p, pick => _ = OpenForPatientAsync(pick.Id, null)));
            IsPickerEmpty = PatientResults.Count == 0;
        }
        catch
        {
            // A failed search shows as an empty list.
            IsPickerEmpty = true;
        }
    }

    /// <summary>Opens (or resumes) the patient's visit: draft, chart, files, templates.</summary>
    public async Task OpenForPatientAsync(Guid patientId, Guid? appointmentId)
    {
        var p = await _patients.GetAsync(patientId);
        // An unknown patient leaves the current session untouched.
        if (p is null) return;
        _patientId = patientId;
        PatientName = p.FullName;
        PatientMeta = p.Code + (string.IsNullOrWhiteSpace(p.Phone) ? "" : " · " + p.Phone);
        PatientAllergies = string.IsNullOrWhiteSpace(p.Allergies) ? null : p.Allergies;
        BalanceChip = p.Balance > 0 ? _money.Format(p.Balance) + " " + _loc["Visit.balance"] : "";
        // Red flags from the medical history (conditions, medications, allergies), as the profile shows them.
        _history = _medHistory is not null && await _medHistory.GetAsync(patientId) is { } history
            ? PatientProfileViewModel.ToDomain(history) : null;
        RefreshAlerts();
        // The visit id is ensured before charting, so new entries carry it.
        _visitId = await _visitDrafts.EnsureOpenAsync(patientId, appointmentId, _sessionLocationId);

        _chartEntries.Clear();
        _chartEntries.AddRange(await _chart.GetForPatientAsync(patientId));
        // Everything loaded counts as persisted. For example, sequences 0 to 7 give _seq 8 and
        // _persistedSeq 7; an empty chart gives 0 and -1.
        _seq = _chartEntries.Count == 0 ? 0 : _chartEntries.Max(e => e.Sequence) + 1;
        _persistedSeq = _seq - 1;

        var draft = await _visitDrafts.GetOpenAsync(patientId);
        // A resumed draft keeps the baseline from when its visit began; a stored 0 counts as
        // unset. History mode shows only entries below this value.
        _baselineSeq = draft is { BaselineSeq: > 0 } ? draft.BaselineSeq : _seq;
        Cart.Clear();
        Notes = draft?.Notes ?? "";
        if (draft is not null)
        {
            // The tax is stored as an int and cast back to TaxTreatment.
            foreach (var l in draft.Cart) Cart.Add(NewLine(l.Label, l.Price, (TaxTreatment)l.Tax, l.Qty, l.Teeth,
                l.ToothTag, l.IsLab, l.SentToLab, l.ServiceCatalogItemId, l.ChartSeq));
            DiscountIsPercent = draft.DiscountKind == DiscountKind.Percent;
            // A zero discount shows as a blank field.
            DiscountText = draft.DiscountValue == 0 ? "" : draft.DiscountValue.ToString(Inv);
        }
        // The perio grid is rebuilt even without a draft, so the previous patient's values are
        // cleared.
        RestorePerio(draft?.PerioJson);
        IsCompleted = false;
        InvoiceNumber = null;
        IsPatientPicked = true;
        // RefreshTiles also re-weighs the alerts, now that the chart and cart are loaded.
        RefreshTiles();
        Recalc();
        await LoadFilesAsync();
        await LoadTemplatesAsync();
    }

    /// <summary>The medical history's alerts, weighed against each procedure planned on the chart or in the cart.</summary>
    private void RefreshAlerts()
    {
        // With nothing planned, the history is still evaluated once against PlannedProcedure.None;
        // Distinct drops alerts repeated across procedures. Allergy text alone sets both flags
        // below, even with no alert rows.
        Alerts.Clear();
        if (_history is not null)
            foreach (var alert in PlannedProcedures().DefaultIfEmpty(PlannedProcedure.None)
                         .SelectMany(p => MedicalAlertEngine.Evaluate(_history, PatientAllergies, p, null)).Distinct())
                Alerts.Add(new ClinicalAlertRowViewModel(alert));
        HasAlerts = PatientAllergies is not null || Alerts.Count > 0;
        HasCriticalAlert = PatientAllergies is not null || Alerts.Any(a => a.IsCritical);
    }

    /// <summary>The chart's standing plan and the cart's lines, each by its charted treatment or its service's category.</summary>
    private IEnumerable<PlannedProcedure> PlannedProcedures()
        => OdontogramProjection.ProjectDetailed(_chartEntries).Values.SelectMany(t => t.Planned)
            .Concat(_chartEntries.Where(e => Cart.Any(l => l.ChartSeq == e.Sequence)))
            .Select(e => e.Condition switch
            {
                ToothCondition.Extracted => PlannedProcedure.Extraction,
                ToothCondition.Implant => PlannedProcedure.Implant,
                _ => PlannedProcedure.Restorative,
            })
            .Concat(Cart.Select(l => _allServices.FirstOrDefault(s => s.Id == l.ServiceCatalogItemId)?.Category switch
            {
                "Surgery" => PlannedProcedure.Surgery,
                "Implant" => PlannedProcedure.Implant,
                "Perio" => PlannedProcedure.Scaling,
                _ => PlannedProcedure.None,
            }))
            .Distinct();

    /// <summary>
    /// Resets to the same state as a chart with no entries: _seq 0 and _persistedSeq -1, matching
    /// OpenForPatientAsync on an empty chart.
    /// </summary>
    private Task AbandonSessionAsync()
    {
        _patientId = Guid.Empty;
        _visitId = null;
        _chartEntries.Clear();
        _seq = 0;
        _persistedSeq = -1;
        _baselineSeq = 0;
        _selectedTile = null;
        Cart.Clear();
        Notes = "";
        FileGroups.Clear();
        HasFiles = false;
        PatientName = "—";
        PatientMeta = "";
        BalanceChip = "";
        PatientAllergies = null;
        _history = null;
        Alerts.Clear();
        HasAlerts = false;
        HasCriticalAlert = false;
        IsCompleted = false;
        InvoiceNumber = null;
        RestorePerio(null);
        RefreshTiles();
        Recalc();
        return Task.CompletedTask;
    }

    /// <summary>
    /// QtyText returns to "1", the quantity AddProcedure falls back to.
    /// </summary>
    private void ResetTransientForm()
    {
        SelectedService = null;
        ManualProcedureName = "";
        PriceText = "";
        QtyText = "1";
        DiscountText = "";
        PayAmount = "";
        SaveStatus = "";
        IsToothSheetOpen = false;
        IsPlanFlipOpen = false;
        IsTemplatePickerOpen = false;
        SelectedFileViewer = null;
    }

    // ── Services & cart ───────────────────────────────────────────────
    private async Task LoadServicesAsync(IServiceCatalogQueries catalog)
    {
        try
        {
            // Only active services are listed; a failed load leaves an empty catalog.
            var rows = await catalog.ListAsync(activeOnly: true);
            _allServices = rows.Select(r => new ServiceOption(r.Name, r.Price, (TaxTreatment)r.Tax, r.Category, r.Id, r.ToothScoped)).ToList();
        }
        catch
        {
            _allServices = new();
        }
        IsCatalogEmpty = _allServices.Count == 0;
        Categories.Clear();
        // The chip with the empty key shows all services.
        Categories.Add(new CategoryChipViewModel("", _loc["Visit.cat.all"], c => SelectedCategory = c));
        // Services without a category get no chip of their own and appear only under "all".
        foreach (var cat in _allServices.Select(s => s.Category).Where(c => c.Length > 0).Distinct())
            Categories.Add(new CategoryChipViewModel(cat, cat, c => SelectedCategory = c));
        ApplyCategory("");
        // Cart categories map to procedures only once the services are known, so the alerts are
        // weighed again here.
        RefreshAlerts();
    }

    private void ApplyCategory(string key)
    {
        foreach (var c in Categories) c.IsOn = c.Key == key;
        Services.Clear();
        foreach (var s in _allServices.Where(s => key.Length == 0 || s.Category == key)) Services.Add(s);
    }

    [RelayCommand]
    private void AddProcedure()
    {
        // The command has no CanExecute, so the same rule is checked here.
        if (!CanAddProcedure) return;
        if (ShowToothScopeHint)
        {
            ConfirmMessage = _loc["Visit.toothScopeHint"];
            return;
        }
        // A zero, negative or unreadable quantity becomes 1.
        var qty = int.TryParse(QtyText, out var q) && q > 0 ? q : 1;
        var name = SelectedService?.Name ?? ManualProcedureName.Trim();
        // With no tile selected, the line carries no tooth and no tag.
        var teeth = _selectedTile?.Fdi ?? "";
        // CanAddProcedure already required a price of at least 0, so the parse can't be null here.
        Cart.Add(NewLine(name, ParseMoney(PriceText)!.Value, SelectedService?.Tax ?? _defaultTax, qty, teeth,
            teeth.Length > 0 ? string.Format(_loc["Visit.toothTag"], teeth) : "", false, false, SelectedService?.Id, null));
        SelectedService = null;
        ManualProcedureName = "";
        PriceText = "";
        QtyText = "1";
        Recalc();
    }

    /// <summary>
    /// Line colours cycle through LineColors; with N colours, line N+1 reuses the first.
    /// </summary>
    private CartLineViewModel NewLine(string label, decimal price, TaxTreatment tax, int qty, string teeth,
        string toothTag, bool isLab, bool sentToLab, Guid? serviceId, long? chartSeq)
        => new(label, price, tax, RemoveLine, qty, teeth, toothTag, Recalc, !IsCompleted,
            LineColors[_nextLineColor++ % LineColors.Length], isLab, SendLineToLab, sentToLab, _canLabWritePerm, serviceId, chartSeq);

    private void RemoveLine(CartLineViewModel line)
    {
        Cart.Remove(line);
        Recalc();
    }

    private Discount CurrentDiscount()
    {
        // An unreadable discount counts as 0.
        var value = ParseMoney(DiscountText) ?? 0m;
        return new Discount(DiscountIsPercent ? DiscountKind.Percent : DiscountKind.Amount, value);
    }

    /// <summary>
    /// When the clinic isn't VAT-registered, every line is treated as exempt.
    /// </summary>
    private TaxTreatment EffectiveTax(TaxTreatment tax) => _vatRegistered ? tax : TaxTreatment.Exempt;

    /// <summary>Totals through the domain's cart maths; an out-of-range discount counts as none.</summary>
    private void Recalc()
    {
        var lines = Cart.Select(l => new CartLine(l.Price, l.Qty, EffectiveTax(l.Tax))).ToList();
        var mode = _pricesIncludeVat ? PricingMode.IncludesVat : PricingMode.ExcludesVat;
        CartTotals totals;
        // CartCalculator throws ArgumentOutOfRangeException for a discount it refuses; the totals
        // then show no discount, while the typed text stays.
        try { totals = CartCalculator.Compute(lines, CurrentDiscount(), mode); }
        catch (ArgumentOutOfRangeException) { totals = CartCalculator.Compute(lines, Discount.None, mode); }
        // The exempt figure is summed from the lines' own LineTotal, not from CartCalculator.
        var exempt = Cart.Where(l => EffectiveTax(l.Tax) == TaxTreatment.Exempt).Sum(l => l.LineTotal);
        SubtotalDisplay = _money.Format(totals.Net);
        DiscountDisplay = "−" + _money.Format(totals.Discount);
        DiscountVisible = totals.Discount > 0;
        ExemptDisplay = _money.Format(exempt);
        Vat8Display = _money.Format(totals.Vat8);
        Vat18Display = _money.Format(totals.Vat18);
        // A VAT row shows when any line has that rate, even if its amount rounds to 0.
        Vat8Visible = Cart.Any(l => EffectiveTax(l.Tax) == TaxTreatment.Reduced8);
        Vat18Visible = Cart.Any(l => EffectiveTax(l.Tax) == TaxTreatment.Standard18);
        _grandAmount = totals.Grand;
        GrandDisplay = _money.Format(totals.Grand);
        // These read _grandAmount or the cart, which just changed.
        OnPropertyChanged(nameof(ShowChange));
        OnPropertyChanged(nameof(ChangeDueDisplay));
        OnPropertyChanged(nameof(CanUndoChart));
    }

    // ── Odontogram ────────────────────────────────────────────────────
    internal static string CondKey(ToothCondition c)
    {
        // The enum name's first letter is lowered, so RootCanal gives "Visit.cond.rootCanal".
        var n = c.ToString();
        return "Visit.cond." + char.ToLowerInvariant(n[0]) + n[1..];
    }

    private void BuildConditionTools()
    {
        // The select tool has no condition, paints white through ColorFor's default, and is armed
        // at start.
        SelectTool = new ConditionToolViewModel(null, _loc["Visit.tool.select"],
            new SolidColorBrush(ToothTileViewModel.ColorFor(null)), OnToolArmed) { IsArmed = true };
        ConditionTools.Add(SelectTool);
        AddConditionGroup("Visit.condgroup.diag", [ToothCondition.Caries, ToothCondition.Fracture, ToothCondition.Wear,
            ToothCondition.Watch, ToothCondition.Impacted, ToothCondition.Missing], null);
        AddConditionGroup("Visit.condgroup.resto", [ToothCondition.Filling, ToothCondition.Sealant, ToothCondition.Veneer], null);
        AddConditionGroup("Visit.condgroup.endo", [ToothCondition.RootCanal, ToothCondition.PostAndCore], null);
        AddConditionGroup("Visit.condgroup.pros", [ToothCondition.Crown, ToothCondition.Bridge, ToothCondition.Pontic,
            ToothCondition.Implant, ToothCondition.Denture], null);
        AddConditionGroup("Visit.condgroup.surg", [ToothCondition.ToExtract, ToothCondition.Extracted,
            ToothCondition.RetainedRoot], null);
    }

    private void OnToolArmed(ConditionToolViewModel tool)
    {
        // Exactly one tool is armed at a time.
        foreach (var t in ConditionTools) t.IsArmed = ReferenceEquals(t, tool);
        _armedCondition = tool.Condition;
        // Arming any tool drops a bridge whose first tooth was already picked.
        _bridgeStartFdi = null;
        SelectedToothHint = tool.Condition is { } c ? _loc[CondKey(c)] : "";
    }

    private ToothTileViewModel Tile(int fdi, IReadOnlyDictionary<string, ToothProjection> states)
    {
        var key = fdi.ToString(Inv);
        // Tiles and projection states are keyed by the same invariant FDI string.
        return new ToothTileViewModel(key, states.GetValueOrDefault(key), OnToothClicked, _loc);
    }

    private void BuildArches()
    {
        // New tile objects are made, so the selection is cleared.
        var states = OdontogramProjection.ProjectDetailed(VisibleEntries());
        var (upper, lower) = CurrentArches();
        UpperTeeth.Clear();
        LowerTeeth.Clear();
        foreach (var fdi in upper) UpperTeeth.Add(Tile(fdi, states));
        foreach (var fdi in lower) LowerTeeth.Add(Tile(fdi, states));
        _selectedTile = null;
    }

    /// <summary>History mode shows only what stood before this visit.</summary>
    private IEnumerable<ToothChartEntry> VisibleEntries()
        => IsHistoryMode ? _chartEntries.Where(e => e.Sequence < _baselineSeq) : _chartEntries;

    private void RefreshTiles()
    {
        var states = OdontogramProjection.ProjectDetailed(VisibleEntries());
        // Updates the existing tiles in place, so the selection stays.
        foreach (var t in UpperTeeth.Concat(LowerTeeth)) t.Apply(states.GetValueOrDefault(t.Fdi));
        RefreshAlerts();
        OnPropertyChanged(nameof(CanUndoChart));
        OnPropertyChanged(nameof(SheetDetail));
        OnPropertyChanged(nameof(SheetHasPlan));
    }

    private void OnToothClicked(ToothTileViewModel tile)
    {
        if (_selectedTile is not null) _selectedTile.IsSelected = false;
        _selectedTile = tile;
        tile.IsSelected = true;
        OnPropertyChanged(nameof(ShowToothScopeHint));
        // With no armed tool, no billing right, a completed visit or the history view, a click
        // only opens the tooth sheet.
        if (_armedCondition is not { } cond || !CanBill || IsCompleted || IsHistoryMode)
        {
            SheetTooth = tile;
            IsToothSheetOpen = true;
            return;
        }
        if (cond == ToothCondition.Bridge)
        {
            ChartBridge(tile);
            return;
        }
        // Whole-tooth conditions ignore surfaces; the surfaces are reset after each charting
        // either way.
        ChartCondition(tile, cond, ToothConditions.IsWhole(cond) ? ToothSurface.None : SheetSurface);
        SheetSurface = ToothSurface.None;
    }

    /// <summary>Existing mode and findings go to the record; a treatment is billed when auto-bill
    /// is on, otherwise it joins the treatment plan.</summary>
    private ToothChartEntry ChartCondition(ToothTileViewModel tile, ToothCondition cond, ToothSurface surfaces,
        Guid? span = null)
    {
        var billable = !IsExistingMode && ToothConditions.IsBillableTreatment(cond);
        // Existing mode and non-billable conditions go to Existing. A billable treatment goes to
        // Completed when auto-bill is on, otherwise to Planned.
        var layer = !billable ? ChartLayer.Existing : _autoBillCharted ? ChartLayer.Completed : ChartLayer.Planned;
        var entry = Append(tile.Fdi, cond, layer, surfaces, span);
        if (layer == ChartLayer.Completed) AutoBill(tile, entry);
        SurfaceReadout = surfaces == ToothSurface.None ? _loc[CondKey(cond)]
            : string.Format(_loc["Visit.surfLine"], tile.Fdi, SurfaceLetters(surfaces));
        RefreshTiles();
        return entry;
    }

    private ToothChartEntry Append(string fdi, ToothCondition cond, ChartLayer layer, ToothSurface surfaces, Guid? span)
    {
        // _seq++ gives each entry a unique, rising sequence, which undo, persistence and cart
        // lines rely on.
        var entry = new ToothChartEntry(fdi, cond, layer, surfaces, DateTimeOffset.UtcNow, _seq++, span)
        {
            PatientId = _patientId,
            VisitId = _visitId,
        };
        _chartEntries.Add(entry);
        return entry;
    }

    private void ChartBridge(ToothTileViewModel tile)
    {
        // A bridge takes two clicks; the first click only remembers the start.
        if (_bridgeStartFdi is null)
        {
            _bridgeStartFdi = tile.Fdi;
            PlanMessage = string.Format(_loc["Visit.bridgeStart"], tile.Fdi);
            return;
        }
        // The arch is the one holding the start; an end tooth on the other arch is not found there
        // and gives -1.
        var arch = UpperTeeth.Any(t => t.Fdi == _bridgeStartFdi) ? UpperTeeth : LowerTeeth;
        var a = arch.ToList().FindIndex(t => t.Fdi == _bridgeStartFdi);
        var b = arch.ToList().FindIndex(t => t.Fdi == tile.Fdi);
        // The start is kept for the message before being cleared.
        var start = _bridgeStartFdi;
        _bridgeStartFdi = null;
        // An end on the same tooth or on the other arch is refused; the start is cleared either
        // way, so the next click begins a new bridge.
        if (a < 0 || b < 0 || a == b)
        {
            PlanMessage = _loc["Visit.bridgeInvalid"];
            return;
        }
        var span = Guid.NewGuid();
        // For example, indexes 2 and 5 give Bridge on 2 and 5 and Pontic on 3 and 4, four teeth
        // sharing one span id.
        var (lo, hi) = (Math.Min(a, b), Math.Max(a, b));
        for (var i = lo; i <= hi; i++)
            ChartCondition(arch[i], i == lo || i == hi ? ToothCondition.Bridge : ToothCondition.Pontic, ToothSurface.None, span);
        PlanMessage = string.Format(_loc["Visit.bridgeDone"], hi - lo + 1, start, tile.Fdi);
    }

    /// <summary>
    /// Letters come in the fixed order M D B L O, so Mesial with Occlusal gives "MO".
    /// </summary>
    private static string SurfaceLetters(ToothSurface s)
        => string.Concat(new[] { (ToothSurface.Mesial, "M"), (ToothSurface.Distal, "D"), (ToothSurface.Buccal, "B"),
            (ToothSurface.Lingual, "L"), (ToothSurface.Occlusal, "O") }.Where(x => s.HasFlag(x.Item1)).Select(x => x.Item2));

    [RelayCommand]
    private void ToggleSurface(string letter)
    {
        var flag = letter switch
        {
            "M" => ToothSurface.Mesial, "D" => ToothSurface.Distal, "B" => ToothSurface.Buccal,
            "L" => ToothSurface.Lingual, "O" => ToothSurface.Occlusal, _ => ToothSurface.None,
        };
        // XOR toggles the surface; an unknown letter flips None, which changes nothing.
        SheetSurface ^= flag;
    }

    [RelayCommand] private void CloseSheet() => IsToothSheetOpen = false;

    /// <summary>The catalog service named like the condition, if any.</summary>
    private ServiceOption? MatchService(ToothCondition cond)
    {
        // The first service whose name holds the translated label or the enum name, ignoring case;
        // catalog order decides between several.
        var label = _loc[CondKey(cond)];
        return _allServices.FirstOrDefault(s => s.Name.Contains(label, StringComparison.OrdinalIgnoreCase)
            || s.Name.Contains(cond.ToString(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lines charted with these conditions are flagged as lab lines.
    /// </summary>
    private static bool IsLabCondition(ToothCondition c) => c is ToothCondition.Crown or ToothCondition.Bridge
        or ToothCondition.Pontic or ToothCondition.Veneer or ToothCondition.Denture or ToothCondition.Implant;

    /// <summary>Bills a completed entry from its catalog match, or asks for name and price.</summary>
    private void AutoBill(ToothTileViewModel tile, ToothChartEntry entry)
    {
        // With a catalog match the entry is billed at its catalog price; otherwise the drawer
        // opens with the condition's name and a blank price.
        if (MatchService(entry.Condition) is { } s)
        {
            AddChartLine(entry, s.Name, s.Price, s.Tax, s.Id);
            return;
        }
        // A set drawer entry marks that the entry is already completed and only needs a cart line.
        _autoBillDrawerEntry = entry;
        _autoBillDrawerTile = tile;
        OpenPlanFlip(tile, entry, null);
    }

    private void AddChartLine(ToothChartEntry entry, string name, decimal price, TaxTreatment tax, Guid? serviceId)
    {
        Cart.Add(NewLine(name, price, tax, 1, entry.Fdi, string.Format(_loc["Visit.toothTag"], entry.Fdi),
            IsLabCondition(entry.Condition), false, serviceId, entry.Sequence));
        Recalc();
    }

    private void OpenPlanFlip(ToothTileViewModel tile, ToothChartEntry entry, ServiceOption? match)
    {
        _planFlipTile = tile;
        _planFlipEntry = entry;
        _planFlipMatch = match;
        PlanFlipTitle = string.Format(_loc["Visit.planFlipTitle"], tile.Fdi);
        PlanFlipName = match?.Name ?? _loc[CondKey(entry.Condition)];
        PlanFlipPriceText = match?.Price.ToString("0.00", Inv) ?? "";
        IsPlanFlipOpen = true;
    }

    /// <summary>The sheet's "complete &amp; bill" on a tooth with a planned treatment.</summary>
    [RelayCommand]
    private void FlipPlan()
    {
        // Only the newest planned entry of the tooth is flipped.
        if (!CanEditCart || SheetTooth?.State is not { Planned.Count: > 0 } state) return;
        // Null means that confirming records the completion as well.
        _autoBillDrawerEntry = null;
        var planned = state.Planned[^1];
        OpenPlanFlip(SheetTooth, planned, MatchService(planned.Condition));
        IsToothSheetOpen = false;
    }

    [RelayCommand]
    private void ConfirmPlanFlip()
    {
        if (!CanConfirmPlanFlip || _planFlipEntry is null || _planFlipTile is null) return;
        // CanConfirmPlanFlip already required a price of at least 0, so this can't be null.
        var price = ParseMoney(PlanFlipPriceText)!.Value;
        var tax = _planFlipMatch?.Tax ?? _defaultTax;
        // On the auto-bill path only a cart line is added, with no service id.
        if (_autoBillDrawerEntry is { } billed)
            AddChartLine(billed, PlanFlipName.Trim(), price, tax, null);
        else
        {
            // The plan is cleared and the treatment recorded as completed.
            var p = _planFlipEntry;
            // The None entry takes a lower sequence than the completed one, so a first undo
            // removes the completion and its cart line, and a second undo removes the clearing.
            Append(p.Fdi, ToothCondition.None, ChartLayer.Planned, ToothSurface.None, null);
            var done = Append(p.Fdi, p.Condition, ChartLayer.Completed, p.Surfaces, p.SpanGroup);
            AddChartLine(done, PlanFlipName.Trim(), price, tax, _planFlipMatch?.Id);
        }
        // This also clears the drawer state, so the next confirm starts fresh.
        CancelPlanFlip();
        RefreshTiles();
    }

    [RelayCommand]
    private void CancelPlanFlip()
    {
        IsPlanFlipOpen = false;
        _planFlipEntry = null;
        _planFlipTile = null;
        _planFlipMatch = null;
        _autoBillDrawerEntry = null;
        _autoBillDrawerTile = null;
    }

    /// <summary>Takes back the newest unsaved chart entry and the cart line it billed.</summary>
    [RelayCommand]
    private void UndoChart()
    {
        if (!CanUndoChart) return;
        // CanUndoChart proved an unsaved entry exists; saved entries are never undone here.
        var last = _chartEntries.Where(e => e.Sequence > _persistedSeq).MaxBy(e => e.Sequence)!;
        _chartEntries.Remove(last);
        // The matches are copied with ToList before the cart is changed.
        foreach (var line in Cart.Where(l => l.ChartSeq == last.Sequence).ToList()) Cart.Remove(line);
        Recalc();
        RefreshTiles();
    }

    // ── Save, complete, reopen ────────────────────────────────────────
    private VisitDraftData DraftData()
    {
        // The parsed discount is stored, so unreadable text is saved as 0.
        var d = CurrentDiscount();
        return new VisitDraftData(Notes,
            Cart.Select(l => new VisitCartLineData(l.Label, l.Price, l.Qty, (int)l.Tax, l.Teeth, l.ToothTag, l.IsLab,
                l.IsSentToLab, l.ServiceCatalogItemId, l.ChartSeq)).ToList(),
            _baselineSeq, PerioJson(), d.Kind, d.Value);
    }

    /// <summary>Writes the new chart entries and the draft (notes, cart, discount, perio).</summary>
    private async Task PersistAsync()
    {
        // Entries are written in sequence order, and _persistedSeq advances after each one, so
        // after a failure a retry carries on from the first unwritten entry.
        foreach (var e in _chartEntries.Where(e => e.Sequence > _persistedSeq).OrderBy(e => e.Sequence).ToList())
        {
            // Entries charted before the visit id existed receive it here.
            e.VisitId ??= _visitId;
            await _chart.AppendAsync(e);
            _persistedSeq = e.Sequence;
        }
        await _visitDrafts.SaveAsync(_patientId, DraftData());
        OnPropertyChanged(nameof(CanUndoChart));
    }

    [RelayCommand]
    private async Task SaveVisitAsync()
    {
        if (!IsPatientPicked || !CanEditCart) return;
        try
        {
            await PersistAsync();
            SaveStatus = _loc["Visit.saved"];
        }
        catch
        {
            SaveStatus = _loc["Visit.saveFailed"];
        }
    }

    /// <summary>Saves the visit, issues the invoice, takes the payment (the amount typed, capped at
    /// the total; blank pays the total), consumes the materials and closes the draft.</summary>
    [RelayCommand]
    private async Task CompleteVisitAsync()
    {
        // Completing needs a cart with at least one line and both the complete and issue rights.
        if (!IsPatientPicked || IsCompleted || Cart.Count == 0 || !_canCompletePerm || !_canIssuePerm) return;
        try
        {
            // The chart, draft and perio exam are stored before the invoice is issued.
            await PersistAsync();
            await SavePerioExamAsync();
            var lines = Cart.Select(l => new InvoiceLineInput(
                string.IsNullOrEmpty(l.Teeth) ? l.Label : $"{l.Label} ({l.Teeth})", l.Price, l.Qty, l.Tax)).ToList();
            _issuedInvoice = await _invoices.IssueAsync(_patientId, lines, CurrentDiscount(), _sessionLocationId);
            _completedInvoiceId = _issuedInvoice.Id;
            // For example, a total of 120 with 150 typed pays 120, with 50 typed pays 50, and with
            // a blank field pays 120.
            var paid = ParseMoney(PayAmount) is { } typed ? Math.Min(typed, _issuedInvoice.Grand) : _issuedInvoice.Grand;
            // A zero or negative amount, or no payment right, leaves the invoice issued but
            // unpaid.
            if (paid > 0 && _canTakePaymentPerm)
                await _payments.PayAsync(_issuedInvoice.Id, paid, SelectedPaymentMethod);
            // Only lines with a catalog service consume materials, by their quantity.
            if (_bom is not null && _visitId is { } visitId)
            {
                var used = Cart.Where(l => l.ServiceCatalogItemId is not null)
                    .Select(l => new BomServiceQty(l.ServiceCatalogItemId!.Value, l.Qty)).ToList();
                if (used.Count > 0)
                {
                    var r = await _bom.ConsumeForVisitAsync(visitId, _patientId, _issuedInvoice.ProviderId, used);
                    // A shortage is only reported; it does not stop completion.
                    if (r.HasShortages) PlanMessage = string.Format(_loc["Visit.stockShort"], string.Join(", ", r.ShortMaterials));
                }
            }
            await _visitDrafts.CompleteAsync(_patientId, _issuedInvoice.Id);
            InvoiceNumber = _issuedInvoice.Number;
            IsCompleted = true;
            ConfirmMessage = _loc["Visit.saved"] + " · " + _issuedInvoice.Number;
        }
        catch
        {
            // Any failed step shows this one message, and IsCompleted is not set here.
            ConfirmMessage = _loc["Visit.saveFailed"];
        }
    }

    [RelayCommand]
    private async Task ReopenAsync()
    {
        if (!CanReopen) return;
        try
        {
            await _visitDrafts.ReopenAsync(_patientId);
            // The whole session is reloaded from the reopened draft.
            await OpenForPatientAsync(_patientId, null);
            ConfirmMessage = _loc["Visit.reopened"];
        }
        catch
        {
            ConfirmMessage = _loc["Visit.reopenFailed"];
        }
    }

    // ── Lab, templates, files ─────────────────────────────────────────
    private async void SendLineToLab(CartLineViewModel line)
    {
        // Without a lab service the line is not sent and nothing is shown.
        if (_labService is null) return;
        try
        {
            var description = string.IsNullOrEmpty(line.Teeth) ? line.Label : $"{line.Label} ({line.Teeth})";
            await _labService.CreateAsync(_patientId, description);
            // The line is marked as sent only after the lab order was created.
            line.MarkSentToLab();
            ConfirmMessage = string.Format(_loc["Visit.sentToLab"], line.Label);
        }
        catch
        {
            ConfirmMessage = _loc["Visit.saveFailed"];
        }
    }

    private async Task LoadTemplatesAsync()
    {
        try
        {
            var list = await _noteTemplates.ListAsync();
            TemplatePicks.Clear();
            foreach (var t in list)
                TemplatePicks.Add(new TemplatePickViewModel(t, _loc.Culture == "sq", InsertTemplate));
        }
        catch
        {
            // No templates: the picker stays empty.
        }
    }

    private void InsertTemplate(TemplatePickViewModel t)
    {
        // A template goes on a new line after the existing notes, with their trailing whitespace
        // trimmed.
        Notes = string.IsNullOrWhiteSpace(Notes) ? t.Body : Notes.TrimEnd() + Environment.NewLine + t.Body;
        IsTemplatePickerOpen = false;
    }

    private async Task LoadFilesAsync()
    {
        FileGroups.Clear();
        try
        {
            var files = await _patientFiles.ListAsync(_patientId);
            // Files are grouped by visit, the group with the newest file first; files with no
            // visit share one group.
            foreach (var g in files.GroupBy(f => f.VisitId).OrderByDescending(g => g.Max(f => f.AddedAt)))
            {
                // Only the current visit's group is labelled as today; the group with no visit
                // never matches.
                var header = g.Key is not null && g.Key == _visitId ? _loc["Visit.filesToday"]
                    : string.Format(_loc["Visit.filesVisit"], _loc.ShortDate(g.Max(f => f.AddedAt).LocalDateTime));
                FileGroups.Add(new VisitFileGroupViewModel(header,
                    g.Select(f => new PatientFileRowViewModel(f, _loc, s => ConfirmMessage = s, OpenFileViewer))));
            }
        }
        catch
        {
            // Files unavailable: the panel stays empty.
        }
        HasFiles = FileGroups.Count > 0;
    }

    /// <summary>Attaches a picked file to the patient, this visit and the selected tooth.</summary>
    [RelayCommand]
    private async Task AttachFileAsync()
    {
        if (!IsPatientPicked || !CanBill) return;
        var picked = await _fileOpen.OpenAsync("Files", ["png", "jpg", "jpeg", "pdf"]);
        if (picked is null) return;
        // The file is tied to the selected tooth when there is one.
        await _patientFiles.AttachAsync(_patientId, picked.Name, picked.Bytes, _visitId, _selectedTile?.Fdi);
        await LoadFilesAsync();
    }

    private void OpenFileViewer(PatientFileItem item)
    {
        var vm = new PatientFileViewerViewModel(item, _loc, _patientFiles, CanBill, LoadFilesAsync);
        vm.OnClose = () => SelectedFileViewer = null;
        SelectedFileViewer = vm;
    }

    // ── Periodontal chart ─────────────────────────────────────────────
    private void BuildPerio()
    {
        // The flag stops each new cell from recalculating; a single RecalcPerio runs at the end.
        _perioBuilding = true;
        PerioUpper.Clear();
        PerioLower.Clear();
        foreach (var fdi in UpperFdi) PerioUpper.Add(PerioTooth(fdi));
        foreach (var fdi in LowerFdi) PerioLower.Add(PerioTooth(fdi));
        _perioBuilding = false;
        RecalcPerio();
    }

    private PerioToothViewModel PerioTooth(int fdi)
    {
        // Every site starts at depth 0, which counts as not probed, with no bleeding.
        PerioSiteCellViewModel Cell(string site) => new(site, 0, false, OnPerioChanged, this);
        // Unit digits 6 to 8 are molars, so 36 is a molar and 35 is not.
        var molar = fdi % 10 >= 6;
        return new PerioToothViewModel(fdi.ToString(Inv), [Cell("DB"), Cell("B"), Cell("MB")],
            [Cell("DL"), Cell("L"), Cell("ML")], molar, OnPerioChanged, CanBill, this);
    }

    private void OnPerioChanged()
    {
        if (_perioBuilding) return;
        RecalcPerio();
    }

    /// <summary>Stats over the probed sites (a depth of 0 is not probed).</summary>
    private void RecalcPerio()
    {
        var teeth = PerioUpper.Concat(PerioLower).ToList();
        // Sites at depth 0 are left out, so unprobed teeth don't lower the mean.
        var stats = ProbedStats(teeth.SelectMany(t => t.Buccal.Concat(t.Lingual)).Select(c => new PerioSite(c.Ppd, c.Bop)));
        PerioMeanPpd = stats.MeanPpd.ToString("0.0", Inv);
        PerioBop = stats.BopPercent.ToString("0", Inv) + "%";
        PerioDeep = stats.DeepSites.ToString(Inv);
        PerioMob = teeth.Count(t => t.Mobility > 0).ToString(Inv);
        PerioFurc = teeth.Count(t => t.Furcation > 0).ToString(Inv);
        foreach (var t in teeth) t.RaiseCal();
    }

    /// <summary>The perio figures over the probed sites; the profile's printout of a stored exam uses them too.</summary>
    internal static PerioStats ProbedStats(IEnumerable<PerioSite> sites)
        => PerioCalculator.Stats(sites.Where(s => s.Ppd > 0).ToList());

    /// <summary>
    /// Bleeding alone, with no depth, recession, mobility or furcation, does not count as data.
    /// </summary>
    private bool HasPerioData => PerioUpper.Concat(PerioLower)
        .Any(t => t.Recession > 0 || t.Mobility > 0 || t.Furcation > 0 || t.Buccal.Concat(t.Lingual).Any(c => c.Ppd > 0));

    /// <summary>The chart as JSON: FDI → sites, bleeding, recession, mobility, furcation; null when empty.</summary>
    private string? PerioJson()
        => !HasPerioData ? null : JsonSerializer.Serialize(PerioUpper.Concat(PerioLower).ToDictionary(t => t.Fdi,
            t => new PerioToothSnap(t.Buccal.Select(c => c.Ppd).ToArray(), t.Lingual.Select(c => c.Ppd).ToArray(),
                t.Buccal.Select(c => c.Bop).ToArray(), t.Lingual.Select(c => c.Bop).ToArray(),
                t.Recession, t.Mobility, t.Furcation)));

    private void RestorePerio(string? json)
    {
        // The grid is always rebuilt first, so values left from an earlier chart are cleared.
        BuildPerio();
        if (string.IsNullOrWhiteSpace(json)) return;
        var snaps = JsonSerializer.Deserialize<Dictionary<string, PerioToothSnap>>(json);
        if (snaps is null) return;
        _perioBuilding = true;
        foreach (var t in PerioUpper.Concat(PerioLower))
        {
            // Teeth missing from the snapshot stay blank.
            if (!snaps.TryGetValue(t.Fdi, out var s)) continue;
            // Only as many sites as both sides hold are copied.
            for (var i = 0; i < t.Buccal.Count && i < s.B.Length; i++) { t.Buccal[i].Ppd = s.B[i]; t.Buccal[i].Bop = s.BopB[i]; }
            for (var i = 0; i < t.Lingual.Count && i < s.L.Length; i++) { t.Lingual[i].Ppd = s.L[i]; t.Lingual[i].Bop = s.BopL[i]; }
            t.Recession = s.Rec;
            t.Mobility = s.Mob;
            t.Furcation = s.Furc;
        }
        _perioBuilding = false;
        RecalcPerio();
    }

    /// <summary>Stores the perio chart as an exam, once per visit.</summary>
    private async Task SavePerioExamAsync()
    {
        // Nothing is saved without an exam service or with an empty chart, and a second save for
        // the same visit id is skipped.
        if (_perioExams is null || PerioJson() is not { } json || _perioPersistedForVisit == _visitId) return;
        await _perioExams.SaveAsync(_patientId, json, _visitId);
        _perioPersistedForVisit = _visitId;
    }
}
