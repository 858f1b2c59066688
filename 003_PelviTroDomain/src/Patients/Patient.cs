using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Patients;

/// <summary>A clinic's patient: identity, contact, links to household/guardian/bill-to company.</summary>
public sealed class Patient : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    /// <summary>Clinic-unique code, see <see cref="PatientCode"/>.</summary>
    public string Code { get; set; } = string.Empty;

    public string FirstName { get; set; } = string.Empty;

    public string LastName { get; set; } = string.Empty;

    /// <summary>Display name, computed from the name parts; never stored.</summary>
    public string FullName => $"{FirstName} {LastName}".Trim();

    /// <summary>Folded "Last First" key for search; rebuilt by <see cref="RefreshSearchKey"/>.</summary>
    public string NameSearchKey { get; set; } = string.Empty;

    public Gender Gender { get; set; }

    public DateOnly? DateOfBirth { get; set; }

    public string Phone { get; set; } = string.Empty;

    public string? Email { get; set; }

    public string? NationalId { get; set; }

    /// <summary>Free-text allergy list, matched by AllergyMatch.</summary>
    public string? Allergies { get; set; }

    public string? Notes { get; set; }

    /// <summary>Opening balance carried in (demo and imported data).</summary>
    public decimal Balance { get; set; }

    public DateOnly? LastVisit { get; set; }

    public PatientStatus Status { get; set; }

    public Guid? BillToCompanyId { get; set; }

    public Guid? HouseholdId { get; set; }

    /// <summary>The patient who pays for this one (a child's parent), if any.</summary>
    public Guid? GuardianPatientId { get; set; }

    public string? AddressStreet { get; set; }

    public string? AddressCity { get; set; }

    public string? AddressPostalCode { get; set; }

    /// <summary>Rebuilds <see cref="NameSearchKey"/> from the current name parts.</summary>
    public void RefreshSearchKey() => NameSearchKey = SearchKey.Fold(LastName + " " + FirstName);

    /// <summary>Upper-case first letters of first and last name, e.g. "AK".</summary>
    public string Initials()
    {
        var first = FirstName.Trim();
        var last = LastName.Trim();
        var s = (first.Length > 0 ? first[..1] : "") + (last.Length > 0 ? last[..1] : "");
        return s.ToUpperInvariant();
    }
}
