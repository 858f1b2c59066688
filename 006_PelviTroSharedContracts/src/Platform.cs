namespace PelviTro.Shared.Contracts;

// Contracts for the Platform (Super-Admin) area.

/// <summary>A registered tenant as shown in the Super-Admin console list + the active
/// tenant switcher.</summary>
public sealed record PlatformTenantItem(Guid Id, string Name, string PlanKey,
    string PlanName, int Clinics, TenantStatus Status, decimal MonthlyPrice);

/// <summary>A selectable billing plan (fed into the New-tenant modal).</summary>
public sealed record PlanItem(string Key, string DisplayName, decimal MonthlyPrice,
    int MaxClinics, int MaxUsers);

/// <summary>KPI + MRR-by-plan summary for the Super-Admin dashboard.</summary>
public sealed record PlatformMetrics(decimal Mrr, int Active, int Trial,
    int Suspended, int Churned, int Total, IReadOnlyList<PlanCount> ByPlan);

/// <summary>Tenant count per plan tier for the MRR-by-plan panel.</summary>
public sealed record PlanCount(string PlanKey, string PlanName, int Tenants);
