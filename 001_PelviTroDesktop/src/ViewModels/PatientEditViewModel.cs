using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Domain.Patients;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// Add / edit patient form modal: first/last, phone, national ID, birth date (dd/mm/yyyy), allergies,
/// and the home-address fields (country + governorate/city + area) via the shared <see cref="GeoRefData"/>.
/// </summary>
public partial class PatientEditViewModel(PatientsViewModel? host) : ObservableObject
{
    /// <summary>
    /// Picks the new or edit title, then always appends TermSuffix.
    /// </summary>
    public string Title => (IsNew ? UiStrings.NewPatientTitle : UiStrings.EditPatientTitle) + UiStrings.TermSuffix;

    [ObservableProperty] private string firstName = "";
    public string FirstLabel => UiStrings.FirstNameLabel;

    [ObservableProperty] private string lastName = "";
    public string LastLabel => UiStrings.LastNameLabel;

    [ObservableProperty] private string phone = "";
    public string PhoneLabel => UiStrings.PhoneLabel;

    [ObservableProperty] private string nationalId = "";
    public string NationalIdLabel => UiStrings.NationalIdLabel;

    [ObservableProperty] private string birthDate = "";     // display dd/mm/yyyy
    public string BirthDateLabel => UiStrings.BirthDateLabel;

    [ObservableProperty] private string allergies = "";
    public string AllergiesLabel => UiStrings.AllergiesLabel;
    public IReadOnlyList<string> AllergyPresets => clinicPresets.AllergyPresets;

    // ───── Home address — cascading country → governorate / (Lebanon) district / city → area.

    /// <summary>Address header "+ Add" (new-patient modal) / "Edit" (EDIT modal).</summary>
    public string AddrEditLabel => UiStrings.Tr(IsNew ? "+ Add" : "Edit", IsNew ? "+ إضافة" : "تعديل");
    /// <summary>Only the EDIT modal carries the home address; the new-patient modal keeps its minimal set.</summary>
    public bool ShowAddressSection => !IsNew;
    public string AddrCountryLabel => UiStrings.CountryLabel;
    public string AddrGovLabel => UiStrings.GovernorateLabel;
    /// <summary>
    /// A null country is passed as "", and the label also varies with NarrowEra.
    /// </summary>
    public string AddrCityLabel => GeoRefData.CityFieldLabel(AddrCountryISO ?? "", NarrowEra);
    public string AddrAreaLabel => UiStrings.AreaCityLabel;

    /// <summary>
    /// Written as a bare field in several places, which skips the generated change notification for
    /// AddrGov.
    /// </summary>
    [ObservableProperty] private string? addrGov;           // selected governorate id

    /// <summary>Governorate combo items: {Id,Name i18n} — full list for Lebanon, the static list otherwise.</summary>
    public IReadOnlyList<object> AddrGovItems => GeoRef.Governorates(AddrCountryISO, NarrowEra);

    /// <summary>Display string "area، city، Governorate، Country" for this patient; empty until the patient loads.</summary>
    public string HomeAddressLine { get => addressState.Draft(patientId).line; }

    public string AddrGovLabelText
    {
        get
        {
            // A null ISO becomes "", so it takes the non-Lebanon branch.
            var iso = AddrCountryISO ?? "";
            var s = addressState.Draft(patientId);
            var gov = iso == "LB"
                ? (s.gov0 is null ? null : GeoRefData.Governorates.FirstOrDefault(g => g.Id == s.gov0))
                : (s.legacyRegion is null ? null : GeoRefData.NonLebanonGovs(iso).FirstOrDefault(g => g.Id == s.legacyRegion));
            // No matching governorate or region gives an empty string rather than null.
            return gov is null ? "" : GeoRefData.Tr(gov.Name);
        }
    }

    public string AddrCityLabelText
    {
        get
        {
            var iso = AddrCountryISO ?? "";
            var s = addressState.Draft(patientId);
            var dist = iso == "LB" ? GeoRefData.Districts.FirstOrDefault(d => d.Id == s.dist0) : null;
            var suburb = iso == "LB" ? GeoRefData.Suburbs.FirstOrDefault(c => c.Id == s.suburb0) : null;
            // Parish names are looked up only for the regions "fr-pa" and "pt-lis" when a legacy
            // city is set.
            var legacy = iso != "LB" && (s.legacyRegion == "fr-pa" || s.legacyRegion == "pt-lis") && s.legacyCity is { } lc
                ? GeoRefData.ParishCities(s.legacyRegion).FirstOrDefault(c => c.Key == lc) : null;
            // The first non-null value wins: suburb name, raw suburb id, district name, raw
            // district id, parish name, raw legacy city. An id missing from the tables therefore
            // shows as raw text.
            var city = (suburb?.Name ?? s.suburb0 ?? dist?.Name ?? s.dist0 ?? legacy?.Name ?? s.legacyCity);
            return city is { Length: > 0 } ? GeoRefData.Tr(city) : "";
        }
    }

    public string AddrAreaText => addressState.Draft(patientId).area ?? "";


    /// <summary>Open the home-address group for inline editing; edits stage until the modal save.</summary>
    [RelayCommand] private void BeginAddr()
    {
        // Keeps the new-patient modal from expanding the address group.
        if (!ShowAddressSection) return;
        addrExpanded = true;
        OnPropertyChanged(nameof(ShowHomeAddress));
        OnPropertyChanged(nameof(ShowHomeAddressEdit));
    }

    /// <summary>Seed the drafted state from the persisted address (area prefilled from the legacy neighbourhood
    /// field so it isn't dropped).</summary>
    private void LoadAddress(PatientAddress a, string? legacyNeighbourhood = null)
    {
        // AreaCity falls back to the legacy neighbourhood when it is null.
        var c = ToCategoricalState(a.Country, a.GovernorateOrDistrictRef, a.CityRef, a.AreaCity ?? legacyNeighbourhood);
        addressState.SetDraft(patientId, (a.Country, c.governorate, c.legacyRegion, c.legacyCity ?? c.dist0));
        addrGov = addressState.Draft(patientId).gov0;
        OnAddressStateChanged();
    }

    /// <summary>Map a stored address triplet onto the categorical pick shape used by the draft state.</summary>
    private static (string? dist0, string? governorate, string? legacyRegion, string? legacyCity) ToCategoricalState(string iso, string? ref1, string? ref2, string? area)
    {
        // Maps a city ref to its parent node id; an unknown id gives null.
        static string? Parent(string id) => GeoRefData.Lb.TryGetValue(id, out var n) ? n.Parent : null;   // City ref → District(Suburb) id
        // Only countries with static pick lists get one; all others stay null.
        GeoRefData.GeoPick[]? isoGovs = iso switch
        {
            "GR" => GeoRefData.GrGovs, "CL" => GeoRefData.ClGovs, "SQ" => GeoRefData.CountryEnd("SQ"),
            "DO" => GeoRefData.CountryEnd("DO"), "FR" => GeoRefData.PaGovs, "PT" => GeoRefData.ParishCities("pt-lis")
            , _ => null,
        };
        // Lebanon takes the district from the city ref's parent and the governorate from ref1, and
        // drops the area. Listed countries keep ref1 only if it matches a Key. FR and PT put ref2,
        // not the area, in the last slot. Any other country keeps ref1 unchecked.
        return iso switch
        {
            "LB" => (Parent(ref2 ?? ""), ref1, null, null),
            "GR" or "CL" or "SQ" or "DO" => (null, null, ref1 is { } k && isoGovs?.Any(g => g.Key == k) == true ? k : null, area),
            "FR" or "PT" => (null, null, ref1 is { } k && isoGovs?.Any(g => g.Key == k) == true ? k : null, ref2),
            _ => (null, null, ref1, area),
        };
    }

    /// <summary>Country combo index: setting it stages the country and resets everything downstream,
    /// then rebinds the governorate list.</summary>
    public int AddrCountryIndex
    {
        get
        {
            var iso = AddrCountryISO ?? "";
            // NarrowEra always maps to index 0; an ISO not in CountryIsoCodes also gives 0 because
            // IndexOf returns -1.
            var ix = NarrowEra ? 0 : Array.IndexOf(CountryIsoCodes, iso);
            return ix < 0 ? 0 : ix;
        }
        set
        {
                // NarrowEra forces "LB", and an out-of-range index also falls back to "LB".
                var iso = NarrowEra ? "LB" : (value >= 0 && value < CountryIsoCodes.Length ? CountryIsoCodes[value] : "LB");
                // Changing the country clears every staged pick below it, including the area.
                addressState.SetDraft(patientId, (iso, null, null, null));
                addrGov = null;
                // These members are computed from the draft, so each one needs an explicit
                // notification.
                OnPropertyChanged(nameof(AddrCountryIndex));
                OnPropertyChanged(nameof(AddrGovLabel));
                OnPropertyChanged(nameof(AddrCityLabel));
                OnPropertyChanged(nameof(AddrCityIsCombo));
                OnPropertyChanged(nameof(AddrGovItems));
        }
    }

    // ──────────────────────── the cascade under the combos ────────────────────────

    /// <summary>Lebanon (full cascade) vs others (static Governorate + free-text City).</summary>
    public bool AddrIsLebanon => (AddrCountryISO ?? "LB") is "LB" or null or "";
    /// <summary>Lebanon City is a combo; other countries use a free-text box.</summary>
    public bool AddrCityIsCombo => AddrIsLebanon;
    public string AddrHouseLabel => UiStrings.HouseLabel;
    public string AddressStreetLabel => UiStrings.StreetLabel;
    public string AddrPostalLabel => UiStrings.PostalLabel;

    [ObservableProperty] private string? addrHouse;
    [ObservableProperty] private string? addrStreet;
    [ObservableProperty] private string? addrAreaCity;
    [ObservableProperty] private string? addrPostal;
    [ObservableProperty] private int addrGovIndex;

    /// <summary>Draft staging for the Region combo (bound to SelectedItem).</summary>
    public object? StagedRegion
    {
        get
        {
            var s = addressState.Draft(patientId);
            // Tries the lookup that fits the country first. If that finds nothing, it retries by
            // gov0 when set, else by legacy region.
            return (s.iso == "LB" ? (object?)GeoRefData.Governorates.FirstOrDefault(g => g.Id == s.gov0)
                : s.legacyRegion is null ? null : GeoRefData.NonLebanonGovs(s.iso).FirstOrDefault(g => g.Id == s.legacyRegion))
                ?? (s.gov0 is not null ? GeoRefData.Governorates.FirstOrDefault(g => g.Id == s.gov0)
                    : s.legacyRegion is null ? null : GeoRefData.NonLebanonGovs(s.iso).FirstOrDefault(g => g.Id == s.legacyRegion));
        }
        set
        {
            var iso = AddrCountryISO ?? "LB";
            // A pick goes to the governorate slot for Lebanon and the region slot otherwise; a
            // null or non-pick value clears both.
            if (value is GeoRefData.GeoPick p)
                addressState.SetDraft(patientId, iso == "LB" ? (iso, p.Id, null, null) : (iso, null, p.Id, null));
            else
                addressState.SetDraft(patientId, iso == "LB" ? (iso, null, null, null) : (iso, null, null, null));
            addrGov = value is GeoRefData.GeoPick q ? q.Id : null;
            OnAddressStateChanged();
        }
    }

    /// <summary>Draft staging: District under Governorate (Lebanon) / parish under region (static country).</summary>
    public object? StagedCity
    {
        get
        {
            var s = addressState.Draft(patientId);
            return s.iso == "LB" ? (GeoRefData.Districts.FirstOrDefault(d => d.Id == s.dist0) as object)
                : s.legacyRegion is null ? null : GeoRefData.ParishCities(s.legacyRegion).FirstOrDefault(c => c.Key == s.legacyCity);
        }
        set
        {
            var iso = AddrCountryISO ?? "LB";
            // When LookupParish is false, any value clears every staged pick below the country,
            // the region included.
            if (!LookupParish)
            {
                addressState.SetDraft(patientId, (iso, null, null, null));
            }
            else switch (value)
            {
                // Canton matches by Id, while FrGroup and PaLocalité match by Key; Parent fills
                // the governorate slot for a Canton and the region slot for the other two.
                case GeoRefData.Canton c:
                    addressState.SetDraft(patientId, (iso, c.Parent, null, c.Id)); break;
                case GeoRefData.FrGroup c:
                    addressState.SetDraft(patientId, (iso, null, c.Parent, c.Key)); break;
                case GeoRefData.PaLocalité c:
                    addressState.SetDraft(patientId, (iso, null, c.Parent, c.Key)); break;
                // Unrecognised types reset the draft to the country alone.
                default:
                    addressState.SetDraft(patientId, (iso, null, null, null)); break;
            }
            // Runs after every write so the dependent labels refresh.
            OnAddressStateChanged();
        }
    }
}
