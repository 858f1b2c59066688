/*
 * Holds the bindable state of the settings screen's editor forms: WhatsApp credentials and status,
 * user and role management, service catalog filtering, an inline service form and an inline
 * bank-account form. Each annotated field becomes a change-notifying property through the
 * toolkit's source generator. The partial change hooks keep dependent state current: a new clone
 * selection re-evaluates the clone command, and search or department changes rebuild the catalog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;
using PelviTro.Desktop.Services;

namespace PelviTro.Desktop.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    [ObservableProperty]
    private string whatsAppPhoneId = "";

    [ObservableProperty]
    private string whatsAppToken = "";

    [ObservableProperty]
    private string whatsAppTestRecipient = "";

    [ObservableProperty]
    private string whatsAppStatus = "";

    // User Management & Access block.
    [ObservableProperty]
    private string roleEditorName = "";
    [ObservableProperty]
    private string roleActionStatus = "";
    [ObservableProperty]
    private string newUserName = "";
    [ObservableProperty]
    private string newUserUsername = "";
    [ObservableProperty]
    private string userStatus = "";
    /// <summary>
    /// Bindings to ShowTempPasswordReveal are also notified whenever the temporary password
    /// changes, so the reveal area can update.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTempPasswordReveal))]
    private string newUserTempPassword = "";

    /// <summary>
    /// Without this notification, the clone command's enabled state would stay stale after the
    /// selection changes.
    /// </summary>
    partial void OnSelectedCloneChanged(RoleOption? value) => CloneFromCommand.NotifyCanExecuteChanged();

    // Service Catalog block.
    [ObservableProperty]
    private string catalogSearch = "";

    /// <summary>
    /// Every edit to the search text rebuilds the catalog, including each keystroke.
    /// </summary>
    partial void OnCatalogSearchChanged(string value) => RefreshServiceCatalog();

    partial void OnCatalogDeptIndexChanged(int value) => RefreshServiceCatalog();

    // Service ADD/EDIT inline form.
    [ObservableProperty] private string newServiceName = "";
    [ObservableProperty] private string newServiceCode = "";
    [ObservableProperty] private string newServicePrice = "0";
    [ObservableProperty] private string newServiceCategory = "";
    /// <summary>
    /// This is a zero-based selection index, so it defaults to the fourth tax entry.
    /// </summary>
    [ObservableProperty] private int newServiceTaxIndex = 3;
    [ObservableProperty] private string newServiceDuration = "";

    // Edit-mode state. EditingServiceId non-null means the form is editing an existing row.
    // Inline bank-account add form.
    [ObservableProperty]
    private string bankLabel = "";

    [ObservableProperty]
    private string bankName = "";

    [ObservableProperty]
    private string bankAccountIban = "";
}
