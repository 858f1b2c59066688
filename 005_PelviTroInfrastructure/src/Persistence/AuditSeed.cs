/*
 * Fills an empty audit log with a fixed set of sample entries spread over today and the two
 * previous UTC days, then saves them in one call. Entity ids and invoice numbers in the entries
 * are plain strings and are not looked up against other seeded tables.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Domain.Audit;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>Seeds a plausible audit trail with representative data. Idempotent — runs only
/// when the audit log is empty. All text is Albanian.</summary>
public static class AuditSeed
{
    public static void Seed(PelviTroDbContext db)
    {
        // The seed is skipped if any audit row exists at all. A partly filled log gets none of
        // these entries.
        if (db.Set<AuditLogEntry>().Any()) return;

        // The base is midnight UTC of the current day, so every timestamp moves with the day the
        // seed runs. Today's later hours, such as 16:30, can fall after the moment of seeding.
        var today = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero);
        // Each entry gives a timestamp, an actor label, a dotted action key, an entity type, an
        // entity id and an Albanian message. The array is not in time order, so readers must sort
        // by timestamp rather than rely on insertion order. Money amounts appear only inside the
        // message text, not as separate fields.
        var entries = new AuditLogEntry[]
        {
            new(today.AddHours(10).AddMinutes(45), "Dr. Arta Krasniqi", "invoice.issued", "Invoice", "2026-000123", "Faturë #2026-000123 u lëshua për Driton Hoxha, €120.00"),
            new(today.AddHours(8).AddMinutes(5),   "Blerim Rama",      "cashbox.opened", "Cashbox", "CB-0701", "Arka u hap me kusur fillestar €200.00"),
            new(today.AddHours(16).AddMinutes(30),  "Pronar",           "role.granted",   "User", "U-0042", "Roli 'Recepsion' iu dha përdoruesit Vlora Gashi"),
            new(today.AddHours(8).AddMinutes(32), "Elira Berisha", "patient.created", "Patient", "P-000006", "Pacient i ri u regjistrua: Vlora Gashi"),
            new(today.AddHours(14).AddMinutes(5), "Dr. Arta Krasniqi", "lab.case.sent", "LabCase", "L-0088", "Rasti i laboratorit u dërgua te Dental Ceram"),
            new(today.AddHours(9).AddMinutes(10), "Elira Berisha", "appointment.booked", "Appointment", "A-0311", "Termin i ri për Driton Hoxha më 02.07 ora 10:00"),
            new(today.AddHours(10).AddMinutes(47), "Blerim Rama", "payment.recorded", "Payment", "PM-0501", "Pagesë në para €120.00 për faturën #2026-000123"),
            new(today.AddHours(12).AddMinutes(20), "Elira Berisha", "inventory.adjusted", "Material", "COMP-A2", "Stok i rregulluar: Kompozit A2 −3 copë"),
            new(today.AddDays(-1).AddHours(9).AddMinutes(2),  "Blerim Rama",      "cashbox.opened", "Cashbox", "CB-0630", "Arka u hap me kusur fillestar €200.00"),
            new(today.AddDays(-1).AddHours(9).AddMinutes(40), "Elira Berisha",    "appointment.booked", "Appointment", "A-0308", "Termin i ri për Arta Berisha më 01.07 ora 09:30"),
            new(today.AddDays(-1).AddHours(11).AddMinutes(15),"Dr. Fatmir Zeka",  "patient.created", "Patient", "P-000005", "Pacient i ri u regjistrua: Leart Krasniqi"),
            new(today.AddDays(-1).AddHours(12).AddMinutes(3),  "Dr. Arta Krasniqi", "invoice.issued", "Invoice", "2026-000122", "Faturë #2026-000122 u lëshua për Leart Krasniqi, €80.00"),
            new(today.AddDays(-1).AddHours(12).AddMinutes(6),  "Blerim Rama",      "payment.recorded", "Payment", "PM-0499", "Pagesë me kartë €80.00 për faturën #2026-000122"),
            new(today.AddDays(-1).AddHours(13).AddMinutes(50), "Elira Berisha",    "inventory.adjusted", "Material", "ANEST-2", "Stok i rregulluar: Anestezi Lidokainë −5 copë"),
            new(today.AddDays(-1).AddHours(15).AddMinutes(22), "Dr. Fatmir Zeka",  "lab.case.sent", "LabCase", "L-0087", "Rasti i laboratorit u dërgua te Dental Ceram"),
            new(today.AddDays(-1).AddHours(17).AddMinutes(10), "Pronar",           "role.granted",   "User", "U-0041", "Roli 'Asistent' iu dha përdoruesit Gëzim Morina"),
            new(today.AddDays(-1).AddHours(18).AddMinutes(5),  "Blerim Rama",      "cashbox.opened", "Cashbox", "CB-0630B", "Arka u mbyll me gjendje €640.00"),
            new(today.AddDays(-2).AddHours(8).AddMinutes(48),  "Blerim Rama",      "cashbox.opened", "Cashbox", "CB-0629", "Arka u hap me kusur fillestar €200.00"),
            new(today.AddDays(-2).AddHours(9).AddMinutes(30),  "Elira Berisha",    "patient.created", "Patient", "P-000004", "Pacient i ri u regjistrua: Nora Gashi"),
            new(today.AddDays(-2).AddHours(10).AddMinutes(12), "Elira Berisha",    "appointment.booked", "Appointment", "A-0305", "Termin i ri për Nora Gashi më 30.06 ora 10:00"),
            new(today.AddDays(-2).AddHours(11).AddMinutes(40), "Dr. Arta Krasniqi","invoice.issued", "Invoice", "2026-000121", "Faturë #2026-000121 u lëshua për Nora Gashi, €45.00"),
            new(today.AddDays(-2).AddHours(11).AddMinutes(44), "Blerim Rama",      "payment.recorded", "Payment", "PM-0497", "Pagesë në para €45.00 për faturën #2026-000121"),
            new(today.AddDays(-2).AddHours(13).AddMinutes(20), "Elira Berisha",    "inventory.adjusted", "Material", "GLOVE-M", "Stok i rregulluar: Doreza M +100 copë"),
            new(today.AddDays(-2).AddHours(14).AddMinutes(55), "Dr. Arta Krasniqi","lab.case.sent", "LabCase", "L-0086", "Rasti i laboratorit u dërgua te ProLab"),
            new(today.AddDays(-2).AddHours(16).AddMinutes(15), "Pronar",           "role.granted",   "User", "U-0040", "Roli 'Mjek' iu dha përdoruesit Dr. Fatmir Zeka"),
        };

        // All entries are added together and written by a single SaveChanges. If that call fails,
        // nothing is stored, and the empty check lets a later run try again.
        db.Set<AuditLogEntry>().AddRange(entries);
        db.SaveChanges();
    }
}
