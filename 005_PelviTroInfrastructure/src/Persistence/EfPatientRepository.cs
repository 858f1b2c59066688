/*
 * Stores and reads patients through the injected EF Core context, returning list items that carry
 * each patient's outstanding balance. Every read that yields `PatientListItem` first loads
 * `Patient` rows, then passes their ids to `BalancesForAsync`. That method totals invoices,
 * payments, credit notes and refunds per invoice, fetching each in id chunks through
 * `ByIdChunksAsync`. `Map` then joins each row with its balance, which defaults to zero. Writes
 * load tracked entities, trim or null the input, refresh the name search key and call
 * `SaveChangesAsync`. New patient codes are derived from the highest existing code.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Patients;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Keeps no state of its own besides the context passed in, so every call works against that
/// context's clinic and change tracker.
/// </summary>
public sealed class EfPatientRepository(PelviTroDbContext db) : IPatientRepository
{
    public async Task<IReadOnlyList<PatientListItem>> SearchAsync(
        string? query, int? limit = null, CancellationToken ct = default)
    {
        // Queries whose normalized form is shorter than this skip the client-side phone scan
        // below.
        const int phoneQueryMinDigits = 5;

        var patients = db.Patients.AsNoTracking();
        IReadOnlyList<Patient> rows;
        if (string.IsNullOrWhiteSpace(query))
        {
            // A blank query lists patients by most recent visit first, with last name breaking
            // ties, capped at `limit` when one is given.
            var empty = patients.OrderByDescending(p => p.LastVisit).ThenBy(p => p.LastName);
            rows = limit is { } cap ? await empty.Take(cap).ToListAsync(ct) : await empty.ToListAsync(ct);
        }
        else
        {
            var folded = SearchKey.Fold(query);
            var raw = query.Trim();

            // The folded query is matched against the stored name key, and the trimmed raw query
            // against phone and code, all as substrings in SQL.
            var ranked = patients
                .Where(p => p.NameSearchKey.Contains(folded) || p.Phone.Contains(raw) || p.Code.Contains(raw))
                .OrderByDescending(p => p.LastVisit).ThenBy(p => p.LastName);
            var sqlMatches = limit is { } cap ? await ranked.Take(cap).ToListAsync(ct) : await ranked.ToListAsync(ct);

            var queryDigits = PhoneSearch.Normalize(query);
            // The fallback scan runs only when there is room left, either because there is no
            // limit or because SQL returned fewer rows than it. For example, limit 20 with 20 SQL
            // matches skips it.
            if (queryDigits.Length >= phoneQueryMinDigits && (limit is not { } c2 || sqlMatches.Count < c2))
            {
                // Ids already found by SQL are remembered so the scan never adds the same patient
                // twice.
                var seen = sqlMatches.Select(p => p.Id).ToHashSet();
                // This is how many extra rows may still be added: limit 20 with 12 SQL matches
                // gives 8. With no limit it is `int.MaxValue`, so the scan reads the whole table.
                var want = (limit is { } c3 ? c3 : int.MaxValue) - sqlMatches.Count;
                var extra = new List<Patient>();
                // Streams every patient in the same visit order and compares normalized stored
                // phones, catching numbers that the raw SQL substring missed because they are
                // formatted differently. It stops as soon as `want` extras are found.
                await foreach (var p in patients.OrderByDescending(p => p.LastVisit).ThenBy(p => p.LastName).AsAsyncEnumerable().WithCancellation(ct))
                {
                    if (extra.Count >= want) break;
                    if (!seen.Contains(p.Id) && PhoneSearch.Normalize(p.Phone).Contains(queryDigits))
                        extra.Add(p);
                }
                // Extras are appended after all SQL matches, so the result is not one merged visit
                // order.
                rows = sqlMatches.Concat(extra).ToList();
            }
            else
            {
                rows = sqlMatches;
            }
        }

        // Trims to the limit once more, whichever branch produced the rows.
        if (limit is { } cap2 && rows.Count > cap2) rows = rows.Take(cap2).ToList();
        // Balances are fetched once for the final rows only, not per patient.
        var balances = await BalancesForAsync(rows.Select(p => p.Id).ToList(), ct);
        return rows.Select(p => Map(p, Owed(balances, p.Id))).ToList();
    }

    /// <summary>
    /// Uses the same SQL predicate as `SearchAsync` but not its normalized-phone scan. The count
    /// can therefore be lower than the number of rows an unlimited search returns.
    /// </summary>
    public async Task<int> CountAsync(string? query = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(query))
            return await db.Patients.AsNoTracking().CountAsync(ct);

        var folded = SearchKey.Fold(query);
        var raw = query.Trim();
        return await db.Patients.AsNoTracking()
            .Where(p => p.NameSearchKey.Contains(folded) || p.Phone.Contains(raw) || p.Code.Contains(raw))
            .CountAsync(ct);
    }

    public async Task<IReadOnlyList<PatientListItem>> ByIdsAsync(
        IReadOnlyCollection<Guid> ids, CancellationToken ct = default)
    {
        // An empty id set returns at once without touching the database.
        if (ids.Count == 0) return [];
        // Unknown ids simply produce no row, and repeated ids still yield each patient once,
        // because matching uses `Contains`.
        var rows = await ByIdChunksAsync(
            ids as IReadOnlyList<Guid> ?? ids.ToList(),
            chunk => db.Patients.AsNoTracking().Where(p => chunk.Contains(p.Id)), ct);
        var balances = await BalancesForAsync(rows.Select(p => p.Id).ToList(), ct);
        // Ordering happens in memory because rows arrive chunk by chunk.
        return rows
            .OrderByDescending(p => p.LastVisit).ThenBy(p => p.LastName)
            .Select(p => Map(p, Owed(balances, p.Id)))
            .ToList();
    }

    /// <summary>
    /// Unfiltered id/national-id/phone/name rows, last-seen first, in one round-trip.
    /// </summary>
    public async Task<IReadOnlyList<PatientDuplicateRow>> NamesForDuplicateScanAsync(CancellationToken ct = default)
        => await db.Patients.AsNoTracking()
            .OrderByDescending(p => p.LastVisit).ThenBy(p => p.LastName)
            .Select(p => new PatientDuplicateRow(
                p.Id, p.NationalId,
                p.Phone,
                p.FirstName + " " + p.LastName))
            .ToListAsync(ct);

    /// <summary>
    /// Finds exact matches, not substrings, on normalized phone or folded full name. A phone counts
    /// only if its normalized form has at least six characters, and if neither phone nor name is
    /// usable the result is empty.
    /// </summary>
    public async Task<IReadOnlyList<PatientListItem>> FindSimilarAsync(
        string firstName, string lastName, string phone, CancellationToken ct = default)
    {
        var foldedName = SearchKey.Fold(firstName + " " + lastName);
        var normPhone = PhoneSearch.Normalize(phone);
        var hasPhone = normPhone.Length >= 6;
        var hasName = !string.IsNullOrWhiteSpace(foldedName);
        if (!hasPhone && !hasName) return [];

        // Loads the whole patient table, because the comparison runs `Fold` and `Normalize` on
        // stored values in memory.
        var all = await db.Patients.AsNoTracking().ToListAsync(ct);
        var matches = all
            .Where(p => (hasPhone && PhoneSearch.Normalize(p.Phone) == normPhone)
                     || (hasName && SearchKey.Fold(p.FullName) == foldedName))
            .OrderByDescending(p => p.LastVisit).ThenBy(p => p.LastName)
            .ToList();

        var balances = await BalancesForAsync(matches.Select(p => p.Id).ToList(), ct);
        return matches.Select(p => Map(p, Owed(balances, p.Id))).ToList();
    }

    /// <summary>
    /// Returns null for an unknown id; otherwise the balance comes from a single-id
    /// `BalancesForAsync` call.
    /// </summary>
    public async Task<PatientListItem?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var p = await db.Patients.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (p is null) return null;

        var balances = await BalancesForAsync([id], cancellationToken);
        return Map(p, Owed(balances, p.Id));
    }

    public async Task<Guid> CreateAsync(CreatePatientInput input, CancellationToken cancellationToken = default)
    {
        // Codes never get reused: derive the next number from the highest existing code,
        // tombstoned (merged) patients included, since their codes still hold the unique index.
        var sequence = NextSequence(
            await db.Patients.IgnoreQueryFilters().Where(p => p.ClinicId == db.CurrentClinicId)
                .Select(p => p.Code).ToListAsync(cancellationToken));

        var patient = new Patient
        {
            Code = PatientCode.From(sequence),
            FirstName = (input.FirstName ?? string.Empty).Trim(),
            LastName = (input.LastName ?? string.Empty).Trim(),
            Phone = (input.Phone ?? string.Empty).Trim(),
            NationalId = string.IsNullOrWhiteSpace(input.NationalId) ? null : input.NationalId.Trim(),
            DateOfBirth = input.BirthDate,
            Allergies = string.IsNullOrWhiteSpace(input.Allergies) ? null : input.Allergies.Trim(),
            BillToCompanyId = input.BillToCompanyId,
            HouseholdId = input.HouseholdId,
            GuardianPatientId = input.GuardianPatientId,
            AddressStreet = Clean(input.AddressStreet),
            AddressCity = Clean(input.AddressCity),
            AddressPostalCode = Clean(input.AddressPostalCode),
            Status = PatientStatus.Active,
        };
        // The search key must be rebuilt from the new names before saving, or `SearchAsync` and
        // `CountAsync` would not find this patient by name.
        patient.RefreshSearchKey();

        db.Patients.Add(patient);
        await db.SaveChangesAsync(cancellationToken);
        return patient.Id;
    }

    public async Task<PatientEditData?> GetForEditAsync(Guid id, CancellationToken ct = default)
    {
        var p = await db.Patients.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return p is null ? null : new PatientEditData(
            p.FirstName, p.LastName, p.Phone, p.NationalId, p.DateOfBirth, p.Allergies,
            p.BillToCompanyId, p.HouseholdId, p.GuardianPatientId,
            p.AddressStreet, p.AddressCity, p.AddressPostalCode);
    }

    public async Task UpdateAsync(Guid id, CreatePatientInput input, CancellationToken ct = default)
    {
        // Loaded with tracking so the assignments below are written by `SaveChangesAsync`. A
        // missing id returns without any error.
        var p = await db.Patients.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (p is null) return;
        p.FirstName = (input.FirstName ?? string.Empty).Trim();
        p.LastName = (input.LastName ?? string.Empty).Trim();
        p.Phone = (input.Phone ?? string.Empty).Trim();
        p.NationalId = string.IsNullOrWhiteSpace(input.NationalId) ? null : input.NationalId.Trim();
        p.DateOfBirth = input.BirthDate;
        p.Allergies = string.IsNullOrWhiteSpace(input.Allergies) ? null : input.Allergies.Trim();
        p.BillToCompanyId = input.BillToCompanyId;
        p.HouseholdId = input.HouseholdId;
        // A patient can't be their own guardian — silently keep them standalone
        // rather than writing a self-reference.
        p.GuardianPatientId = input.GuardianPatientId == id ? null : input.GuardianPatientId;
        p.AddressStreet = Clean(input.AddressStreet);
        p.AddressCity = Clean(input.AddressCity);
        p.AddressPostalCode = Clean(input.AddressPostalCode);
        // Code and status are left unchanged. The search key is rebuilt because the names may have
        // changed.
        p.RefreshSearchKey();
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Sorted in memory with ordinal case-insensitive comparison rather than by the database
    /// collation.
    /// </summary>
    public async Task<IReadOnlyList<HouseholdRow>> ListHouseholdsAsync(CancellationToken ct = default)
        => (await db.Households.AsNoTracking().ToListAsync(ct))
            .OrderBy(h => h.Name, StringComparer.OrdinalIgnoreCase)
            .Select(h => new HouseholdRow(h.Id, h.Name))
            .ToList();

    public async Task<Guid> CreateHouseholdAsync(string name, CancellationToken ct = default)
    {
        // Blank names throw before anything is added to the context.
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("A household needs a name.");
        var household = new Household { Name = name.Trim() };
        db.Households.Add(household);
        await db.SaveChangesAsync(ct);
        return household.Id;
    }

    public async Task SetNotesAsync(Guid id, string? notes, CancellationToken ct = default)
    {
        var p = await db.Patients.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (p is null) return;
        // Blank notes are stored as null, and other notes are trimmed.
        p.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Shared by create and update so that blank address parts become null instead of empty
    /// strings.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The largest numeric code plus one, scanned in memory.
    /// </summary>
    private static int NextSequence(IReadOnlyList<string> codes)
    {
        // Takes the text after the last dash, or the whole code if there is none, and parses it as
        // an invariant integer. For example, "P-0007", "P-0012" and "X" give 12 as the largest,
        // since "X" fails to parse and is skipped, so the result is 13. No codes gives 1.
        var max = 0;
        foreach (var code in codes)
        {
            if (string.IsNullOrEmpty(code)) continue;
            var dash = code.LastIndexOf('-');
            if (int.TryParse(dash >= 0 ? code[(dash + 1)..] : code, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var n) && n > max)
                max = n;
        }

        return max + 1;
    }

    /// <summary>
    /// Status is passed as its integer value.
    /// </summary>
    private static PatientListItem Map(Patient p, decimal balance) => new(
        p.Id, p.Code, p.FullName, p.Initials(), p.Phone, p.NationalId, p.Allergies, balance, p.LastVisit, (int)p.Status);

    /// <summary>
    /// Patients with no unvoided invoices have no dictionary entry and owe 0.
    /// </summary>
    private static decimal Owed(IReadOnlyDictionary<Guid, decimal> balances, Guid patientId)
        => balances.TryGetValue(patientId, out var owed) ? owed : 0m;

    /// <summary>
    /// A single shared empty dictionary is returned for empty inputs; callers only read from it.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, decimal> EmptyBalances = new Dictionary<Guid, decimal>();

    /// <summary>
    /// Outstanding balance per patient; voided invoices don't count.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, decimal>> BalancesForAsync(
        IReadOnlyCollection<Guid> patientIds, CancellationToken ct)
    {
        // No ids means no queries at all.
        if (patientIds.Count == 0) return EmptyBalances;

        // Only id, patient and grand total are projected, and voided invoices are excluded here,
        // so their payments and credits are never fetched.
        var invoices = await ByIdChunksAsync(
            patientIds as IReadOnlyList<Guid> ?? patientIds.ToList(),
            chunk => db.Invoices.AsNoTracking()
                .Where(i => i.Status != InvoiceStatus.Voided && chunk.Contains(i.PatientId))
                .Select(i => new InvoiceLite(i.Id, i.PatientId, i.Grand)), ct);
        // Without invoices every patient owes zero, so the payment, credit and refund queries are
        // skipped.
        if (invoices.Count == 0) return EmptyBalances;

        var invoiceIds = invoices.Select(i => i.Id).ToList();
        // Payments are summed per invoice. Invoices with none are absent from the dictionary and
        // read as 0 through `BalanceOrZero`.
        var paidByInvoice = (await ByIdChunksAsync(invoiceIds,
                chunk => db.Payments.AsNoTracking()
                    .Where(p => chunk.Contains(p.InvoiceId))
                    .Select(p => new AmountLite(p.InvoiceId, p.Amount)), ct))
            .GroupBy(p => p.InvoiceId)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Amount));
        var creditByInvoice = (await ByIdChunksAsync(invoiceIds,
                chunk => db.CreditNotes.AsNoTracking()
                    .Where(c => chunk.Contains(c.InvoiceId))
                    .Select(c => new AmountLite(c.InvoiceId, c.Amount)), ct))
            .GroupBy(c => c.InvoiceId)
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Amount));
        var refundByInvoice = (await ByIdChunksAsync(invoiceIds,
                chunk => db.Refunds.AsNoTracking()
                    .Where(r => chunk.Contains(r.InvoiceId))
                    .Select(r => new AmountLite(r.InvoiceId, r.Amount)), ct))
            .GroupBy(r => r.InvoiceId)
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Amount));
        // Outstanding amounts are summed per patient and rounded once on the total, not per
        // invoice. The arguments go in the order grand, credit, paid, refund, which differs from
        // the fetch order above.
        return invoices
            .GroupBy(i => i.PatientId)
            .ToDictionary(g => g.Key, g => BillingBalance.Round(g.Sum(i => BillingBalance.Outstanding(
                i.Grand, BalanceOrZero(creditByInvoice, i.Id), BalanceOrZero(paidByInvoice, i.Id),
                BalanceOrZero(refundByInvoice, i.Id)))));
    }

    /// <summary>
    /// Keeps IN-lists well under the database's parameter limit.
    /// </summary>
    private static async Task<List<T>> ByIdChunksAsync<T>(
        IReadOnlyList<Guid> ids, Func<IReadOnlyList<Guid>, IQueryable<T>> query, CancellationToken ct)
    {
        // For example, 2000 ids run as chunks of 800, 800 and 400 in three round trips, whose
        // results are concatenated in chunk order.
        const int sqlIdChunk = 800;
        // Up to 800 ids are sent in one query, using the caller's list as is.
        if (ids.Count <= sqlIdChunk) return await query(ids).ToListAsync(ct);
        var results = new List<T>();
        for (var i = 0; i < ids.Count; i += sqlIdChunk)
        {
            var chunk = ids.Skip(i).Take(sqlIdChunk).ToList();
            results.AddRange(await query(chunk).ToListAsync(ct));
        }
        return results;
    }

    /// <summary>
    /// Same lookup-with-zero-default as `Owed`, but visible to the rest of the assembly.
    /// </summary>
    internal static decimal BalanceOrZero(IReadOnlyDictionary<Guid, decimal> d, Guid id)
        => d.TryGetValue(id, out var value) ? value : 0m;

    /// <summary>
    /// These projections keep the balance queries to the few columns they need.
    /// </summary>
    private sealed record InvoiceLite(Guid Id, Guid PatientId, decimal Grand);
    private sealed record AmountLite(Guid InvoiceId, decimal Amount);
}
