using System.Globalization;
using PelviTro.Application;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One refund paid back against a patient's invoice.</summary>
public sealed class RefundRowViewModel(PatientRefundLine r, ILocalizationService loc)
{
    public Guid Id => r.Id;
    public string Title => loc["Refund.title"];
    /// <summary>
    /// The refund time is converted to the machine's local zone before the date is taken. Near
    /// midnight it can fall on a different day than the stored value's own date.
    /// </summary>
    public string RefundedAt => r.RefundedAt.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public string InvoiceNumber => r.InvoiceNumber;
    public string Amount => MoneyFormatter.Current.Format(r.Amount);
    public string Method => r.Method;
    public string Reason => r.Reason;
}
