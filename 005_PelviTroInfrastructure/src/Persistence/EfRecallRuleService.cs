/*
 * Lists, adds and toggles recall rules through the EF context, writing an audit entry after each
 * successful save when an audit writer was supplied. Adding trims the name and raises the interval
 * to at least one month, while toggling an unknown id does nothing.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Domain.Recalls;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Rregullat e rikthimit (“pas X muajsh”) — listimi, shtimi dhe aktivizimi/çaktivizimi i tyre,
/// me çdo ndryshim të regjistruar në auditim.
/// </summary>
public sealed class EfRecallRuleService : IRecallRuleService
{
    private readonly PelviTroDbContext _db;
    private readonly IAuditWriter? _audit;
    public EfRecallRuleService(PelviTroDbContext db, IAuditWriter? audit = null) { _db = db; _audit = audit; }

    public async Task<IReadOnlyList<RecallRuleItem>> ListAsync(CancellationToken ct = default)
    {
        // Sorting happens in the query, and the rules are only read and mapped to items, so they
        // are not tracked.
        var rules = await _db.RecallRules.AsNoTracking().OrderBy(r => r.Name).ToListAsync(ct);
        return rules.Select(r => new RecallRuleItem(r.Id, r.Name, r.IntervalMonths, r.Active)).ToList();
    }

    public async Task<Guid> AddAsync(string name, int intervalMonths, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("A recall rule needs a name.");
        // Math.Max turns zero or negative intervals into one month, so -3 is stored as 1.
        var rule = new RecallRule { Name = name.Trim(), IntervalMonths = Math.Max(1, intervalMonths), Active = true };
        _db.RecallRules.Add(rule);
        await _db.SaveChangesAsync(ct);
        // The audit entry is written only after the save succeeds, and Invariant keeps the month
        // count culture-neutral.
        if (_audit is not null) await _audit.WriteAsync("recall.rule.added", "RecallRule", rule.Id.ToString(), FormattableString.Invariant($"Rregull i ri rikthimi '{rule.Name}' (çdo {rule.IntervalMonths} muaj)"), ct);
        return rule.Id;
    }

    public async Task SetActiveAsync(Guid id, bool active, CancellationToken ct = default)
    {
        var rule = await _db.RecallRules.FirstOrDefaultAsync(r => r.Id == id, ct);
        // An unknown id returns quietly, with no exception and no audit entry.
        if (rule is null) return;
        rule.Active = active;
        await _db.SaveChangesAsync(ct);
        if (_audit is not null) await _audit.WriteAsync("recall.rule.toggled", "RecallRule", rule.Id.ToString(), $"Rregulli '{rule.Name}' u {(active ? "aktivizua" : "çaktivizua")}", ct);
    }
}
