/*
 * Inserts two sample bill-to companies with fiscal and VAT numbers in a fixed sort order.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Domain.Billing;

namespace PelviTro.Infrastructure.Persistence;

public static class BillToCompanySeed
{
    // Demo bill-to-company rows. Idempotent.
    public static void Seed(PelviTroDbContext db)
    {
        // Any existing row skips the seed entirely.
        if (db.BillToCompanies.Any()) return;

        db.BillToCompanies.AddRange(
            new BillToCompany { Name = "Prime Holding SH.P.K.", FiscalNumber = "600555111", VatNumber = "330555111", SortOrder = 0 },
            new BillToCompany { Name = "Kosova Sigurime", FiscalNumber = "600777222", VatNumber = "330777222", SortOrder = 1 });
        db.SaveChanges();
    }
}
