using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Tenancy;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Design store for the <see cref="InvoiceTemplate"/> — the invoice *look*. `GetAsync` returns the default design
/// when none is stored; `SaveAsync` upserts the single row.
/// </summary>
public sealed class EfInvoiceTemplateService : IInvoiceTemplateService
{
    private readonly PelviTroDbContext _db;
    private readonly IAuditWriter? _audit;

    public EfInvoiceTemplateService(PelviTroDbContext db, IAuditWriter? audit = null)
    {
        _db = db;
        _audit = audit;
    }

    public async Task<InvoiceTemplateData> GetAsync(CancellationToken ct = default)
    {
        var template = await _db.InvoiceTemplates.AsNoTracking().FirstOrDefaultAsync(ct);
        return template is null ? InvoiceTemplateData.Default : Map(template);
    }

    public async Task SaveAsync(InvoiceTemplateData data, CancellationToken ct = default)
    {
        // Tracked load so the edits below update the single existing row; a new row is added only
        // when none exists.
        var template = await _db.InvoiceTemplates.FirstOrDefaultAsync(ct);
        if (template is null)
        {
            template = new InvoiceTemplate();
            _db.InvoiceTemplates.Add(template);
        }

        // Normalise paper size to one of the two supported values; anything else falls back to A4.
        var paper = data.PaperSize == "A5" ? "A5" : "A4";

        // Accent colour is stored uppercase with a leading '#'; for example "1a2b3c" becomes
        // "#1A2B3C", while "#12345" falls back to the default.
        template.AccentColorHex = NormHex(data.AccentColorHex);
        // Invoice "Header style" — only the two real styles are kept; anything else collapses to name + address.
        template.HeaderStyle = data.HeaderStyle == "name"
            ? "name"
            : "nameaddress";
        template.ShowLogo = data.ShowLogo;
        // An empty logo array is stored as null, so "no logo" has one representation.
        template.LogoPng = data.LogoPng is { Length: > 0 } ? data.LogoPng : null;
        // Blank or whitespace-only texts become null; others are stored trimmed.
        template.FooterText = Trim(data.FooterText);
        template.ThankYouText = Trim(data.ThankYouText);
        template.ShowQty = data.ShowQty;
        template.ShowUnitPrice = data.ShowUnitPrice;
        template.ShowVatColumn = data.ShowVatColumn;
        template.ShowVatBreakdown = data.ShowVatBreakdown;
        template.ShowBankAccounts = data.ShowBankAccounts;
        template.ShowPaidStamp = data.ShowPaidStamp;
        template.PaperSize = paper;
        template.AccentFontBold = data.AccentFontBold;

        // GetAsync reads the first row without ordering, so keeping a single row is what makes
        // saves visible to reads.
        await _db.SaveChangesAsync(ct);
        if (_audit is not null)
            await _audit.WriteAsync("settings.invoiceTemplate", nameof(InvoiceTemplate), template.Id.ToString(),
                "Dizajni i faturës u përditësua", ct);
    }

    private static InvoiceTemplateData Map(InvoiceTemplate t) => new(
        t.AccentColorHex, t.HeaderStyle, t.ShowLogo, t.LogoPng, t.FooterText, t.ThankYouText,
        t.ShowQty, t.ShowUnitPrice, t.ShowVatColumn, t.ShowVatBreakdown, t.ShowBankAccounts, t.ShowPaidStamp,
        t.PaperSize, t.AccentFontBold);

    /// <summary>Ensure a leading <c>#</c> and a valid 6-digit hex; anything invalid falls back to the default accent.</summary>
    private static string NormHex(string? v)
    {
        v = v?.Trim();
        if (string.IsNullOrEmpty(v)) return "#1A1F26";
        // The '#' is added before the length check, so six bare hex digits are accepted.
        if (v[0] != '#') v = "#" + v;
        // 7 chars = '#' + 6 hex; every hex digit must be 0-9/a-f/A-F (IsHexDigit accepts all three digit classes).
        if (v.Length != 7) return "#1A1F26";
        for (var i = 1; i < 7; i++)
            if (!Uri.IsHexDigit(v[i])) return "#1A1F26";
        return v.ToUpperInvariant();
    }

    private static string? Trim(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
