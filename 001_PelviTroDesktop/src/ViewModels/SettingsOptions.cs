using CommunityToolkit.Mvvm.ComponentModel;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>A choice in a settings picker (backup frequency, erase mode): stored key and shown text.</summary>
public sealed record PrefOptionViewModel(string Key, string Label)
{
    public override string ToString() => Label;
}

/// <summary>A backup snapshot offered as a recovery point.</summary>
public sealed record SnapshotOptionViewModel(BackupSnapshot Snapshot)
{
    public string Label => $"{Snapshot.At.LocalDateTime:yyyy-MM-dd HH:mm} · {Snapshot.SizeBytes / 1024} KB{(Snapshot.Manual ? "" : " · auto")}";

    public override string ToString() => Label;
}

/// <summary>A patient to export or erase; a null id stands for every patient (export only).</summary>
public sealed record PatientOptionViewModel(Guid? Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>A module row: its switch state as the module settings report it, name and state text.</summary>
public sealed record ModuleRowViewModel(ModuleToggle Toggle, string Name, string State);

/// <summary>A user row: the user and the name of their role.</summary>
public sealed record UserRowViewModel(UserListItem User, string Role);

/// <summary>A desk permission in the role editor: its key, its text and whether the role holds it.</summary>
public sealed partial class PermissionTickViewModel(string key, string label) : ViewModelBase
{
    public string Key { get; } = key;
    public string Label { get; } = label;
    [ObservableProperty] private bool _isTicked;
}

/// <summary>A heading of the role editor and the permissions under it.</summary>
public sealed record PermissionGroupViewModel(string Header, IReadOnlyList<PermissionTickViewModel> Ticks);

/// <summary>A recall rule row: the rule and its interval text.</summary>
public sealed record RecallRuleRowViewModel(RecallRuleItem Rule, string Interval);

/// <summary>A branch to give a user as their default; a null id stands for none.</summary>
public sealed record BranchOptionViewModel(Guid? Id, string Name)
{
    public override string ToString() => Name;
}
