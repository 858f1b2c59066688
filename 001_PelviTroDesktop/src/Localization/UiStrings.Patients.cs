using PelviTro.Desktop.Localization;

namespace PelviTro.Desktop;

/// <summary>The patient form's labels (PatientEditViewModel), from the localization service.</summary>
public static partial class UiStrings
{
    /// <summary>
    /// Reads the text on every access, so after a culture change a binding that re-reads a label
    /// gets the new language.
    /// </summary>
    private static string L(string key) => LocalizationService.Instance[key];

    public static string NewPatientTitle => L("PatientForm.title");
    public static string EditPatientTitle => L("PatientEdit.title");
    /// <summary>Nothing is appended to the form title.</summary>
    public static string TermSuffix => "";
    public static string FirstNameLabel => L("PatientForm.first");
    public static string LastNameLabel => L("PatientForm.last");
    public static string PhoneLabel => L("PatientForm.phone");
    public static string NationalIdLabel => L("PatientForm.nid");
    public static string BirthDateLabel => L("PatientForm.dob");
    public static string AllergiesLabel => L("PatientForm.allergies");
    public static string StreetLabel => L("PatientForm.addressStreet");
    public static string AreaCityLabel => L("PatientForm.addressCity");
    public static string PostalLabel => L("PatientForm.addressPostal");
    /// <summary>
    /// These three pass literal English and Albanian texts to Tr, not a localization key.
    /// </summary>
    public static string CountryLabel => Tr("Country", "Shteti");
    public static string GovernorateLabel => Tr("Region", "Rajoni");
    public static string HouseLabel => Tr("House no.", "Nr. i shtëpisë");
}
