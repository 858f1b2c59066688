/*
 * Adapts one patient list entry for a row in a view. It pairs raw values for sorting with
 * formatted display strings. Two flags fixed at construction decide whether the national ID is
 * unmasked and whether the balance is shown.
 */
using System;
using PelviTro.Shared.Contracts;
using System.Globalization;

namespace PelviTro.Desktop.ViewModels;

public sealed class PatientRowViewModel
{
    private readonly PatientListItem _p;
    private readonly bool _pii;
    private readonly bool _financial;

    public PatientRowViewModel(PatientListItem p, bool pii, bool financial)
    {
        _p = p; _pii = pii; _financial = financial;
    }

    public Guid Id => _p.Id;
    public string Code => _p.Code;
    public string FullName => _p.FullName;
    // Raw sortable fields exposed to views.
    public string SortName => _p.FullName;
    /// <summary>
    /// A missing last visit becomes DateOnly.MinValue, so undated patients sort before every dated
    /// one in ascending order.
    /// </summary>
    public DateOnly SortLastVisit => _p.LastVisit ?? DateOnly.MinValue;
    public decimal SortBalance => _p.Balance;
    public string Initials => _p.Initials;
    public string Phone => _p.Phone;

    // PII displayed as dots when masked, — when missing.
    public string NationalIdDisplay => _pii ? (_p.NationalId ?? "—") : "•••••••";

    public string LastVisitDisplay =>
        _p.LastVisit?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—";

    public bool ShowBalance => _financial;
    /// <summary>
    /// A balance of 1234.5 yields "€1,234.50"; the invariant culture keeps the separators the same
    /// whatever the user's locale.
    /// </summary>
    public string BalanceDisplay =>
        "€" + _p.Balance.ToString("#,##0.00", CultureInfo.InvariantCulture);
    public bool BalanceOwed => _p.Balance > 0;

    public string? Allergies => _p.Allergies;
    public bool HasAllergies => !string.IsNullOrWhiteSpace(_p.Allergies);
}
