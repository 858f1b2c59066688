/*
 * Holds the editable and status texts of the settings screen as string fields in one part of the
 * partial class. Each [ObservableProperty] field makes the CommunityToolkit source generator emit
 * a public property (for example NewLocationChairs) that raises change notifications when set. No
 * field has an initializer, so each property reads null until something assigns it.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Services;
using Data = PelviTro.Infrastructure.Persistence;

namespace PelviTro.Desktop.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Kept as raw text, not a number, so no parsing or range check happens here.
    /// </summary>
    [ObservableProperty]
    private string _newLocationChairs;

    [ObservableProperty]
    private string _newLocationHours;



    [ObservableProperty]
    private string _newRecallName;

    [ObservableProperty]
    private string _newRecallInterval;



    [ObservableProperty]
    private string _recallRuleStatus;



    /// <summary>
    /// Each of these three texts raises its own change notification, and none is validated here.
    /// </summary>
    [ObservableProperty]
    private string _tplName;

    [ObservableProperty]
    private string _tplBodySq;

    [ObservableProperty]
    private string _tplBodyEn;



    [ObservableProperty]
    private string _lastBackupText;

    [ObservableProperty]
    private string _backupStatus;

    [ObservableProperty]
    private string _restoreConfirmText;





    [ObservableProperty]
    private string _eraseReason;



    [ObservableProperty]
    private string _syncUrl;

    [ObservableProperty]
    private string _syncUsername;

    [ObservableProperty]
    private string _syncPassword;

    [ObservableProperty]
    private string _syncConnectStatus;



    [ObservableProperty]
    private string _updateStatus;



    [ObservableProperty]
    private string _licStateText;

    [ObservableProperty]
    private string _licStateDetail;

}
