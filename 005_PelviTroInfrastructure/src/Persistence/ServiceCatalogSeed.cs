/*
 * Fills the service catalog from the built-in table. An empty catalog gets every entry in table
 * order. A populated one is loaded once and indexed by code; it then only gains missing codes,
 * plus blanks filled in on matching rows. Both paths build rows through Item, which marks each new
 * service active. Names, prices and tax treatments of services already stored stay as they are,
 * and each path ends with at most one SaveChanges call.
 */
using PelviTro.Domain.Billing;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Idempotent, additive seed of the fixed-price service catalog. Matches by a stable Code so
/// re-running adds a new service without duplicating. Never overwrites
/// a service the clinic edited.
/// </summary>
public static class ServiceCatalogSeed
{
    /// <summary>
    /// Row position sets the SortOrder given to a fresh catalog. Code is the match key on later
    /// runs, so it must stay unique and unchanged, while names and prices may be edited. Rows with
    /// duration 0 leave DurationMinutes at 0, and later runs cannot backfill it either.
    /// </summary>
    private static readonly (string Category, string Name, string Code, decimal Price, TaxTreatment Tax, int DurationMinutes, bool ToothScoped)[] Services =
    {
        ("Restoration", "Composite filling", "REST-CF", 45, TaxTreatment.Exempt, 30, true),
        ("Restoration", "Amalgam filling", "REST-AF", 35, TaxTreatment.Exempt, 30, true),
        ("Restoration", "Glass ionomer", "REST-GI", 30, TaxTreatment.Exempt, 30, true),
        ("Restoration", "Inlay/onlay", "REST-IO", 180, TaxTreatment.Exempt, 45, true),

        ("Endo", "Root canal (molar)", "ENDO-RC", 140, TaxTreatment.Exempt, 90, true),
        ("Endo", "Root canal (anterior)", "ENDO-RA", 90, TaxTreatment.Exempt, 60, true),
        ("Endo", "Pulpotomy", "ENDO-PU", 60, TaxTreatment.Exempt, 45, true),
        ("Endo", "Post & core", "ENDO-PC", 60, TaxTreatment.Exempt, 45, true),

        ("Crown", "Metal-ceramic crown", "CRWN-MC", 120, TaxTreatment.Exempt, 60, true),
        ("Crown", "Zirconia crown", "CRWN-ZR", 160, TaxTreatment.Exempt, 60, true),
        ("Crown", "E.max crown", "CRWN-EM", 180, TaxTreatment.Exempt, 60, true),
        ("Crown", "Temporary crown", "CRWN-TC", 35, TaxTreatment.Exempt, 30, true),

        ("Prosthesis", "PFM bridge (3-unit)", "PROS-BR", 360, TaxTreatment.Exempt, 90, true),
        ("Prosthesis", "Acrylic denture", "PROS-AD", 250, TaxTreatment.Exempt, 60, false),
        ("Prosthesis", "Partial denture", "PROS-PD", 300, TaxTreatment.Exempt, 60, false),

        ("Implant", "Implant placement", "IMPL-PL", 450, TaxTreatment.Exempt, 90, true),
        ("Implant", "Implant crown", "IMPL-CR", 280, TaxTreatment.Exempt, 60, true),
        ("Implant", "Bone graft", "IMPL-BG", 200, TaxTreatment.Exempt, 60, true),

        ("Perio", "Scaling & polish", "PERI-SP", 35, TaxTreatment.Exempt, 30, false),
        ("Perio", "SRP per quadrant", "PERI-SR", 45, TaxTreatment.Exempt, 45, false),
        ("Perio", "Perio surgery", "PERI-SU", 180, TaxTreatment.Exempt, 60, false),

        ("Surgery", "Extraction (simple)", "SURG-EX", 25, TaxTreatment.Exempt, 20, true),
        ("Surgery", "Surgical extraction", "SURG-SX", 60, TaxTreatment.Exempt, 45, true),
        ("Surgery", "Wisdom tooth", "SURG-WT", 90, TaxTreatment.Exempt, 60, true),
        ("Surgery", "Local anesthesia", "ANES-LOC", 6, TaxTreatment.Exempt, 0, false),

        ("Cosmetics", "Teeth whitening (cosmetic)", "COSM-WH", 120, TaxTreatment.Standard18, 45, false),
        ("Cosmetics", "Composite veneer", "COSM-CV", 90, TaxTreatment.Standard18, 45, true),
        ("Cosmetics", "E.max veneer", "COSM-EV", 200, TaxTreatment.Standard18, 60, true),

        ("Ortho", "Braces consultation", "ORTH-BC", 20, TaxTreatment.Exempt, 20, false),
        ("Ortho", "Aligners (per arch)", "ORTH-AL", 900, TaxTreatment.Standard18, 30, false),
        ("Ortho", "Retainer", "ORTH-RE", 80, TaxTreatment.Standard18, 20, false),

        ("Diagnosis", "Consultation", "DIAG-CO", 15, TaxTreatment.Exempt, 20, false),
        ("Diagnosis", "PA radiograph", "DIAG-PA", 8, TaxTreatment.Exempt, 10, false),
        ("Diagnosis", "Panoramic", "DIAG-PX", 20, TaxTreatment.Exempt, 15, false),

        ("Pedo", "Fissure sealant", "PEDO-FS", 20, TaxTreatment.Exempt, 20, true),
        ("Pedo", "Fluoride application", "PEDO-FL", 15, TaxTreatment.Reduced8, 15, false),
        ("Pedo", "Fluoride gel (take-home)", "PROP-FL", 15, TaxTreatment.Reduced8, 0, false),
        ("Pedo", "Electric toothbrush", "RETL-TB", 45, TaxTreatment.Standard18, 0, false),
    };

    public static void Seed(PelviTroDbContext db)
    {
        // For a new database, insert the whole table and stop, skipping the per-code merge.
        if (!db.ServiceCatalog.Any())
        {
            var order = 0;
            // The lambda captures the order counter and increments it as AddRange enumerates, so
            // rows get 0, 1, 2… in table order: Composite filling gets 0 and Amalgam filling gets
            // 1.
            db.ServiceCatalog.AddRange(Services.Select(d => Item(d.Name, d.Code, d.Price, d.Tax, order++, d.Category, d.DurationMinutes, d.ToothScoped)));
            db.SaveChanges();
            return;
        }

        var existing = db.ServiceCatalog.ToList();
        // Matching ignores case, so a stored "rest-cf" counts as REST-CF. ToDictionary throws if
        // two stored rows share a code under that comparison.
        var byCode = existing.ToDictionary(i => i.Code, StringComparer.OrdinalIgnoreCase);
        // New services go after everything already present. If the highest stored SortOrder is 38,
        // the first added code gets 39 and the next gets 40.
        var nextOrder = existing.Count == 0 ? 0 : existing.Max(i => i.SortOrder) + 1;
        var dirty = false;

        foreach (var (category, name, code, price, tax, duration, toothScoped) in Services)
        {
            if (byCode.TryGetValue(code, out var item))
            {
                // Backfill metadata onto an existing service only where it is still blank,
                // so a clinic's own edits are never overwritten.
                if (string.IsNullOrEmpty(item.Category)) { item.Category = category; dirty = true; }
                // A stored zero counts as blank, and a table duration of 0 never replaces it.
                if (item.DurationMinutes == 0 && duration > 0) { item.DurationMinutes = duration; dirty = true; }
                // ToothScoped can only move from false to true here, so a stored true is always
                // kept.
                if (!item.ToothScoped && toothScoped) { item.ToothScoped = true; dirty = true; }
            }
            else
            {
                // A code absent from the catalog is added with the table's price and tax. Codes
                // that are stored but absent from the table are left alone.
                db.ServiceCatalog.Add(Item(name, code, price, tax, nextOrder++, category, duration, toothScoped));
                dirty = true;
            }
        }

        // Saves only if a row was added or filled in, so a rerun on an up-to-date catalog writes
        // nothing.
        if (dirty) db.SaveChanges();
    }

    /// <summary>
    /// The optional parameters default to blank metadata, and every item built here starts active.
    /// </summary>
    private static ServiceCatalogItem Item(string name, string code, decimal price, TaxTreatment tax, int order, string category = "", int durationMinutes = 0, bool toothScoped = false) =>
        new()
        {
            Name = name,
            Code = code,
            Price = price,
            Tax = tax,
            IsActive = true,
            SortOrder = order,
            Category = category,
            DurationMinutes = durationMinutes,
            ToothScoped = toothScoped,
        };
}
