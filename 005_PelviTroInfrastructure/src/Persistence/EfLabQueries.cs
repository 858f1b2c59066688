/*
 * Builds the lab case list in two untracked queries: all lab cases, then only the patients they
 * reference. Patient names are joined in memory, and the list is sorted by status, then
 * description.
 */
using Microsoft.EntityFrameworkCore;

using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfLabQueries(PelviTroDbContext db) : ILabQueries
{
    public async Task<IReadOnlyList<LabCaseListItem>> ListAsync(CancellationToken cancellationToken = default)
    {
        var cases = await db.LabCases.AsNoTracking().ToListAsync(cancellationToken);
        // Returning early skips the patient query when there are no cases.
        if (cases.Count == 0) return [];

        var patientIds = cases.Select(c => c.PatientId).Distinct().ToList();
        var patients = await db.Patients.AsNoTracking()
            .Where(p => patientIds.Contains(p.Id))
            .ToListAsync(cancellationToken);
        var nameById = patients.ToDictionary(p => p.Id, p => p.FullName);

        // Sorting happens in memory, so description order follows the current culture and ignores
        // case. A case whose patient is not found gets an empty name.
        return cases
            .OrderBy(c => c.Status)
            .ThenBy(c => c.Description, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new LabCaseListItem(
                c.Id,
                c.Description,
                c.Vendor,
                (int)c.Status,
                nameById.TryGetValue(c.PatientId, out var n) ? n : string.Empty,
                c.Cost,
                c.PatientId))
            .ToList();
    }
}
