/*
 * Holds the clinic profile, tax and invoice-layout settings as observable properties that the MVVM
 * toolkit source generator turns into bindable properties with change notification. Read-only
 * computed properties depend on these fields, so each one is refreshed by an explicit
 * notification: either an attribute on the source field or a partial On…Changed hook that raises
 * PropertyChanged for the dependent name. When IsVatRegistered flips, the VAT status text and both
 * effective VAT invoice options are re-evaluated by bound views.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Desktop.Services;

namespace PelviTro.Desktop.ViewModels
{
    public partial class SettingsViewModel : ViewModelBase
    {
        [ObservableProperty] private string _displayName           = string.Empty;

        // ── Praksa / ordinacija ───────────────────────────────────────────────
        [ObservableProperty] private string _legalName       = string.Empty;
        [ObservableProperty] private string _fiscalNumber           = string.Empty;
        [ObservableProperty] private string _vatNumber             = string.Empty;
        [ObservableProperty] private string _nui                   = string.Empty;
        [ObservableProperty] private string _address               = string.Empty;
        [ObservableProperty] private string _phone                 = string.Empty;
        [ObservableProperty] private string _email                 = string.Empty;
        [ObservableProperty] private string _footer                = string.Empty;
        /// <summary>
        /// The rate is kept as text and shown verbatim in VatStatusText, so the default of 22
        /// yields "22%".
        /// </summary>
        [ObservableProperty] private string _vatRate               = "22";
        [ObservableProperty] private string _currency              = "RSD";

        /// <summary>
        /// Each NotifyPropertyChangedFor entry re-raises the named computed property when
        /// registration changes. A computed property left off this list would keep showing its old
        /// value in the view.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(VatStatusText))]
        [NotifyPropertyChangedFor(nameof(IsVatEnabled))]
        [NotifyPropertyChangedFor(nameof(InvVatColumnEffective))]
        [NotifyPropertyChangedFor(nameof(InvVatBreakdownEffective))]
        private bool   _isVatRegistered;
        [ObservableProperty] private bool   _pricesIncludeVat      = false;

        [ObservableProperty] private string _saveMessage = string.Empty;

        /// <summary>
        /// Registered gives the rate with a percent sign. Not registered gives the text looked up
        /// through _loc under the notRegistered key.
        /// </summary>
        public string  VatStatusText => IsVatRegistered ? $"{VatRate}%" : _loc["Settings.tax.regime.notRegistered"];
        public bool    IsVatEnabled  => IsVatRegistered; // polje uvijek aktivno ako registrovan

        // ── Fakture — opcije ──────────────────────────────────────────────────
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(InvAccentBrush))] private string _invAccentHex       = "#374151";
        /// <summary>
        /// The show-logo flag and the loaded bitmap both raise InvHasLogo, so a change to either
        /// re-evaluates it.
        /// </summary>
        partial void OnInvShowLogoChanged(bool value) => OnPropertyChanged(nameof(InvHasLogo));
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(InvHasFooter))] private string _invFooterText      = "Hvala vam na poverenju!";

        [ObservableProperty] private string _invThankYou        = "Srdačno i hvala!";
        partial void OnInvThankYouChanged(string value) => OnPropertyChanged(nameof(InvHasThankYou));

        [ObservableProperty] private bool   _invShowQty         = true;
        [ObservableProperty] private bool   _invShowUnitPrice   = true;
        /// <summary>
        /// Both effective VAT flags require registration. An unregistered practice therefore gets
        /// no VAT column or breakdown, whatever its invoice choices are.
        /// </summary>
        public bool InvVatColumnEffective => InvShowVatColumn && IsVatRegistered; // kolona PDV-a je samo za regisrovane

        [ObservableProperty] [NotifyPropertyChangedFor(nameof(InvVatBreakdownEffective))] private bool   _invShowVatBreakdown = true;
        public bool InvVatBreakdownEffective => InvShowVatBreakdown && IsVatRegistered; // PDV breakdown je samo za regisrovane

        [ObservableProperty] private string _bankIban            = string.Empty;
        [ObservableProperty] private bool   _invAccentBold       = true;
        [ObservableProperty] private string _invSaveMessage      = string.Empty;
        partial void OnInvLogoBitmapChanged(Bitmap? value) => OnPropertyChanged(nameof(InvHasLogo));

        [ObservableProperty] private string _newLocationName = string.Empty;
        [ObservableProperty] private string _newLocationAddress = string.Empty;

    }
}
