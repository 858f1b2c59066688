/*
 * Adds and updates catalog services with price, tax treatment, duration, tooth scope and category,
 * and switches them active or inactive.
 */
using PelviTro.Domain.Billing;
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

// Service CATALOG CRUD (name/code/price/tax/category).
public interface IServiceCatalogService
{
    /// <summary>
    /// Tax is optional here but required on update; the defaults are zero minutes, not tooth-scoped
    /// and an empty category.
    /// </summary>
    Task<Guid> AddAsync(string name, string code, decimal price, TaxTreatment? tax = null,
        int durationMinutes = 0, bool toothScoped = false, string category = "", CancellationToken ct = default);
    // Update a service, including its category.
    Task UpdateAsync(Guid id, string name, string code, decimal price, TaxTreatment tax, int durationMinutes, bool toothScoped, string category = "", CancellationToken ct = default);
    Task SetActiveAsync(Guid id, bool active, CancellationToken ct = default);
}
