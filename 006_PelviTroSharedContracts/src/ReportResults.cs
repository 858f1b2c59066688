namespace PelviTro.Shared.Contracts;

/// <summary>One sales-book row — the per-invoice slice carrying the taxable base and
/// the two (or zero, on the exemption path) VAT lines, so the register can be totalled
/// without re-deriving VAT at read time.</summary>
public sealed record SalesBookRow(
    string Number,
    DateTimeOffset IssuedAt,
    Guid PatientId,
    string PatientName,
    decimal Net,
    decimal Vat8,
    decimal Vat18,
    decimal Grand,
    Guid InvoiceId = default,
    bool IsCreditNote = false,
    decimal Exempt = 0m);

/// <summary>One patient's outstanding (unpaid, unwritten-off) balance with the issuance
/// age of their oldest unpaid invoice.</summary>
public sealed record ArAgingRow(Guid PatientId, string PatientName, decimal Outstanding, int DaysOldestUnpaid);

/// <summary>One provider's production / collection / volume lens over a period.</summary>
/// <param name="ProviderId">Null = the "anyone" pool, surfaced as its own honest line.</param>
public sealed record ProviderProductivityRow(
    Guid? ProviderId,
    string Provider,
    decimal Production,
    decimal Collected,
    int Visits,
    decimal AvgPerVisit);

/// <summary>An appointment that overlaps the requested start for the requested provider.</summary>
public sealed record AppointmentConflict(
    Guid AppointmentId,
    string PatientName,
    DateTimeOffset Start,
    int DurationMinutes);
