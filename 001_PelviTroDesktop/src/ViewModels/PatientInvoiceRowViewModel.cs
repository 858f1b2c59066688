using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Billing;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>One invoice of the patient: receipt PDF, and where allowed pay, void, credit note, refund.</summary>
public sealed partial class PatientInvoiceRowViewModel : ObservableObject
{
    readonly PatientInvoiceLine _line;
    readonly Func<Guid, Task> _receipt;
    readonly ILocalizationService? _loc;
    readonly Func<Guid, decimal, PaymentMethod, Task>? _pay;
    readonly Func<Guid, string, Task>? _void;
    readonly Func<Guid, decimal, string?, Task>? _credit;
    readonly Func<Guid, decimal, PaymentMethod, string?, Task>? _refund;

    public PatientInvoiceRowViewModel(PatientInvoiceLine line, Func<Guid, Task> receipt,
        ILocalizationService? loc = null,
        Func<Guid, decimal, PaymentMethod, Task>? pay = null, bool canPay = false, bool canSeeFinancial = true,
        Func<Guid, string, Task>? voidInvoice = null, bool canVoid = false,
        Func<Guid, decimal, string?, Task>? credit = null,
        Func<Guid, decimal, PaymentMethod, string?, Task>? refund = null, bool canCorrect = false)
    {
        // Every action is optional. Each Can flag requires its delegate, so the commands' "!" only
        // runs on a delegate that is present.
        _line = line; _receipt = receipt; _loc = loc; _pay = pay; _void = voidInvoice; _credit = credit; _refund = refund;
        ShowAmounts = canSeeFinancial;
        // A voided invoice takes no payment and is not voided again.
        var voided = line.Status == nameof(InvoiceStatus.Voided);
        // This is worked out once, from the line as loaded. The row does not change after a
        // payment.
        CanPay = canPay && pay is not null && Outstanding > 0m && !voided;
        CanVoid = canVoid && voidInvoice is not null && !voided;
        // Unlike pay and void, corrections are not blocked for a voided invoice.
        CanCorrect = canCorrect && credit is not null && refund is not null;
        // The field is prefilled with the full outstanding amount, for example 125.5 becomes
        // "125.50".
        _payAmount = Outstanding.ToString("0.00", CultureInfo.InvariantCulture);
    }

    public Guid Id => _line.Id;
    public string Number => _line.Number;
    public string Issued => _line.IssuedAt.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public string Grand => MoneyFormatter.Current.Format(_line.Grand);
    public string Paid => MoneyFormatter.Current.Format(_line.Paid);
    public string Status => _line.Status;
    public decimal Outstanding => _line.Outstanding;
    public string OutstandingText => MoneyFormatter.Current.Format(Outstanding);
    public bool ShowAmounts { get; }
    public bool CanPay { get; }
    public bool CanVoid { get; }
    public bool CanCorrect { get; }

    public string ReceiptLabel => L("PatientProfile.receipt");
    public string PayLabel => L("PatientProfile.pay");
    public string VoidLabel => L("Invoice.void");
    public string CreditLabel => L("Credit.confirm");
    public string RefundLabel => L("Refund.confirm");
    public string RefundMethodLabel => L("Refund.method");
    public string AmountLabel => L("Credit.amount");
    public string ReasonLabel => L("Credit.reason");
    public string OutstandingLabel => L("PatientProfile.outstanding");
    public string[] Methods => [L("PatientProfile.methodCash"), L("PatientProfile.methodCard"), L("PatientProfile.methodBank")];

    /// <summary>
    /// Without a localization service, each label shows its key.
    /// </summary>
    string L(string key) => _loc?[key] ?? key;

    [ObservableProperty] string _payAmount;
    /// <summary>Index into <see cref="Methods"/>: cash, card, bank transfer.</summary>
    [ObservableProperty] int _methodIndex;
    /// <summary>The refund's own index into <see cref="Methods"/>.</summary>
    [ObservableProperty] int _refundMethodIndex;
    [ObservableProperty] string _reason = "";
    [ObservableProperty] string _correctionAmount = "";

    [RelayCommand]
    Task Receipt() => _receipt(_line.Id);

    [RelayCommand]
    Task Pay() => CanPay && TryAmount(PayAmount, out var a) ? _pay!(_line.Id, a, (PaymentMethod)MethodIndex) : Task.CompletedTask;

    /// <summary>
    /// The reason is passed as typed, which may be empty.
    /// </summary>
    [RelayCommand]
    Task Void() => CanVoid ? _void!(_line.Id, Reason) : Task.CompletedTask;

    [RelayCommand]
    Task Credit() => CanCorrect && TryAmount(CorrectionAmount, out var a) ? _credit!(_line.Id, a, Reason) : Task.CompletedTask;

    [RelayCommand]
    Task Refund() => CanCorrect && TryAmount(CorrectionAmount, out var a)
        ? _refund!(_line.Id, a, (PaymentMethod)RefundMethodIndex, Reason) : Task.CompletedTask;

    /// <summary>
    /// A comma becomes a dot, so "12,50" reads as 12.50. A thousands comma breaks this, since
    /// "1,250.00" becomes "1.250.00" and fails. Zero and negative amounts are rejected.
    /// </summary>
    static bool TryAmount(string text, out decimal amount) =>
        decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount) && amount > 0m;
}
