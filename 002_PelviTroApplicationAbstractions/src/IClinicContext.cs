namespace PelviTro.Application.Abstractions;

/// <summary>
/// The clinic location back-office/Settings pages operate on. Data-filter by `ClinicId`
/// (finance/staff/stock stay clinic-wide). Null until the onboarding wizard runs.
/// </summary>
public interface IClinicContext
{
    /// <summary>
    /// Consumers must handle null until onboarding has set a clinic.
    /// </summary>
    Guid? CurrentClinicId { get; }
}
