using PelviTro.Domain.Common;

namespace PelviTro.Domain.Tenancy;

/// <summary>
/// A product tier in the platform catalogue — one row per plan. The platform sits at the
/// ROOT of the clinic-scoped model (owned by the platform admin, NOT a clinic), so
/// <see cref="Plan"/> deliberately does NOT implement <see cref="IClinicOwned"/> (compare
/// <see cref="Location"/>, which rides the ordinary clinic sync). <see cref="Entity.Id"/> is
/// its <b>stable GUID key</b> — never renumbered after release; the human-readable name is
/// carried by the UNIQUE <see cref="Key"/> slug, not the row id. <see cref="Key"/> and
/// <see cref="DisplayName"/> use constructor-style initializers both as a NOT-NULL guard and
/// as the required-field markers.
/// </summary>
public sealed class Plan : Entity
{
    /// <summary>
    /// The stable machine name (e.g. <c>solo</c>/<c>premium</c>/<c>platinum</c>), UNIQUE
    /// across plans; required (NOT NULL).
    /// </summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>The human-readable name shown in the catalogue; required (NOT NULL).</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// The CSV of module keys this plan INCLUDES. Empty by convention means no entitlement
    /// yet (required, NOT NULL).
    /// </summary>
    public string IncludedModules { get; set; } = string.Empty;

    /// <summary>The list price. Must be ≥ 0 (a CHECK guard rejects a negative price).</summary>
    public decimal MonthlyPrice { get; set; }

    /// <summary>
    /// The plan's clinic ceiling. Enforcement is per-axis (clinics vs users), carried
    /// separately on purpose.
    /// </summary>
    public int MaxClinics { get; set; }

    /// <summary>The PER-CLINIC user cap this plan entitles — enforced per clinic, not summed over the
    /// network. 0 = unlimited.</summary>
    public int MaxUsers { get; set; }
}
