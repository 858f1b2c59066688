/*
 * View models for the rows of an admin screen's module, subscription history, platform audit and
 * clinic lists, each wrapping one item plus an ILocalizationService. Their Refresh methods raise
 * PropertyChanged for the localized or date text so bindings re-read it, for example after a
 * language change. The module row passes itself to a caller-supplied toggle function. Its Enabled
 * never changes after construction, so any new state has to come from the caller. The clinic row
 * runs caller-supplied issue and reset functions, keyed by the clinic Id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Desktop.Localization;
using PelviTro.Domain.Tenancy;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>Wiersz uprawnienia modułu (klucz + stan włączenia, przełączanie).</summary>
public sealed partial class ModuleEntitlementRowViewModel : ObservableObject
{
    private readonly ILocalizationService _loc;

    public ModuleEntitlementRowViewModel(string key, bool enabled, ILocalizationService loc,
        Func<ModuleEntitlementRowViewModel, Task> toggle)
    {
        Key = key;
        Enabled = enabled;
        _loc = loc;
        // The command awaits the callback with this row as its argument.
        ToggleCommand = new AsyncRelayCommand(() => toggle(this));
    }

    public string Key { get; }
    public bool Enabled { get; }
    /// <summary>
    /// Looked up on every read, e.g. Key "x" reads the entry "Settings.module.x".
    /// </summary>
    public string Name => _loc[$"Settings.module.{Key}"];
    public AsyncRelayCommand ToggleCommand { get; }

    /// <summary>
    /// Raises only Name; Key and Enabled are not re-announced.
    /// </summary>
    public void Refresh() => OnPropertyChanged(nameof(Name));
}

/// <summary>Wiersz historii abonamentu (okres od — do; brak daty końca = okres otwarty).</summary>
public sealed partial class SubscriptionRowViewModel : ObservableObject
{
    private readonly SubscriptionHistoryItem _item;
    private readonly ILocalizationService _loc;

    public SubscriptionRowViewModel(SubscriptionHistoryItem item, ILocalizationService loc)
    {
        _item = item;
        _loc = loc;
    }

    public string PlanName => _item.PlanName;
    /// <summary>
    /// The "#,##0" format with invariant culture groups thousands with commas and shows no
    /// decimals, e.g. 12500 gives "€12,500".
    /// </summary>
    public string PriceText => "€" + _item.Price.ToString("#,##0",
        System.Globalization.CultureInfo.InvariantCulture);
    public bool IsOpen => _item.EndedOn is null;

    /// <summary>
    /// Both dates are taken at midnight for ShortDate. A missing end date shows the localized
    /// "Pdt.active" text instead, e.g. "start → active".
    /// </summary>
    public string WindowText =>
        _loc.ShortDate(_item.StartedOn.ToDateTime(TimeOnly.MinValue)) + " → " +
        (_item.EndedOn is { } e
            ? _loc.ShortDate(e.ToDateTime(TimeOnly.MinValue))
            : _loc["Pdt.active"]);

    public void Refresh() => OnPropertyChanged(nameof(WindowText));
}

/// <summary>Wiersz dziennika operacji platformy. Pusty opis nie renderuje się.</summary>
public sealed partial class PlatformAuditRowViewModel : ObservableObject
{
    private readonly PlatformAuditEntry _row;
    private readonly ILocalizationService _loc;

    public PlatformAuditRowViewModel(PlatformAuditEntry row, ILocalizationService loc)
    {
        _row = row;
        _loc = loc;
    }

    public string Action => _row.Action;
    public string Actor => _row.Actor;
    /// <summary>
    /// A null detail binds as an empty string.
    /// </summary>
    public string Detail => _row.Detail ?? "";
    /// <summary>
    /// Also false for whitespace-only detail, so such rows hide it.
    /// </summary>
    public bool HasDetail => !string.IsNullOrWhiteSpace(_row.Detail);
    /// <summary>
    /// The timestamp is converted to the machine's local time before formatting.
    /// </summary>
    public string AtText => _loc.ShortDate(_row.At.LocalDateTime);

    public void Refresh() => OnPropertyChanged(nameof(AtText));
}

/// <summary>Wiersz katalogu klinik platformy: nazwa + akcje wydania kodu
/// aktywacyjnego i resetu hasła tymczasowego.</summary>
public sealed partial class TenantClinicRowViewModel : ObservableObject
{
    private readonly TenantClinicItem _item;
    private readonly ILocalizationService _loc;
    private readonly Func<Guid, Task<string?>> _issue;
    private readonly Func<Guid, Task<string?>> _reset;

    /// <summary>
    /// The generated setter also raises HasActivationCode, so bindings to it update when a code
    /// arrives.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasActivationCode))]
    private string _activationCode = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasTempPassword))]
    private string _tempPassword = "";
    [ObservableProperty] private bool _isBusy;

    public TenantClinicRowViewModel(TenantClinicItem item, ILocalizationService loc,
        Func<Guid, Task<string?>> issue, Func<Guid, Task<string?>> reset)
    {
        _item = item;
        _loc = loc;
        _issue = issue;
        _reset = reset;
    }

    public Guid Id => _item.Id;
    public string Name => _item.Name;
    public bool HasActivationCode => !string.IsNullOrEmpty(ActivationCode);
    public bool HasTempPassword => !string.IsNullOrEmpty(TempPassword);

    [RelayCommand]
    private async Task IssueCode()
    {
        // IsBusy is shared by both commands, so while one runs the other returns without doing
        // anything.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var code = await _issue(Id);
            // A null or empty result keeps the previously shown code.
            if (!string.IsNullOrEmpty(code))
                ActivationCode = code;
        }
        finally
        {
            // Runs even if the callback throws, so the row never stays busy. The exception still
            // propagates.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ResetPassword()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var pwd = await _reset(Id);
            // As with the code, an empty reply leaves the earlier password visible.
            if (!string.IsNullOrEmpty(pwd))
                TempPassword = pwd;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
