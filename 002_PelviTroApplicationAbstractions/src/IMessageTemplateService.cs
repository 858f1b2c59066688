using PelviTro.Shared.Contracts;
using PelviTro.Domain.Comms;

namespace PelviTro.Application.Abstractions;

// CRUD for clinic message templates. Key is required, unique (case-insensitive
// per clinic); body is required.
public interface IMessageTemplateService
{
    Task<IReadOnlyList<MessageTemplateRow>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// A key that matches an existing one apart from letter case counts as a duplicate.
    /// </summary>
    Task<Guid> CreateAsync(string key, MessageChannel channel, string body, CancellationToken ct = default);
    Task UpdateAsync(Guid id, string key, MessageChannel channel, string body, CancellationToken ct = default);
    /// <summary>
    /// Removes the template by id.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
