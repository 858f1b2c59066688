/*
 * Loads one patient's profile by id; the result type is non-nullable.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IPatientProfileQueries
{
    Task<PatientProfile> GetAsync(Guid patientId, CancellationToken ct = default);
}
