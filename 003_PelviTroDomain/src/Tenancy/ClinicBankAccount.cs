using PelviTro.Domain.Common;

namespace PelviTro.Domain.Tenancy;

/// <summary>
/// A bank account the clinic prints on invoices and quotes, so a patient pays
/// the right account. Exactly one is <see cref="IsPrimary"/> at a time (the one
/// used by default and shown first); extras suit a clinic that collects in both
/// euro and lek, or rotates accounts. Clinic-scoped — it is clinic-level data
/// that rides on <see cref="IClinicOwned"/> sync.
/// </summary>
public sealed class ClinicBankAccount : Entity, IClinicOwned
{
    /// <summary>
    /// Sync partition key from IClinicOwned; the single-primary rule is not checked in this class,
    /// so writers must clear the old primary when setting a new one.
    /// </summary>
    public Guid ClinicId { get; set; }

    /// <summary>What the printed row is labelled, e.g. "EUR", "ALL", "Payroll".</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>The bank's name. The payee is not repeated here — the Payee string
    /// is composed from the clinic's LegalName + Nuis on every print.</summary>
    public string BankName { get; set; } = string.Empty;

    /// <summary>
    /// Kept as a plain string; this class applies no format or checksum check.
    /// </summary>
    public string Iban { get; set; } = string.Empty;

    /// <summary>The default/primary account — at most one per clinic.</summary>
    public bool IsPrimary { get; set; }

    /// <summary>Position in the editor / printed order.</summary>
    public int SortOrder { get; set; }
}
