namespace PelviTro.Domain.Patients;

/// <summary>A structured home address: country code plus the region/city references of its pick lists.</summary>
public sealed record PatientAddress(string Country, string? GovernorateOrDistrictRef, string? CityRef, string? AreaCity);
