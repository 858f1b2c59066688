/*
 * Manages note templates that each hold an Sq and an En body. Listing sorts them by SortOrder and
 * then by name, and adding places the new template after the highest existing SortOrder. Add and
 * update both pass the bodies through Body, so a blank text in one language is filled from the
 * other.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Clinical;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

public sealed class EfNoteTemplateService(PelviTroDbContext db) : INoteTemplateService
{
    public async Task<IReadOnlyList<NoteTemplateItem>> ListAsync(CancellationToken ct = default) =>
        (await db.NoteTemplates.AsNoTracking().OrderBy(t => t.SortOrder).ThenBy(t => t.Name).ToListAsync(ct))
            .Select(t => new NoteTemplateItem(t.Id, t.Name, t.BodySq, t.BodyEn)).ToList();

    public async Task<Guid> AddAsync(string name, string bodySq, string bodyEn, CancellationToken ct = default)
    {
        // Every template is loaded to find the highest SortOrder. With no templates the default 0
        // gives order 1, and with orders 1 and 4 the new template gets 5.
        var next = (await db.NoteTemplates.AsNoTracking().ToListAsync(ct)).Select(t => t.SortOrder).DefaultIfEmpty(0).Max();
        var template = new NoteTemplate
        {
            Name = name.Trim(),
            BodySq = Body(bodySq, bodyEn),
            BodyEn = Body(bodyEn, bodySq),
            SortOrder = next + 1
        };
        db.NoteTemplates.Add(template);
        await db.SaveChangesAsync(ct);
        return template.Id;
    }

    public async Task UpdateAsync(Guid id, string name, string bodySq, string bodyEn, CancellationToken ct = default)
    {
        var template = await db.NoteTemplates.FirstOrDefaultAsync(t => t.Id == id, ct);
        if (template is null) return;

        template.Name = name.Trim();
        template.BodySq = Body(bodySq, bodyEn);
        template.BodyEn = Body(bodyEn, bodySq);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// When bodySq is "  " and bodyEn is "Hi", both fields store "Hi". When both are blank, both
    /// fields store an empty string.
    /// </summary>
    private static string Body(string primary, string fallback) => string.IsNullOrWhiteSpace(primary) ? fallback.Trim() : primary.Trim();
}
