namespace PelviTro.Application.Abstractions;

// In-app patient merge of a duplicate into the patient that is kept.
public interface IPatientMergeService
{
    // Merges `duplicateId` INTO `keepId`.
    Task MergeAsync(Guid keepId, Guid duplicateId, CancellationToken ct = default);
}
