/*
 * Reads the audit log for the current clinic: ScopedAsync loads all entries untracked and keeps
 * only the resolved clinic's rows, then RecentAsync and PagedAsync sort newest first in memory and
 * project each entry to AuditItem.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Application.Audit;
using PelviTro.Domain.Audit;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfAuditQueries : IAuditQueries
{
	private readonly PelviTroDbContext _db;

	public EfAuditQueries(PelviTroDbContext db)
	{
		_db = db;
	}

	/// <summary>
	/// We don't have a query filter on AuditLogEntry (it's already ClinicId-tagged). Apply
	/// the same scope the filter would: when a clinic is resolved, only show its events;
	/// SHELL sees everything.
	/// </summary>
	private async Task<List<AuditLogEntry>> ScopedAsync(CancellationToken ct)
	{
		var clinicId = _db.CurrentClinicId;
		var all = await _db.Set<AuditLogEntry>().AsNoTracking().ToListAsync(ct);
		// With no clinic id resolved, no filter applies and entries of every clinic are returned.
		if (clinicId is { } id) all = all.Where(e => e.ClinicId == id).ToList();
		return all;
	}

	public async Task<IReadOnlyList<AuditItem>> RecentAsync(int take = 100, CancellationToken ct = default)
	{
		var all = await ScopedAsync(ct);
		return all.OrderByDescending(e => e.At).Take(take)
			.Select(e => new AuditItem(e.At, e.Actor, e.Action, e.EntityType, e.Summary))
			.ToList();
	}

	public async Task<AuditPage> PagedAsync(int page, int pageSize, string? category = null, CancellationToken ct = default)
	{
		// Keeps the totalPages division below from dividing by zero.
		if (pageSize < 1) pageSize = 1;
		var all = await ScopedAsync(ct);
		IEnumerable<AuditLogEntry> entries = all.OrderByDescending(e => e.At);
		if (!string.IsNullOrEmpty(category) && category != "all")
			entries = entries.Where(e => AuditCategory.Of(e.Action) == category);
		var filtered = entries.ToList();
		var total = filtered.Count;
		// This is the last zero-based page index: 25 entries at pageSize 10 gives (25-1)/10 = 2.
		var totalPages = total == 0 ? 0 : (total - 1) / pageSize;
		if (page < 0) page = 0;
		// An out-of-range page clamps to the last page, so page 7 above returns entries 20–24.
		if (page > totalPages) page = totalPages;
		var items = filtered.Skip(page * pageSize).Take(pageSize)
			.Select(e => new AuditItem(e.At, e.Actor, e.Action, e.EntityType, e.Summary))
			.ToList();
		// Total counts all filtered entries, not just this page.
		return new AuditPage(items, total);
	}
}
