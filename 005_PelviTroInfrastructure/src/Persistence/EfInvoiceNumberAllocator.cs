using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// EF implementation of <see cref="IInvoiceNumberAllocator"/>: keeps one counter row per series
/// and year and increments it. When saving fails with a <c>DbUpdateException</c> (for example a
/// concurrent allocation), the tracked counters are detached and the counter is read again, up to
/// <see cref="MaxAttempts"/> attempts.
/// </summary>
public sealed class EfInvoiceNumberAllocator : IInvoiceNumberAllocator
{
    private const int MaxAttempts = 8;

    private readonly PelviTroDbContext _db;
    private readonly TimeProvider _clock;

    public EfInvoiceNumberAllocator(PelviTroDbContext db, TimeProvider clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <inheritdoc />
    public async Task<string> NextAsync(string series, string prefix, Guid? locationId = null,
        CancellationToken cancellationToken = default)
    {
        // The year comes from the UTC clock, so each series starts again at 1 on the first
        // allocation of a new UTC year.
        var year = _clock.GetUtcNow().Year;
        for (var attempt = 1; ; attempt++)
        {
            var counter = await _db.InvoiceNumberCounters.FirstOrDefaultAsync(
                c => c.Series == series && c.Year == year, cancellationToken);
            // Two requests that both find no row both add one; the losing save fails and the retry
            // reads the row that won.
            if (counter is null)
            {
                // New counters are always stored without a location, whatever locationId was
                // passed; the lookup keys only on series and year.
                counter = new InvoiceNumberCounter { Series = series, Prefix = prefix, LocationId = null, Year = year, LastNumber = 0 };
                _db.InvoiceNumberCounters.Add(counter);
            }
            counter.LastNumber += 1;
            try
            {
                await _db.SaveChangesAsync(cancellationToken);
                return InvoiceNumber.Format(series, prefix, year, counter.LastNumber);
            }
            catch (DbUpdateException) when (attempt < MaxAttempts)
            {
                // Another allocation changed the counter first: drop the tracked state and read it again.
                // (DbUpdateConcurrencyException derives from DbUpdateException.)
                foreach (var entry in _db.ChangeTracker.Entries<InvoiceNumberCounter>().ToList())
                    entry.State = EntityState.Detached;
            }
        }
    }
}
