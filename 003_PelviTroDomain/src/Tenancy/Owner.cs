using PelviTro.Domain.Common;

namespace PelviTro.Domain.Tenancy;

/// <summary>
/// The account holder/legal entity at the top of the tenancy chain for SELF-SERVE
/// tenants — a person or a family-business entity.
/// <para>
/// An Owner holds the billing identity and owns one or
/// more Tenants. The Owner→Tenant link is intentionally one-way: tenants reference their
/// Owner via <see cref="Tenant.OwnerId"/>, so checking whether an Owner has any Tenants
/// is a query, not a stored collection.
/// </para>
/// <para>
/// Distinct from an <em>enterprise reseller</em>, a second admin scope sitting ABOVE
/// Tenants (reseller → Owners → Tenants) that the program does not have.
/// </para>
/// </summary>
public sealed class Owner : Entity
{
    /// <summary>Display/billing name — the person's full name or the family business's
    /// legal/DBA name. Required (NOT NULL).</summary>
    public string Name { get; set; } = string.Empty;
}
