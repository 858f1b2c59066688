/*
 * License terms per tenant and clinic: plan, modules, validity window and grace days.
 */
using System;

namespace PelviTro.Shared.Contracts;

public sealed record LicensePayload(
    Guid TenantId,
    Guid ClinicId,
    string PlanKey,
    string[] Modules,
    DateTimeOffset IssuedAt,
    DateTimeOffset ValidUntil,
    int GraceDays);
