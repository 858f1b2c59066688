/*
 * Records for provisioning a tenant: the input gathers owner, clinic, plan, trial, billing and
 * admin details, and the result returns the new tenant and clinic ids with an admin password.
 */
namespace PelviTro.Shared.Contracts;

public sealed record ProvisionTenantInput(
    string OwnerName,
    string TenantName,
    string ClinicName,
    string ClinicLegalName,
    string PlanKey,
    bool StartAsTrial,
    int TrialDays,
    string BillingCycle,
    string AdminUsername,
    string AdminDisplayName,
    // Optional fiscal preconfig.
    string? VatNumber = null,
    string? FiscalNumber = null,
    int VatRegime = 0);

/// <summary>
/// As a positional record, its members are init-only and equality compares all four values.
/// </summary>
public sealed record ProvisionTenantResult(
    Guid TenantId,
    Guid ClinicId,
    string AdminUsername,
    string TempPassword);
