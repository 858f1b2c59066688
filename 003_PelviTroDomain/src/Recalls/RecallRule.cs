using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Recalls;

/// <summary>A clinic-configurable re-care interval (e.g. "6-month hygiene", "annual review").</summary>
public sealed class RecallRule : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>Months between visits for the patient to be due again under this rule.</summary>
    public int IntervalMonths { get; set; }

    /// <summary>
    /// Setting this false keeps the row, so PatientRecall.RuleId values that point at it still
    /// resolve.
    /// </summary>
    public bool Active { get; set; } = true;
}
