/*
 * Each note template has a name and two bodies, Sq and En; templates are listed, added with a new
 * id returned, or updated.
 */
using PelviTro.Shared.Contracts;
namespace PelviTro.Application.Abstractions;

// CRUD for clinic note templates.
public interface INoteTemplateService
{
    Task<IReadOnlyList<NoteTemplateItem>> ListAsync(CancellationToken ct = default);
    Task<Guid> AddAsync(string name, string bodySq, string bodyEn, CancellationToken ct = default);
    Task UpdateAsync(Guid id, string name, string bodySq, string bodyEn, CancellationToken ct = default);
}
