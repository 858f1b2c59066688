using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.Services;
using PelviTro.Export;
using PelviTro.Shared.Contracts;
namespace PelviTro.Desktop.ViewModels;

/// <summary>Resolves the live invoice print design (template + bank accounts + VAT regime) from the
/// injected services. Falls back to <see cref="InvoiceTemplateData.Default"/> with no banks and VAT on.</summary>
internal static class InvoiceDesignResolver
{
    public static async Task<(InvoiceTemplateData Template, IReadOnlyList<InvoiceBankLine> Banks, bool VatEnabled)>
        ResolveInvoiceDesignAsync(IInvoiceTemplateService? templates, IClinicSettingsService? settings)
    {
        var tpl = InvoiceTemplateData.Default;
        IReadOnlyList<InvoiceBankLine> banks = Array.Empty<InvoiceBankLine>();
        var vatEnabled = true;
        // One try covers every read, so a failure part-way keeps what was already read. For
        // example, a loaded template stays, with VAT on and no banks.
        try
        {
            if (templates is not null) tpl = await templates.GetAsync();
            if (settings is not null)
            {
                var s = await settings.GetAsync();
                // Only regime value 1 enables VAT. Any other value turns it off.
                vatEnabled = s.VatRegime == 1;
                // Bank accounts are read only when the template shows them. Otherwise the list
                // stays empty.
                if (tpl.ShowBankAccounts)
                {
                    var accs = await settings.ListBankAccountsAsync();
                    banks = accs.Select(a => new InvoiceBankLine(a.Label, a.BankName, a.Iban)).ToList();
                }
            }
        }
        catch { /* best-effort: missing services or read failure ⇒ defaults */ }
        return (tpl, banks, vatEnabled);
    }
}
