using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Application;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Billing;
using PelviTro.Export;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// Reports: sales book (with void, credit note and refund per row), AR aging, provider
/// productivity and cash flow for a date range, exported to PDF or CSV; and the accounting period
/// close/reopen of recent months.
/// </summary>
public sealed partial class ReportsViewModel : ViewModelBase
{
    private readonly IReportingService _reports;
    private readonly ICashflowQueries _cashflow;
    private readonly IPeriodLockService _periods;
    private readonly IInvoiceService _invoices;
    private readonly ICreditNoteService _creditNotes;
    private readonly IFileSaveService _fileSave;
    private readonly IClinicSettingsService _settings;
    private readonly ILocalizationService _loc;
    private readonly TimeProvider _clock;
    private readonly LocationContext? _locations;
    private readonly bool _canVoidInvoice;
    private readonly bool _canClosePeriod;

    /// <param name="canVoidInvoice">Void, credit note and refund on sales-book rows.</param>
    /// <param name="canClosePeriod">Close and reopen on the period months.</param>
    public ReportsViewModel(IReportingService reports, ICashflowQueries cashflow, IPeriodLockService periods,
        IInvoiceService invoices, ICreditNoteService creditNotes, IFileSaveService fileSave,
        IClinicSettingsService settings, ILocalizationService loc, TimeProvider clock,
        LocationContext? locations = null, bool canVoidInvoice = false, bool canClosePeriod = false)
    {
        _reports = reports; _cashflow = cashflow; _periods = periods; _invoices = invoices;
        _creditNotes = creditNotes; _fileSave = fileSave; _settings = settings; _loc = loc;
        _clock = clock; _locations = locations; _canVoidInvoice = canVoidInvoice; _canClosePeriod = canClosePeriod;
        // The range opens on the current month up to today.
        var today = clock.GetLocalNow().Date;
        // The clock is injected. Opened on the 20th of a month, for example, the range runs from
        // the 1st to the 20th of that month.
        _from = new DateTime(today.Year, today.Month, 1);
        _to = today;
        _loc.CultureChanged += (_, _) => OnPropertyChanged(string.Empty);
    }

    // ---- range and definition ------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PeriodLabel))] private DateTime? _from;
    /// <summary>
    /// Either end may be cleared in the picker; FromDate and ToDate then use today instead.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PeriodLabel))] private DateTime? _to;

    /// <summary>0 sales book, 1 AR aging, 2 provider productivity, 3 cash flow.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSalesBook), nameof(ShowArAging), nameof(ShowProductivity), nameof(ShowCashflow))]
    private int _definitionIndex;

    /// <summary>
    /// The flags follow the index mapping above, so an index outside 0–3 shows no report.
    /// </summary>
    public bool ShowSalesBook => DefinitionIndex == 0;
    public bool ShowArAging => DefinitionIndex == 1;
    public bool ShowProductivity => DefinitionIndex == 2;
    public bool ShowCashflow => DefinitionIndex == 3;

    /// <summary>
    /// A cleared From falls back to today, so the range shrinks to a single day when To is today as
    /// well.
    /// </summary>
    private DateOnly FromDate => DateOnly.FromDateTime(From ?? _clock.GetLocalNow().Date);
    private DateOnly ToDate => DateOnly.FromDateTime(To ?? _clock.GetLocalNow().Date);

    [ObservableProperty] private string? _exportMessage;
    [ObservableProperty] private string? _periodMessage;

    public ObservableCollection<SalesBookRowViewModel> SalesBook { get; } = new();
    public ObservableCollection<ArAgingRowViewModel> ArAging { get; } = new();
    public ObservableCollection<ProviderProductivityRowViewModel> Productivity { get; } = new();
    public ObservableCollection<CashflowLineViewModel> CashflowIn { get; } = new();
    public ObservableCollection<CashflowLineViewModel> CashflowOut { get; } = new();
    public ObservableCollection<CashflowLineViewModel> CashflowTotals { get; } = new();
    public ObservableCollection<PeriodMonthRowViewModel> PeriodMonths { get; } = new();

    // ---- texts -------------------------------------------------------------

    public string Subtitle => _loc["Reports.subtitle"];
    public string BuilderTitle => _loc["Reports.builder"];
    public string PreviewTitle => _loc["Reports.preview"];
    public string DefinitionLabel => _loc["Reports.definition"];
    public string FromLabel => _loc["Reports.from"];
    public string ToLabel => _loc["Reports.to"];
    public string GenerateLabel => _loc["Reports.generate"];
    public string ExportPdfLabel => _loc["Reports.exportPdf"];
    public string ExportCsvLabel => _loc["Reports.exportCsv"];
    public string SalesBookTitle => _loc["Reports.salesBook"];
    public string ArTitle => _loc["Reports.ar"];
    public string ProductivityTitle => _loc["Reports.productivity"];
    public string CashflowTitle => _loc["Reports.cashflow"];
    public string CashflowInLabel => _loc["Reports.cashflowIn"];
    public string CashflowOutLabel => _loc["Reports.cashflowOut"];
    public string ColNumber => _loc["Reports.col.number"];
    public string ColPatient => _loc["Reports.col.patient"];
    public string ColGrand => _loc["Reports.col.grand"];
    public string ColOutstanding => _loc["Reports.col.outstanding"];
    public string ColDays => _loc["Reports.col.days"];
    public string ColProvider => _loc["Reports.col.provider"];
    public string ColProduction => _loc["Reports.col.production"];
    public string ColCollected => _loc["Reports.col.collected"];
    public string ColVisits => _loc["Reports.col.visits"];
    public string ColAvg => _loc["Reports.col.avg"];
    public string PeriodTitle => _loc["Period.title"];
    public string PeriodSubtitle => _loc["Period.subtitle"];

    public string PeriodLabel => $"{_loc["Reports.range"]}: {FromDate:yyyy-MM-dd} – {ToDate:yyyy-MM-dd}";

    /// <summary>Row count and grand total of the sales book, or "No entries".</summary>
    public string SalesCount => SalesBook.Count == 0 ? _loc["Reports.empty"]
        : $"{SalesBook.Count} · {_loc["Reports.total"]} {MoneyFormatter.Current.FormatSigned(_salesTotal)}";

    /// <summary>
    /// This is summed in GenerateAsync from the same rows that fill SalesBook. SalesCount is raised
    /// there by hand, because collection changes don't raise it.
    /// </summary>
    private decimal _salesTotal;

    // ---- generate ------------------------------------------------------------

    /// <summary>Reads the four reports for the range and the recent months.</summary>
    [RelayCommand]
    public async Task GenerateAsync()
    {
        // Sales, aging and productivity come from one FetchAsync; cash flow and the months are
        // read after them.
        var (sales, aging, productivity) = await FetchAsync();
        SalesBook.Clear();
        // _canVoidInvoice is passed twice: it gates void, and also credit note and refund.
        foreach (var r in sales)
            SalesBook.Add(new SalesBookRowViewModel(r, _loc, VoidInvoiceAsync, _canVoidInvoice,
                IssueCreditNoteAsync, RefundAsync, _canVoidInvoice));
        // This is the plain sum of Grand. Rows of 100, 250 and -50 give 300, shown signed.
        _salesTotal = sales.Sum(r => r.Grand);
        OnPropertyChanged(nameof(SalesCount));

        ArAging.Clear();
        foreach (var r in aging) ArAging.Add(new ArAgingRowViewModel(r));
        Productivity.Clear();
        foreach (var r in productivity) Productivity.Add(new ProviderProductivityRowViewModel(r));

        var flow = await _cashflow.ForRangeAsync(FromDate, ToDate);
        CashflowIn.Clear();
        foreach (var r in flow.In) CashflowIn.Add(new CashflowLineViewModel(MethodLabel(r.Method), r.Amount));
        CashflowOut.Clear();
        // The expense label key is "Expense.cat." followed by the category value.
        foreach (var r in flow.Out) CashflowOut.Add(new CashflowLineViewModel(_loc[$"Expense.cat.{r.Category}"], r.Amount));
        CashflowTotals.Clear();
        // The totals and the net come from the service; they are not summed here.
        CashflowTotals.Add(new CashflowLineViewModel(_loc["Reports.cashflowTotalIn"], flow.TotalIn));
        CashflowTotals.Add(new CashflowLineViewModel(_loc["Reports.cashflowTotalOut"], flow.TotalOut));
        CashflowTotals.Add(new CashflowLineViewModel(_loc["Reports.cashflowNet"], flow.Net));

        // The months reload on every generate, so the close/reopen list stays in step with the
        // reports.
        await LoadMonthsAsync();
    }

    /// <summary>
    /// Any method other than cash or card, including an unknown number, is labelled as bank.
    /// </summary>
    private string MethodLabel(int method) => (PaymentMethod)method switch
    {
        PaymentMethod.Cash => _loc["PatientProfile.methodCash"],
        PaymentMethod.Card => _loc["PatientProfile.methodCard"],
        _ => _loc["PatientProfile.methodBank"],
    };

    private async Task<(IReadOnlyList<SalesBookRow>, IReadOnlyList<ArAgingRow>, IReadOnlyList<ProviderProductivityRow>)> FetchAsync()
    {
        // The location is read once so all three reports use the same one; without a
        // LocationContext it is null.
        var location = _locations?.CurrentLocationId;
        // Aging is taken as of the range's last day.
        return (await _reports.SalesBookAsync(FromDate, ToDate, location),
            await _reports.ArAgingAsync(ToDate, location),
            await _reports.ProviderProductivityAsync(FromDate, ToDate, location));
    }

    // ---- export --------------------------------------------------------------

    private ReportPdfLabels Labels() => new(
        _loc["Nav.reports"], _loc["Reports.range"], _loc["Reports.salesBook"], _loc["Reports.ar"],
        _loc["Reports.total"], _loc["Reports.generated"], _loc["Reports.col.number"], _loc["Reports.col.issued"],
        _loc["Reports.col.patient"], _loc["Reports.col.grand"], _loc["Reports.col.outstanding"],
        _loc["Reports.col.days"], _loc["Reports.col.net"], _loc["Reports.col.vat8"], _loc["Reports.col.vat18"],
        _loc["Reports.col.exempt"], _loc["Reports.productivity"], _loc["Reports.col.provider"],
        _loc["Reports.col.production"], _loc["Reports.col.collected"], _loc["Reports.col.visits"],
        _loc["Reports.col.avg"]);

    /// <summary>
    /// The labels are positional and must keep ReportPdfLabels' order.
    /// </summary>
    [RelayCommand]
    private Task ExportPdfAsync() => ExportAsync("pdf", "PDF", async (sales, aging, productivity) =>
    {
        // Clinic settings are read at export time, for the clinic name and the VAT regime flag.
        var settings = await _settings.GetAsync();
        return ReportDocument.BuildPdf(settings.DisplayName, FromDate, ToDate, sales, aging, Labels(),
            _clock.GetLocalNow().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), productivity,
            settings.VatRegime == 1);
    });

    [RelayCommand]
    private Task ExportCsvAsync() => ExportAsync("csv", "CSV", async (sales, aging, productivity) =>
    {
        var settings = await _settings.GetAsync();
        // The CSV is written as UTF-8; GetBytes adds no byte-order mark.
        return Encoding.UTF8.GetBytes(ReportDocument.BuildCsv(sales, aging, Labels(), productivity,
            settings.VatRegime == 1));
    });

    /// <summary>Builds the file from the range's data and saves it; a cancelled dialog says nothing.</summary>
    private async Task ExportAsync(string extension, string typeName,
        Func<IReadOnlyList<SalesBookRow>, IReadOnlyList<ArAgingRow>, IReadOnlyList<ProviderProductivityRow>, Task<byte[]>> build)
    {
        try
        {
            // The range's data is fetched again, not taken from the shown rows, so the file
            // matches the current range even when Generate wasn't pressed.
            var (sales, aging, productivity) = await FetchAsync();
            var content = await build(sales, aging, productivity);
            // The name carries both ends of the range as yyyyMMdd. A null path means the dialog
            // was cancelled.
            var saved = await _fileSave.SaveAsync($"Report-{FromDate:yyyyMMdd}-{ToDate:yyyyMMdd}", extension, typeName, content);
            if (saved is not null)
                ExportMessage = string.Format(CultureInfo.InvariantCulture, _loc["Reports.exportSaved"], Path.GetFileName(saved));
        }
        catch
        {
            // Any failure while fetching, building or saving shows the one generic message.
            ExportMessage = _loc["Reports.exportFailed"];
        }
    }

    // ---- sales-book corrections ----------------------------------------------

    private async Task VoidInvoiceAsync(Guid invoiceId, string reason)
    {
        try
        {
            // After the void the whole report set is regenerated so the row and the totals reflect
            // it. The message is set only after that completes.
            await _invoices.VoidAsync(invoiceId, reason);
            await GenerateAsync();
            ExportMessage = _loc["Invoice.voided"];
        }
        catch (InvalidOperationException ex)
        {
            // A refusal from the invoice service becomes a localized message; other failures get
            // the generic one.
            ExportMessage = CorrectionsShared.VoidRefusal(ex, _loc);
        }
        catch
        {
            ExportMessage = _loc["Invoice.voidFailed"];
        }
    }

    private async Task IssueCreditNoteAsync(Guid invoiceId, decimal amount, string reason)
    {
        try
        {
            await _creditNotes.IssueCreditNoteAsync(invoiceId, amount, reason);
            await GenerateAsync();
            ExportMessage = _loc["Credit.issued"];
        }
        catch (InvalidOperationException ex)
        {
            // The service's own message is shown as it is.
            ExportMessage = ex.Message;
        }
        catch
        {
            ExportMessage = _loc["Credit.failed"];
        }
    }

    private async Task RefundAsync(Guid invoiceId, decimal amount, PaymentMethod method, string reason)
    {
        try
        {
            await _creditNotes.RefundAsync(invoiceId, amount, method, reason);
            await GenerateAsync();
            ExportMessage = _loc["Refund.issued"];
        }
        catch (InvalidOperationException ex)
        {
            ExportMessage = ex.Message;
        }
        catch
        {
            ExportMessage = _loc["Refund.failed"];
        }
    }

    // ---- period close ----------------------------------------------------------

    private async Task LoadMonthsAsync()
    {
        // The 12 most recent months are listed.
        var months = await _periods.RecentMonthsAsync(12);
        PeriodMonths.Clear();
        // _canClosePeriod decides whether each row offers close and reopen.
        foreach (var m in months) PeriodMonths.Add(new PeriodMonthRowViewModel(m, _loc, CloseMonthAsync, ReopenMonthAsync, _canClosePeriod));
    }

    private async Task CloseMonthAsync(int year, int month, string? note)
    {
        try
        {
            await _periods.CloseAsync(year, month, note);
            PeriodMessage = _loc["Period.closedOk"];
        }
        catch
        {
            PeriodMessage = _loc["Period.failed"];
        }
        // The months reload after success and failure alike, so the rows show the state the
        // service holds.
        await LoadMonthsAsync();
    }

    private async Task ReopenMonthAsync(int year, int month)
    {
        try
        {
            await _periods.ReopenAsync(year, month);
            PeriodMessage = _loc["Period.reopenedOk"];
        }
        catch
        {
            PeriodMessage = _loc["Period.failed"];
        }
        await LoadMonthsAsync();
    }
}
