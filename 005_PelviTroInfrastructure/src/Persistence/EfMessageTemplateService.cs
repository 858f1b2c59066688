/*
 * Lists, creates, updates and deletes message templates, each identified by a key that is trimmed
 * and lower-cased before use, so keys that differ only in case or surrounding spaces collide.
 * Create and update both normalise and then validate the key and body, reject a key already held
 * by another template, save, and then write an audit entry if an audit writer was supplied. Update
 * and delete return silently when the id is not found.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Comms;
using PelviTro.Domain.Common;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>EF-backed CRUD for communication message templates (admin management).</summary>
public sealed class EfMessageTemplateService : IMessageTemplateService
{
    private readonly PelviTroDbContext _db;
    private readonly IAuditWriter? _audit;

    public EfMessageTemplateService(PelviTroDbContext db, IAuditWriter? audit = null)
    {
        _db = db;
        _audit = audit;
    }

    public async Task<IReadOnlyList<MessageTemplateRow>> ListAsync(CancellationToken ct = default)
    {
        var templates = await _db.MessageTemplates.AsNoTracking().ToListAsync(ct);
        // Sorting runs in memory after every template is loaded: first by the channel's numeric
        // value, then by key ignoring case under the current culture.
        return templates
            .OrderBy(t => (int)t.Channel).ThenBy(t => t.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(t => new MessageTemplateRow(t.Id, t.Key, (int)t.Channel, t.Body))
            .ToList();
    }

    public async Task<Guid> CreateAsync(string key, MessageChannel channel, string body, CancellationToken ct = default)
    {
        var cleanKey = Normalize(key);
        Validate(cleanKey, body);
        // Stored keys were normalised on earlier writes, so " Welcome" and "welcome" count as the
        // same key here.
        if (await _db.MessageTemplates.AnyAsync(t => t.Key == cleanKey, ct))
            throw new InvalidOperationException($"A template with key '{cleanKey}' already exists.");

        var template = new MessageTemplate { Key = cleanKey, Channel = channel, Body = body.Trim() };
        _db.MessageTemplates.Add(template);
        await _db.SaveChangesAsync(ct);
        if (_audit is not null)
            await _audit.WriteAsync("template.added", nameof(MessageTemplate), template.Key, $"Shabllon i ri '{template.Key}' ({channel})", ct);
        return template.Id;
    }

    public async Task UpdateAsync(Guid id, string key, MessageChannel channel, string body, CancellationToken ct = default)
    {
        var template = await _db.MessageTemplates.FirstOrDefaultAsync(t => t.Id == id, ct);
        if (template is null) return;

        var cleanKey = Normalize(key);
        Validate(cleanKey, body);
        // Excluding this template's own id lets an update keep its current key.
        if (await _db.MessageTemplates.AnyAsync(t => t.Key == cleanKey && t.Id != id, ct))
            throw new InvalidOperationException($"A template with key '{cleanKey}' already exists.");

        template.Key = cleanKey;
        template.Channel = channel;
        // Only the body is trimmed; its case is kept.
        template.Body = body.Trim();
        await _db.SaveChangesAsync(ct);
        if (_audit is not null)
            await _audit.WriteAsync("template.updated", nameof(MessageTemplate), template.Key, $"Shabllon '{template.Key}' u përditësua", ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var template = await _db.MessageTemplates.FirstOrDefaultAsync(t => t.Id == id, ct);
        if (template is null) return;
        _db.HardRemove(template);
        await _db.SaveChangesAsync(ct);
        if (_audit is not null)
            await _audit.WriteAsync("template.deleted", nameof(MessageTemplate), template.Key, $"Shabllon '{template.Key}' u fshi", ct);
    }

    private static void Validate(string cleanKey, string body)
    {
        if (string.IsNullOrWhiteSpace(cleanKey)) throw new InvalidOperationException("A template needs a key.");
        if (string.IsNullOrWhiteSpace(body)) throw new InvalidOperationException("A template needs a body.");
    }

    /// <summary>
    /// Lower-casing uses the invariant culture, so the stored key does not depend on the server's
    /// locale.
    /// </summary>
    private static string Normalize(string key) => key.Trim().ToLowerInvariant();
}
