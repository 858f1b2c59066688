using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

// persistence-agnostic — Application defines the shape, Infrastructure
// implements it.
public interface IPatientRepository
{
    // Returns patients matching the query. An empty query returns all; `limit` caps the page.
    Task<IReadOnlyList<PatientListItem>> SearchAsync(string? query, int? limit = null, CancellationToken ct = default);

    // Count of patients matching the query (total size for paging).
    Task<int> CountAsync(string? query = null, CancellationToken ct = default);

    // Patients for the given ids.
    Task<IReadOnlyList<PatientListItem>> ByIdsAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default);
    /// <summary>
    /// Returns lightweight name rows so duplicates can be scanned across all patients.
    /// </summary>
    Task<IReadOnlyList<PatientDuplicateRow>> NamesForDuplicateScanAsync(CancellationToken ct = default);

    Task<PatientListItem?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the new patient's id.
    /// </summary>
    Task<Guid> CreateAsync(CreatePatientInput input, CancellationToken cancellationToken = default);
    Task<PatientEditData> GetForEditAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Reuses the create input shape, so an update sets the same fields as a create.
    /// </summary>
    Task UpdateAsync(Guid id, CreatePatientInput input, CancellationToken ct = default);
    /// <summary>
    /// Replaces the notes field only, leaving the other patient data as it is.
    /// </summary>
    Task SetNotesAsync(Guid id, string notes, CancellationToken ct = default);

    /// <summary>
    /// Every criterion is nullable so the lookup can run on partial input, such as phone only.
    /// </summary>
    Task<IReadOnlyList<PatientListItem>> FindSimilarAsync(string? firstName, string? lastName, string? phone, CancellationToken ct = default);

    Task<IReadOnlyList<HouseholdRow>> ListHouseholdsAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the new household's id.
    /// </summary>
    Task<Guid> CreateHouseholdAsync(string name, CancellationToken ct = default);
}
