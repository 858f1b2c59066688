/*
 * Creates the primary clinic bank-account row from the IBAN stored in clinic settings.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Infrastructure.Persistence;

public static class BankAccountSeed
{
    // Mirror the legacy single IBAN into the primary bank-account row. Idempotent.
    public static void Seed(PelviTroDbContext db)
    {
        // Any existing bank account stops the seed.
        if (db.ClinicBankAccounts.Any()) return;

        var settings = db.ClinicSettings.FirstOrDefault();
        // If there are no settings or the IBAN is blank, nothing is created.
        if (settings is null || string.IsNullOrWhiteSpace(settings.Iban)) return;

        db.ClinicBankAccounts.Add(new ClinicBankAccount
        {
            Label = "Kryesor",
            BankName = string.IsNullOrWhiteSpace(settings.Bank) ? "—" : settings.Bank,
            Iban = settings.Iban,
            IsPrimary = true,
            SortOrder = 0,
        });
        db.SaveChanges();
    }
}
