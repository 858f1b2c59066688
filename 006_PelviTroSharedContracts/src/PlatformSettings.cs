namespace PelviTro.Shared.Contracts;

/// <summary>One line in a tenant's subscription history, as shown in the platform admin console.</summary>
public sealed record SubscriptionHistoryItem(
    string PlanKey,
    string PlanName,
    decimal Price,
    DateOnly StartedOn,
    DateOnly? EndedOn,
    string BillingCycle);

/// <summary>Identity of a clinic in the platform admin console.</summary>
public sealed record TenantClinicItem(Guid Id, string Name);

/// <summary>The read-only detail view of a single tenant, for the platform admin console.</summary>
public sealed record TenantDetail(
    Guid Id,
    string Name,
    TenantStatus Status,
    DateOnly? TrialEndsOn,
    DateTimeOffset CreatedAt,
    DateTimeOffset? SuspendedAt,
    string? SuspendReason,
    string OwnerName,
    IReadOnlyList<string> ClinicNames,
    int UserCount,
    IReadOnlyList<SubscriptionHistoryItem> Subscriptions,
    // The module keys platform-disabled on top of the subscription plan.
    string PlatformDisabledModules,
    // Identity of each clinic.
    IReadOnlyList<TenantClinicItem> Clinics);

/// <summary>The platform (cross-tenant) administrator's signed-in identity, for the platform layout.</summary>
public sealed record AuthenticatedPlatformUser(
    Guid UserId,
    string Username,
    string DisplayName);
