/*
 * Wraps one sales-book row and adds three confirm-gated actions to it: void, credit note and
 * refund. Each action runs through a callback given to the constructor, and a missing callback or
 * a false permission flag turns that action off. The state of each inline form is held in
 * observable properties so the view can bind to it: whether it is open, the typed amount and
 * reason, and a busy flag. Each confirm command checks its guard again, sets a busy flag for the
 * await, and closes its form in finally, whether the callback succeeds or throws.
 * CorrectionsShared parses the typed amounts and turns a refused void into display text.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application;
using PelviTro.Domain.Billing;
using PelviTro.Desktop.Localization;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>A single row of the Reports → Sales book.
/// Exposes UI-friendly projections of the journal data
/// (formatted date, signed money display, and a credit-note indicator).</summary>
public sealed partial class SalesBookRowViewModel : ObservableObject
{
    private readonly SalesBookRow _r;
    private readonly ILocalizationService? _loc;
    private readonly Func<Guid, string, Task>? _void;
    private readonly bool _canVoid;
    private readonly Func<Guid, decimal, string, Task>? _credit;
    private readonly Func<Guid, decimal, PaymentMethod, string, Task>? _refund;
    private readonly bool _canCorrect;

    /// <summary>
    /// Every action argument is optional. With the defaults, both permission flags are false, so
    /// the row is display-only, and each label falls back to its built-in English text because the
    /// localization service is null.
    /// </summary>
    public SalesBookRowViewModel(SalesBookRow r, ILocalizationService? loc = null,
        Func<Guid, string, Task>? voidInvoice = null, bool canVoid = false,
        Func<Guid, decimal, string, Task>? credit = null,
        Func<Guid, decimal, PaymentMethod, string, Task>? refund = null,
        bool canCorrect = false)
    {
        _r = r; _loc = loc; _void = voidInvoice; _canVoid = canVoid;
        _credit = credit; _refund = refund; _canCorrect = canCorrect;
    }

    public string Number => _r.Number;
    public string IssuedDisplay => _r.IssuedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public string PatientName => _r.PatientName;
    public bool IsCreditNote => _r.IsCreditNote;

    public string GrandDisplay => MoneyFormatter.Current.FormatSigned(_r.Grand);

    // ── Void. Confirm-gated inline form that requires a reason.
    [ObservableProperty] private bool _voidOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirmVoid))]
    private bool _voidBusy;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirmVoid))]
    private string _voidReason = "";

    /// <summary>
    /// A void needs the permission flag, a callback and a non-empty invoice id. Unlike CanCorrect,
    /// this check does not exclude credit-note rows.
    /// </summary>
    public bool CanVoid => _canVoid && _void is not null && _r.InvoiceId != Guid.Empty;
    public string VoidLabel => _loc?["Invoice.void"] ?? "Void";
    public string VoidReasonLabel => _loc?["Invoice.voidReason"] ?? "Reason";
    public string VoidConfirmLabel => string.Format(CultureInfo.InvariantCulture,
        _loc?["Invoice.voidConfirm"] ?? "Void {0}", Number);
    /// <summary>
    /// Depends on VoidBusy and VoidReason. Their NotifyPropertyChangedFor attributes make the view
    /// re-read this value as the user types or while a void is running.
    /// </summary>
    public bool CanConfirmVoid => !VoidBusy && !string.IsNullOrWhiteSpace(VoidReason);

    /// <summary>
    /// When voiding is not allowed, the toggle does nothing and the form stays as it was.
    /// </summary>
    [RelayCommand] private void ToggleVoid() { if (CanVoid) VoidOpen = !VoidOpen; }

    [RelayCommand]
    private async Task ConfirmVoid()
    {
        // The command checks every guard itself, so a call made while busy or with a blank reason
        // returns without calling the service.
        if (!CanVoid || _void is null || !CanConfirmVoid) return;
        VoidBusy = true;
        // CanConfirmVoid already rejected a whitespace-only reason, so the trimmed reason sent
        // here is never empty.
        try { await _void(_r.InvoiceId, VoidReason.Trim()); }
        finally { VoidBusy = false; VoidOpen = false; }
    }

    // ── Corrections: only on a non-credit invoice row when
    // corrections are allowed. Independent confirm-gated forms.
    [ObservableProperty] private bool _creditOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirmCredit))]
    private string _creditAmount = "";
    [ObservableProperty] private string _creditReason = "";

    [ObservableProperty] private bool _refundOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirmRefund))]
    private string _refundAmount = "";
    [ObservableProperty] private string _refundReason = "";
    [ObservableProperty] private PaymentMethod _refundMethod;
    [ObservableProperty] private bool _correctBusy;

    /// <summary>
    /// Corrections are offered only on invoice rows: never on credit notes, and never on a row
    /// whose invoice id is empty.
    /// </summary>
    public bool CanCorrect => _canCorrect && !IsCreditNote && _r.InvoiceId != Guid.Empty;
    public string CreditLabel => _loc?["Credit.note"] ?? "Credit note";
    public string CreditAmountLabel => _loc?["Credit.amount"] ?? "Amount";
    public string CreditReasonLabel => _loc?["Credit.reason"] ?? "Reason";
    public string CreditConfirmLabel => _loc?["Credit.confirm"] ?? "Issue credit note";
    public string RefundLabel => _loc?["Refund.title"] ?? "Refund";
    public string RefundAmountLabel => _loc?["Refund.amount"] ?? "Amount";
    public string RefundReasonLabel => _loc?["Refund.reason"] ?? "Reason";
    public string RefundConfirmLabel => _loc?["Refund.confirm"] ?? "Refund";
    public string MethodCashLabel => _loc?["PatientProfile.methodCash"] ?? "Cash";
    public string MethodCardLabel => _loc?["PatientProfile.methodCard"] ?? "Card";
    public string MethodBankLabel => _loc?["PatientProfile.methodBank"] ?? "Bank";
    /// <summary>
    /// A credit or refund can be confirmed once its amount parses to more than zero; the reason may
    /// be empty. Both forms share CorrectBusy, so a running correction blocks the other form as
    /// well.
    /// </summary>
    public bool CanConfirmCredit => !CorrectBusy && CorrectionsShared.ParseAmount(CreditAmount) > 0m;
    public bool CanConfirmRefund => !CorrectBusy && CorrectionsShared.ParseAmount(RefundAmount) > 0m;

    [RelayCommand]
    private void ToggleCredit()
    {
        if (!CanCorrect) return;
        // Opening one correction form forces the other closed, so at most one of the two is shown.
        CreditOpen = !CreditOpen;
        RefundOpen = false;
    }

    [RelayCommand]
    private void ToggleRefund()
    {
        if (!CanCorrect) return;
        RefundOpen = !RefundOpen;
        CreditOpen = false;
    }

    [RelayCommand]
    private async Task ConfirmCredit()
    {
        if (!CanCorrect || _credit is null || !CanConfirmCredit) return;
        CorrectBusy = true;
        // The amount is parsed again from the text, so the value sent is the rounded one. For
        // example, "12,345" becomes 12.345 and is sent as 12.35.
        try { await _credit(_r.InvoiceId, CorrectionsShared.ParseAmount(CreditAmount), (CreditReason ?? "").Trim()); }
        finally { CorrectBusy = false; CreditOpen = false; }
    }

    [RelayCommand]
    private async Task ConfirmRefund()
    {
        if (!CanCorrect || _refund is null || !CanConfirmRefund) return;
        CorrectBusy = true;
        // A refund also sends the payment method chosen in the form, along with the amount and the
        // trimmed reason.
        try { await _refund(_r.InvoiceId, CorrectionsShared.ParseAmount(RefundAmount), RefundMethod, (RefundReason ?? "").Trim()); }
        finally { CorrectBusy = false; RefundOpen = false; }
    }
}

internal static class CorrectionsShared
{
    /// <summary>
    /// Accepts a euro sign and a comma decimal. For example, "€ 12,5" becomes " 12.5";
    /// NumberStyles.Number allows the leading space, so it parses to 12.5 and is returned as 12.50.
    /// </summary>
    public static decimal ParseAmount(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0m;
        s = s.Trim().Replace("€", "").Replace(",", ".");
        // Blank, unparsable, zero or negative input all return 0, which the confirm checks treat
        // as not confirmable. Any other value is rounded to cents, with midpoints rounded away
        // from zero.
        return decimal.TryParse(s, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && d > 0m
            ? Math.Round(d, 2, MidpointRounding.AwayFromZero) : 0m;
    }

    /// <summary>A refused void: an invoice with payments has the program's own refusal; others keep the service's reason.</summary>
    public static string VoidRefusal(InvalidOperationException ex, ILocalizationService loc) =>
        ex.Message.Contains("has payments recorded") ? loc["Invoice.voidBlockedPaid"] : ex.Message;
}
