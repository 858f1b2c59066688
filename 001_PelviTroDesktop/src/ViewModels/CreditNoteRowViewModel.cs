using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One issued credit note in the patient's corrections ledger; exports as PDF.</summary>
public sealed partial class CreditNoteRowViewModel(PatientCreditNoteLine cn, ILocalizationService loc, Func<Guid, Task> export)
{
    public Guid Id => cn.Id;
    public string Title => loc["Credit.note"] + " " + cn.Number;
    /// <summary>
    /// The issue day in local time, in ISO form whatever the UI culture.
    /// </summary>
    public string IssuedAt => cn.IssuedAt.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public string InvoiceNumber => cn.InvoiceNumber;
    public string Amount => MoneyFormatter.Current.Format(cn.Amount);
    public string Reason => cn.Reason;
    public string PdfLabel => loc["Credit.pdf"];

    [RelayCommand]
    Task Export() => export(cn.Id);
}
