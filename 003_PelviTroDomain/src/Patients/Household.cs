using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Patients;

/// <summary>A family grouping of patients (patients point at it through HouseholdId).</summary>
public sealed class Household : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public string Name { get; set; } = string.Empty;
}
