using PelviTro.Domain.Common;

namespace PelviTro.Domain.Tenancy;

/// <summary>
/// A tenant's LINK to a plan over time — the commercial record of what the tenant buys,
/// distinct from a licence grant (which is the operational "is it active, until when").
/// One row per term, so a renewal or upgrade appends a new row (possibly a new plan or
/// price) rather than rewriting history — the full billing timeline is preserved.
/// Platform-scoped (it keys off a tenant + a plan), so — like <see cref="Tenant"/> and
/// <see cref="Plan"/> — it does NOT implement <see cref="IClinicOwned"/>. Every
/// <c>tenant_id</c>/<c>plan_id</c> is a GUID (never an INTEGER rowid); both
/// <see cref="TenantId"/> and <see cref="PlanId"/> are ON DELETE RESTRICT at the SQL
/// layer, so a tenant with subscription history cannot simply be hard-deleted.
/// </summary>
public sealed class Subscription : Entity
{
    /// <summary>The GUID of the tenant this term bills (a <see cref="Tenant"/> row id).</summary>
    public Guid TenantId { get; set; }

    /// <summary>The GUID of the plan this term buys (a <see cref="Plan"/> row id).</summary>
    public Guid PlanId { get; set; }

    /// <summary>Billing cadence — <c>monthly</c> or <c>yearly</c>; defaults to the monthly term.</summary>
    public string BillingCycle { get; set; } = "monthly";

    /// <summary>The agreed price for THIS term (a snapshot of the plan price at this point in time).</summary>
    public decimal Price { get; set; }

    /// <summary>The day this term begins (inclusive); date-only, as a plan term is a calendar span.</summary>
    public DateOnly StartedOn { get; set; }

    /// <summary>The day this term ended (exclusive), or null while the term is still current.</summary>
    public DateOnly? EndedOn { get; set; }
}
