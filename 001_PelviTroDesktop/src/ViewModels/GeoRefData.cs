namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// The address pick lists PatientEditViewModel reads. No pick-list data ships with the program, so
/// every table is empty and the address stays free text (street, city).
/// </summary>
public static class GeoRefData
{
    /// <summary>One pick-list entry; <see cref="Parent"/> is the id of the entry above it.</summary>
    public sealed record GeoPick(string Id, string Key, string Name, string? Parent = null);
    public sealed record Canton(string Id, string Parent);
    public sealed record FrGroup(string Key, string Parent);
    public sealed record PaLocalité(string Key, string Parent);

    public static readonly GeoPick[] Governorates = [];
    public static readonly GeoPick[] Districts = [];
    public static readonly GeoPick[] Suburbs = [];
    public static readonly GeoPick[] GrGovs = [];
    public static readonly GeoPick[] ClGovs = [];
    public static readonly GeoPick[] PaGovs = [];
    /// <summary>Every Lebanese node by id.</summary>
    public static readonly IReadOnlyDictionary<string, GeoPick> Lb = new Dictionary<string, GeoPick>();

    public static GeoPick[] CountryEnd(string iso) => [];
    public static GeoPick[] ParishCities(string? region) => [];

    public static GeoPick[] NonLebanonGovs(string? iso) => iso switch
    {
        "GR" => GrGovs, "CL" => ClGovs, "FR" => PaGovs, _ => CountryEnd(iso ?? ""),
    };

    /// <summary>The label of the city field: a district for Lebanon, a city elsewhere.</summary>
    public static string CityFieldLabel(string iso, bool narrowEra) =>
        narrowEra || iso is "" or "LB" ? UiStrings.Tr("District", "Rrethi") : UiStrings.AreaCityLabel;

    /// <summary>Names are stored as shown.</summary>
    public static string Tr(string name) => name;
}

/// <summary>The governorate combo's items for a country.</summary>
public static class GeoRef
{
    public static IReadOnlyList<object> Governorates(string? iso, bool narrowEra) =>
        (narrowEra || iso is null or "" or "LB" ? GeoRefData.Governorates : GeoRefData.NonLebanonGovs(iso)).Cast<object>().ToList();
}

/// <summary>The staged (unsaved) address picks of the form; a new patient stages under a null id.</summary>
public sealed class AddressDraftState
{
    private readonly Dictionary<Guid, AddressDraft> _drafts = new();
    private AddressDraft _new = AddressDraft.Empty;

    public AddressDraft Draft(Guid? patientId) =>
        patientId is { } id ? _drafts.GetValueOrDefault(id, AddressDraft.Empty) : _new;

    /// <summary>
    /// Stages (country, governorate, region, city): for Lebanon the governorate and the city as its
    /// district; elsewhere the region and the city.
    /// </summary>
    public void SetDraft(Guid? patientId, (string? iso, string? governorate, string? region, string? city) v)
    {
        var d = v.iso == "LB"
            ? new AddressDraft(v.iso, v.governorate, v.city, null, null, null, null)
            : new AddressDraft(v.iso, null, null, null, v.region, v.city, null);
        if (patientId is { } id) _drafts[id] = d;
        else _new = d;
    }
}

/// <summary>One staged address; <see cref="line"/> reads it as "area, city, region, country".</summary>
public sealed record AddressDraft(string? iso, string? gov0, string? dist0, string? suburb0,
    string? legacyRegion, string? legacyCity, string? area)
{
    public static readonly AddressDraft Empty = new(null, null, null, null, null, null, null);

    public string line => string.Join(", ", new[] { area, suburb0 ?? dist0 ?? legacyCity, gov0 ?? legacyRegion, iso }
        .Where(s => !string.IsNullOrEmpty(s)));
}
