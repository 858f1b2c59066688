/*
 * Keeps the list of bill-to companies, read without tracking and sorted by SortOrder then by name
 * ignoring case, and appends new companies at the end of that order. Optional numbers are trimmed,
 * and blank ones are stored as null.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfBillToCompanyService : IBillToCompanyService
{
    private readonly PelviTroDbContext _db;
    public EfBillToCompanyService(PelviTroDbContext db) => _db = db;

    public async Task<IReadOnlyList<BillToCompanyRow>> ListAsync(CancellationToken ct = default)
    {
        var rows = await _db.BillToCompanies.AsNoTracking().ToListAsync(ct);
        // Sorting runs in memory after every row is loaded, with case-insensitive name breaking
        // SortOrder ties.
        return rows.OrderBy(c => c.SortOrder).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Select(c => new BillToCompanyRow(c.Id, c.Name, c.FiscalNumber, c.VatNumber, c.Nui))
            .ToList();
    }

    public async Task<Guid> AddAsync(string name, string? fiscalNumber, string? vatNumber, string? nui = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("A company needs a name.");
        var existing = await _db.BillToCompanies.AsNoTracking().ToListAsync(ct);
        // A new company goes after the highest SortOrder, so existing 0 and 3 give 4, and an empty
        // table starts at 0.
        var next = existing.Count == 0 ? 0 : existing.Max(c => c.SortOrder) + 1;
        var c = new BillToCompany
        {
            Name = name.Trim(),
            FiscalNumber = Trim(fiscalNumber),
            VatNumber = Trim(vatNumber),
            Nui = Trim(nui),
            SortOrder = next
        };
        _db.BillToCompanies.Add(c);
        await _db.SaveChangesAsync(ct);
        return c.Id;
    }

    /// <summary>
    /// Null, empty or whitespace-only input becomes null rather than an empty string.
    /// </summary>
    private static string? Trim(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
