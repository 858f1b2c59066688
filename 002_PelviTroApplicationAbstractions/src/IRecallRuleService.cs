using PelviTro.Shared.Contracts;
using PelviTro.Domain.Clinical;

namespace PelviTro.Application.Abstractions;

// Recall-rule CRUD for the configurable recall intervals.
public interface IRecallRuleService
{
    Task<IReadOnlyList<RecallRuleItem>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// `intervalMonths` sets how long after the last visit a recall falls due.
    /// </summary>
    Task<Guid> AddAsync(string name, int intervalMonths, CancellationToken ct = default);
    // Activate/deactivate a rule.
    Task SetActiveAsync(Guid id, bool active, CancellationToken ct = default);
}
