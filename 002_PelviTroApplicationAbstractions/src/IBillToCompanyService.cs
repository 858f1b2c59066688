/*
 * Lists the bill-to companies and adds one by name and tax numbers, returning the new id.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IBillToCompanyService
{
    Task<IReadOnlyList<BillToCompanyRow>> ListAsync(CancellationToken ct = default);
    Task<Guid> AddAsync(string name, string fiscalNumber, string vatNumber, string nui = null, CancellationToken ct = default);
}
