using PelviTro.Domain.Billing;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>Seed the clinic's identity so invoices read real VAT/NUI data. Safe on a fresh DB; amounts/IDs are synthetic.</summary>
public static class ClinicSettingsSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        // Any existing settings row skips the seed, so an edited clinic identity is never
        // overwritten.
        if (db.ClinicSettings.Any()) return;
        db.ClinicSettings.Add(new ClinicSettings
        {
            DisplayName = "Demo Oral Care", LegalName = "Demo Oral Care SH.P.K.",
            FiscalNumber = "600123456", VatNumber = "330123456",
            Address = "Rr. Shembull 1, Prishtinë 10000", Phone = "+383 38 000 000", Email = "info@demo-oral-care.example",
            Iban = "XK05 1000 0000 0000 0000", Bank = "Banka Kombëtare e Kosovës",
            InvoiceFooter = "Faleminderit që zgjodhët Demo Oral Care.",
            DefaultVatRate = 18, VatRegime = VatRegime.Registered,
            DefaultTaxTreatment = TaxTreatment.Exempt, Currency = "EUR",
        });
        // Saved on its own so later seeds that read the clinic settings can find them.
        db.SaveChanges();
    }
}
