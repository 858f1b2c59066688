/*
 * Persists tooth chart entries through the EF Core context, saving each one as soon as it is
 * appended, and reads back one patient's entries untracked in ascending Sequence order.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Charting;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfChartRepository : IChartRepository
{
    private readonly PelviTroDbContext _db;
    public EfChartRepository(PelviTroDbContext db) { _db = db; }

    public async Task AppendAsync(ToothChartEntry entry, CancellationToken cancellationToken = default)
    {
        _db.ChartEntries.Add(entry);
        // SaveChangesAsync also commits any other pending changes tracked by the same context
        // instance.
        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// A patient with no entries yields an empty list rather than null.
    /// </summary>
    public async Task<IReadOnlyList<ToothChartEntry>> GetForPatientAsync(Guid patientId, CancellationToken cancellationToken = default)
        => await _db.ChartEntries.AsNoTracking()
               .Where(e => e.PatientId == patientId)
               .OrderBy(e => e.Sequence)
               .ToListAsync(cancellationToken);
}
