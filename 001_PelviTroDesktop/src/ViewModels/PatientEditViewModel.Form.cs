using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// The form's services, load and save, the bill-to company, household and guardian pickers, and the
/// address draft the address members read.
/// </summary>
public partial class PatientEditViewModel
{
    private readonly PatientsViewModel? _host;
    private readonly IPatientRepository _repo = null!;
    private readonly IBillToCompanyService _companies = null!;
    /// <summary>
    /// This is only the default. The constructor replaces it with the service it is given.
    /// </summary>
    private readonly ILocalizationService _loc = LocalizationService.Instance;
    /// <summary>The patient edited; null for a new patient.</summary>
    private readonly Guid? patientId;
    private IReadOnlyList<BillToCompanyRow> _allCompanies = [];

    /// <param name="patientId">The patient to edit, or null for a new one.</param>
    public PatientEditViewModel(PatientsViewModel? host, IPatientRepository repo, IBillToCompanyService companies,
        ILocalizationService loc, Guid? patientId = null) : this(host)
    {
        _host = host;
        _repo = repo;
        _companies = companies;
        _loc = loc;
        this.patientId = patientId;
        // The load starts at once. Await Ready before reading companies, households or the
        // patient's fields. A load failure surfaces when Ready is awaited.
        Ready = LoadAsync();
    }

    /// <summary>The first load (companies, households, the patient's data).</summary>
    public Task Ready { get; } = Task.CompletedTask;
    public bool IsNew => patientId is null;
    /// <summary>Invoked with the patient's id after a save.</summary>
    public Action<Guid>? OnSaved { get; set; }
    public Action? OnCancel { get; set; }

    /// <summary>Allergy presets: none are configured by the clinic settings.</summary>
    private readonly ClinicPresets clinicPresets = new([]);
    private sealed record ClinicPresets(IReadOnlyList<string> AllergyPresets);

    // ---- address draft
    private readonly AddressDraftState addressState = new();
    private bool addrExpanded;
    private static readonly string[] CountryIsoCodes = ["LB", "GR", "CL", "SQ", "DO", "FR", "PT"];
    /// <summary>No narrowed (single-country) era is configured.</summary>
    private bool NarrowEra => false;
    /// <summary>The city pick is a parish only for the countries with parish lists.</summary>
    private bool LookupParish => AddrCountryISO is "FR" or "PT";
    public string? AddrCountryISO => addressState.Draft(patientId).iso;
    public bool ShowHomeAddress => ShowAddressSection && !addrExpanded;
    public bool ShowHomeAddressEdit => ShowAddressSection && addrExpanded;

    /// <summary>
    /// One change of the draft has to refresh every member that reads it. A new address member that
    /// reads the draft must be added to this list, or its binding goes stale.
    /// </summary>
    private void OnAddressStateChanged()
    {
        foreach (var p in new[] { nameof(AddrCountryIndex), nameof(AddrGov), nameof(AddrGovItems), nameof(AddrGovLabelText),
                     nameof(AddrCityLabel), nameof(AddrCityLabelText), nameof(AddrAreaText), nameof(AddrIsLebanon),
                     nameof(AddrCityIsCombo), nameof(StagedRegion), nameof(StagedCity), nameof(HomeAddressLine) })
            OnPropertyChanged(p);
    }

    // ---- names bound by the form
    [ObservableProperty] private string _error = "";
    /// <summary>
    /// Only the two names are required. Save returns early without them. The two hooks below raise
    /// CanSave whenever either name changes.
    /// </summary>
    public bool CanSave => !string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(LastName);
    partial void OnFirstNameChanged(string value) => OnPropertyChanged(nameof(CanSave));
    partial void OnLastNameChanged(string value) => OnPropertyChanged(nameof(CanSave));
    public string SaveText => IsNew ? _loc["PatientForm.save"] : _loc["PatientEdit.save"];
    public string CancelText => _loc["PatientForm.cancel"];

    // ---- bill-to company
    public string CompanyLabel => _loc["PatientForm.company"];
    public string CompanySearchPlaceholder => _loc["PatientForm.companySearch"];
    public string ClearCompanyText => _loc["PatientForm.companyClear"];
    public string CompanyCodeLabel => _loc["PatientForm.companyNui"];
    /// <summary>
    /// This uses the trimmed search text. OnCompanySearchChanged raises it, because it depends on
    /// CompanySearch.
    /// </summary>
    public string CreateCompanyText => string.Format(_loc["PatientForm.companyAdd"], CompanySearch.Trim());
    public ObservableCollection<CompanyOption> CompanyResults { get; } = [];
    public bool HasCompanyResults => CompanyResults.Count > 0;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedCompanyName), nameof(HasCompany))]
    private CompanyOption? _selectedCompany;
    public string SelectedCompanyName => SelectedCompany?.Name ?? _loc["PatientForm.companyNone"];
    public bool HasCompany => SelectedCompany != null;
    [ObservableProperty] private string _companySearch = "";
    [ObservableProperty] private string _newCompanyCode = "";
    /// <summary>A typed name that matches no company offers to add it.</summary>
    public bool IsNewCompany => !string.IsNullOrWhiteSpace(CompanySearch)
        && !_allCompanies.Any(c => string.Equals(c.Name, CompanySearch.Trim(), StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// The results are rebuilt on every change by substring match on the trimmed text. A blank
    /// search leaves them empty.
    /// </summary>
    partial void OnCompanySearchChanged(string value)
    {
        CompanyResults.Clear();
        if (!string.IsNullOrWhiteSpace(value))
            foreach (var c in _allCompanies.Where(c => c.Name.Contains(value.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                CompanyResults.Add(new CompanyOption(c, PickCompany));
        OnPropertyChanged(nameof(HasCompanyResults));
        OnPropertyChanged(nameof(IsNewCompany));
        OnPropertyChanged(nameof(CreateCompanyText));
    }

    /// <summary>
    /// Clearing the search re-runs OnCompanySearchChanged, which empties the results.
    /// </summary>
    private void PickCompany(CompanyOption c)
    {
        SelectedCompany = c;
        CompanySearch = "";
    }

    [RelayCommand] private void ClearCompany() => SelectedCompany = null;

    [RelayCommand]
    private async Task CreateCompany()
    {
        // Checking again stops a name that already exists, ignoring case, from being added twice.
        // A blank code is sent as null.
        if (!IsNewCompany) return;
        var id = await _companies.AddAsync(CompanySearch.Trim(), null!, null!,
            string.IsNullOrWhiteSpace(NewCompanyCode) ? null! : NewCompanyCode);
        // The list is reloaded so the new company is in it. First throws if the returned id is
        // still missing.
        _allCompanies = await _companies.ListAsync();
        NewCompanyCode = "";
        PickCompany(new CompanyOption(_allCompanies.First(c => c.Id == id), PickCompany));
    }

    // ---- household
    public string HouseholdLabel => _loc["Patient.household"];
    public string NewHouseholdPlaceholder => _loc["Patient.householdNew"];
    public string CreateHouseholdText => _loc["Patient.householdCreate"];
    public ObservableCollection<HouseholdOption> Households { get; } = [];
    [ObservableProperty] private HouseholdOption? _selectedHousehold;
    [ObservableProperty] private string _newHouseholdName = "";

    [RelayCommand]
    private async Task CreateHousehold()
    {
        if (string.IsNullOrWhiteSpace(NewHouseholdName)) return;
        // The name is sent as typed, without trimming.
        var id = await _repo.CreateHouseholdAsync(NewHouseholdName);
        await LoadHouseholdsAsync();
        SelectedHousehold = Households.FirstOrDefault(h => h.Id == id);
        NewHouseholdName = "";
    }

    private async Task LoadHouseholdsAsync()
    {
        Households.Clear();
        // The "none" entry, with a null id, is always at index 0. Every reload resets the
        // selection to it, so CreateHousehold selects the new household afterwards.
        Households.Add(new HouseholdOption(null, _loc["Patient.householdNone"]));
        foreach (var h in await _repo.ListHouseholdsAsync()) Households.Add(new HouseholdOption(h.Id, h.Name));
        SelectedHousehold = Households[0];
    }

    // ---- guardian
    public string GuardianLabel => _loc["Patient.guardian"];
    public string GuardianSearchText => _loc["Patient.guardianSearch"];
    public string ClearGuardianText => _loc["Patient.guardianClear"];
    public ObservableCollection<GuardianOption> GuardianResults { get; } = [];
    public bool HasGuardianResults => GuardianResults.Count > 0;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedGuardianName), nameof(HasGuardian))]
    private GuardianOption? _selectedGuardian;
    public string SelectedGuardianName => SelectedGuardian?.Name ?? _loc["Patient.guardianNone"];
    public bool HasGuardian => SelectedGuardian != null;
    [ObservableProperty] private string _guardianSearch = "";

    [RelayCommand]
    private async Task SearchGuardian()
    {
        GuardianResults.Clear();
        if (!string.IsNullOrWhiteSpace(GuardianSearch))
            // The patient edited is not offered as their own guardian.
            foreach (var p in (await _repo.SearchAsync(GuardianSearch.Trim(), 10)).Where(p => p.Id != patientId))
                GuardianResults.Add(new GuardianOption(p.Id, p.FullName, p.Code, PickGuardian));
        OnPropertyChanged(nameof(HasGuardianResults));
    }

    private void PickGuardian(GuardianOption g)
    {
        SelectedGuardian = g;
        GuardianResults.Clear();
        OnPropertyChanged(nameof(HasGuardianResults));
    }

    [RelayCommand] private void ClearGuardian() => SelectedGuardian = null;

    // ---- load / save / cancel
    public async Task LoadAsync()
    {
        // Companies and households must load before the patient's data, because the selections
        // below are looked up in those lists. For a new patient, loading stops after the lists.
        _allCompanies = await _companies.ListAsync();
        await LoadHouseholdsAsync();
        if (patientId is not { } id) return;
        var d = await _repo.GetForEditAsync(id);
        FirstName = d.FirstName;
        LastName = d.LastName;
        Phone = d.Phone ?? "";
        NationalId = d.NationalId ?? "";
        // The date is shown as dd/MM/yyyy, which ParseBirthDate reads back. For example,
        // "05/03/1990" is 5 March 1990, but "5/3/1990" is no date, because dd needs two digits.
        BirthDate = d.BirthDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "";
        Allergies = d.Allergies ?? "";
        AddrStreet = d.AddressStreet;
        AddrAreaCity = d.AddressCity;
        AddrPostal = d.AddressPostalCode;
        // A null company id, or one not in the list, leaves no company selected.
        SelectedCompany = _allCompanies.Where(c => c.Id == d.BillToCompanyId)
            .Select(c => new CompanyOption(c, PickCompany)).FirstOrDefault();
        // A household id not in the list falls back to "none".
        SelectedHousehold = Households.FirstOrDefault(h => h.Id == d.HouseholdId) ?? Households[0];
        // If the guardian is not found, no guardian is shown, and saving then clears the link.
        if (d.GuardianPatientId is { } g && await _repo.GetAsync(g) is { } guardian)
            SelectedGuardian = new GuardianOption(guardian.Id, guardian.FullName, guardian.Code, PickGuardian);
    }

    [RelayCommand]
    private async Task Save()
    {
        if (!CanSave) return;
        // An unreadable birth date is saved as no date rather than blocking the save.
        var input = new CreatePatientInput(FirstName, LastName, Phone, NationalId, ParseBirthDate(BirthDate), Allergies,
            SelectedCompany?.Id, SelectedHousehold?.Id, SelectedGuardian?.Id, AddrStreet, AddrAreaCity,
            AddrPostal);
        try
        {
            // A new patient is created and gets its id. An existing patient is updated with the
            // same input. On any failure, the message goes to Error, and neither the host reload
            // nor OnSaved runs.
            var id = patientId ?? await _repo.CreateAsync(input);
            if (patientId is not null) await _repo.UpdateAsync(id, input);
            Error = "";
            if (_host != null) await _host.LoadAsync();
            OnSaved?.Invoke(id);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
    }

    [RelayCommand] private void Cancel() => OnCancel?.Invoke();

    /// <summary>Reads dd/mm/yyyy (as shown) or yyyy-mm-dd; anything else is no date.</summary>
    private static DateOnly? ParseBirthDate(string text) =>
        DateOnly.TryParseExact(text.Trim(), ["dd/MM/yyyy", "yyyy-MM-dd"], CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;
}

/// <summary>A bill-to company the search offers; picking it selects it.</summary>
public sealed partial class CompanyOption(BillToCompanyRow row, Action<CompanyOption> onPick)
{
    public Guid Id => row.Id;
    public string Name => row.Name;
    [RelayCommand] private void Pick() => onPick(this);
    /// <summary>
    /// This shows "name · fiscal number", or just the name when there is no fiscal number.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(row.FiscalNumber) ? row.Name : row.Name + " · " + row.FiscalNumber;
}

/// <summary>A household of the combo; a null id is "none".</summary>
public sealed record HouseholdOption(Guid? Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>A patient the guardian search offers; picking it makes them the guardian.</summary>
public sealed partial class GuardianOption(Guid id, string name, string code, Action<GuardianOption> onPick)
{
    public Guid Id => id;
    public string Name => name;
    [RelayCommand] private void Pick() => onPick(this);
    public override string ToString() => name + " · " + code;
}
