using System.Text;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Desktop.Views;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using PelviTro.Tests.Desktop;
using Xunit;

namespace PelviTro.Tests.Screens;

/// <summary>The settings screen as App.CreateSettings builds it, on a set-up clinic in a real SQLite file.</summary>
public sealed class SettingsScreenTests : IDisposable
{
    private sealed class SavedFiles : IFileSaveService, IFileOpenService
    {
        public readonly Dictionary<string, byte[]> Files = new();
        public Task<string?> SaveAsync(string name, string ext, string type, byte[] content, CancellationToken ct = default)
        { Files[name] = content; return Task.FromResult<string?>(name); }
        public Task<PickedFile> OpenAsync(string type, string[] exts, CancellationToken ct = default) =>
            throw new InvalidOperationException("no file is picked in these tests");
    }

    private readonly TestDb _db = new();
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"pelvitro-set-{Guid.NewGuid():N}")).FullName;
    private readonly SavedFiles _files = new();
    private readonly ServiceProvider _sp;
    private int _modulesChanged;

    public SettingsScreenTests()
    {
        var services = new ServiceCollection();
        DesktopServices.Register(services);
        services.AddSingleton(new DbContextOptionsBuilder<PelviTroDbContext>().UseSqlite($"Data Source={_db.Path}").Options);
        services.AddSingleton<IBackupService>(new SqliteBackupService(_db.Path, Path.Combine(_dir, "backups"), TimeProvider.System));
        services.AddSingleton<ISecretStore>(new FileSecretStore(_dir));
        services.AddSingleton<IFileSaveService>(_files);
        services.AddSingleton<IFileOpenService>(_files);
        services.AddSingleton<ILocalizationService>(new LocalizationService());
        _sp = services.BuildServiceProvider();
        using var scope = _sp.CreateScope();
        scope.ServiceProvider.GetRequiredService<ISetupService>().CompleteAsync(new SetupRequest(Guid.Empty, "Klinika", "Klinika SHPK",
            "Adresa", "", "EUR", "Owner", "owner", "owner-pass-1", false)).GetAwaiter().GetResult();
    }

    private ILocalizationService Loc => _sp.GetRequiredService<ILocalizationService>();

    private async Task<SettingsViewModel> OpenAsync()
    {
        var vm = App.CreateSettings(_sp.CreateScope().ServiceProvider, () => _modulesChanged++);
        await vm.LoadAsync();
        return vm;
    }

    [Fact]
    public async Task Clinic_profile_and_scheduling_are_saved_and_read_back()
    {
        var vm = await OpenAsync();
        Assert.Equal("Klinika", vm.DisplayName);
        vm.Phone = "+383 44 000 000";
        vm.ApptMinutes = "45";
        await vm.SaveClinicCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Settings.saved"], vm.SaveMessage);

        var again = await OpenAsync();
        Assert.Equal(("+383 44 000 000", "45", "Klinika SHPK"), (again.Phone, again.ApptMinutes, again.LegalName));
    }

    [Fact]
    public async Task A_service_is_added_edited_and_found_by_search_and_department()
    {
        var vm = await OpenAsync();
        vm.OpenServiceFormCommand.Execute(null);
        Assert.Equal(Loc["Settings.svc.addTitle"], vm.ServiceFormTitle);
        (vm.NewServiceName, vm.NewServiceCode, vm.NewServicePrice, vm.NewServiceCategory) = ("Mbushje", "F1", "35.50", "Konservative");
        await vm.SaveServiceCommand.ExecuteAsync(null);

        var row = Assert.Single(vm.Services, s => s.Code == "F1");
        Assert.Equal((35.50m, 18), (row.Price, row.Tax));
        vm.EditServiceCommand.Execute(row);
        Assert.True(vm.IsEditingService);
        vm.NewServicePrice = "40";
        await vm.SaveServiceCommand.ExecuteAsync(null);
        Assert.Equal(40m, Assert.Single(vm.Services, s => s.Code == "F1").Price);

        vm.CatalogSearch = "zzz";
        Assert.True(vm.IsCatalogNoMatch);
        vm.CatalogSearch = "";
        vm.CatalogDeptIndex = vm.DepartmentOptions.IndexOf("Konservative");
        Assert.All(vm.Services, s => Assert.Equal("Konservative", s.Category));
    }

    [Fact]
    public async Task A_user_is_added_with_a_one_time_password_and_given_another_role()
    {
        var vm = await OpenAsync();
        vm.NewUserName = "Jeta Bajrami";
        await vm.AddUserCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Settings.user.invalid"], vm.UserStatus);

        vm.NewUserUsername = "jeta";
        vm.SelectedRole = vm.RoleOptions.Single(r => r.Key == "reception");
        await vm.AddUserCommand.ExecuteAsync(null);
        Assert.True(vm.ShowTempPasswordReveal);
        Assert.Equal(string.Format(Loc["Settings.user.added"], "Jeta Bajrami"), vm.UserStatus);

        vm.SelectedUser = vm.Users.Single(u => u.Username == "jeta");
        vm.SelectedRole = vm.RoleOptions.Single(r => r.Key == "dentist");
        await vm.ChangeRoleCommand.ExecuteAsync(null);
        Assert.Equal("dentist", vm.Users.Single(u => u.Username == "jeta").RoleKey);
    }

    [Fact]
    public async Task A_custom_role_cloned_from_another_is_offered_to_users()
    {
        var vm = await OpenAsync();
        Assert.False(vm.CloneFromCommand.CanExecute(null));
        vm.OpenRoleEditorCommand.Execute(null);
        await vm.SaveRoleCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Settings.roles.nameRequired"], vm.RoleActionStatus);
        vm.RoleEditorName = "Front desk";
        await vm.SaveRoleCommand.ExecuteAsync(null);

        Assert.Contains(vm.RoleOptions, r => r.Label == "Front desk");
        Assert.Single(vm.CloneOptions);
    }

    [Fact]
    public async Task Modules_toggle_only_within_the_licence()
    {
        var unlicensed = await OpenAsync();
        Assert.All(unlicensed.Modules, m => Assert.False(m.Toggle.CanToggle));

        _sp.GetRequiredService<LicenseStateHolder>().Set(new LicenseSnapshot(LicenseStatus.Valid,
            new LicensePayload(Guid.NewGuid(), Guid.Empty, "clinic", ["lab", "perio"], DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30), 7), null, null));
        var vm = await OpenAsync();
        await vm.ToggleModuleCommand.ExecuteAsync(vm.Modules.Single(m => m.Toggle.Module == "lab"));
        Assert.Equal(ModuleAvailability.LocallyDisabled, vm.Modules.Single(m => m.Toggle.Module == "lab").Toggle.Availability);
        Assert.Equal(1, _modulesChanged);
        await vm.ToggleModuleCommand.ExecuteAsync(vm.Modules.Single(m => m.Toggle.Module == "lab"));
        Assert.Equal(ModuleAvailability.Available, vm.Modules.Single(m => m.Toggle.Module == "lab").Toggle.Availability);
    }

    [Fact]
    public async Task An_expired_licence_keeps_settings_read_only()
    {
        _sp.GetRequiredService<LicenseStateHolder>().Set(new LicenseSnapshot(LicenseStatus.Expired, null, null, null));
        var vm = await OpenAsync();
        vm.DisplayName = "Tjetër";
        await vm.SaveClinicCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Lic.blockedWrite"], vm.SaveMessage);
        Assert.Equal("Klinika", (await OpenAsync()).DisplayName);
    }

    [Fact]
    public async Task A_backup_is_made_and_listed_and_a_restore_needs_the_typed_word()
    {
        var vm = await OpenAsync();
        Assert.Empty(vm.Snapshots);
        await vm.BackupNowCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Bkp.done"], vm.BackupStatus);
        vm.SelectedSnapshot = Assert.Single(vm.Snapshots);
        Assert.Equal(vm.SelectedSnapshot.Label, vm.LastBackupText);

        await vm.StageRestoreCommand.ExecuteAsync(null);
        Assert.False(vm.HasPendingRestore);
        vm.RestoreConfirmText = "RESTORE";
        await vm.StageRestoreCommand.ExecuteAsync(null);
        Assert.True(vm.HasPendingRestore);
    }

    [Fact]
    public async Task A_patients_records_are_exported_as_json()
    {
        using (var scope = _sp.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IPatientRepository>().CreateAsync(new CreatePatientInput("Arta", "Krasniqi",
                null, null, null, null));
        var vm = await OpenAsync();
        vm.SelectedExportPatient = vm.ExportPatients.Single(p => p.Id is not null);
        await vm.ExportPatientCommand.ExecuteAsync(null);

        Assert.Equal(Loc["Bkp.exported"], vm.BackupStatus);
        Assert.Contains("Krasniqi", Encoding.UTF8.GetString(Assert.Single(_files.Files).Value));
    }

    [Fact]
    public async Task Licence_activation_without_a_valid_key_is_refused()
    {
        var vm = await OpenAsync();
        Assert.Equal(Loc["Lic.state.unlicensed"], vm.LicStateText);
        vm.LicCode = "ABCD-EFGH-JKMN-PQRS";
        await vm.ActivateLicenseCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Lic.activateFailed"], vm.LicMessage);

        // No verify key is supplied: Keygen activation refuses before any file is read.
        await vm.KeygenActivateCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Lic.keygen.err.generic"], vm.LicMessage);
        Assert.Equal(LicenseStatus.Unlicensed, _sp.GetRequiredService<LicenseStateHolder>().Status);
        Assert.Null(await _sp.CreateScope().ServiceProvider.GetRequiredService<IClinicSettingsService>().GetLicenseBlobAsync());
    }

    [Fact]
    public async Task Saving_the_messaging_settings_again_with_blank_secrets_keeps_the_stored_ones()
    {
        var vm = await OpenAsync();
        (vm.SmtpHost, vm.SmtpPassword, vm.TwilioToken) = ("smtp.example", "p4ss", "tok");
        await vm.SaveCommsCommand.ExecuteAsync(null);

        var again = await OpenAsync();
        Assert.Equal("", again.SmtpPassword);
        await again.SaveCommsCommand.ExecuteAsync(null);
        var stored = await _sp.CreateScope().ServiceProvider.GetRequiredService<IClinicSettingsService>().GetCommsProviderAsync();
        Assert.Equal(("p4ss", "tok"), (stored.SmtpPassword, stored.TwilioAuthToken));
    }

    [Fact]
    public async Task An_issued_code_is_refused_on_the_screen_when_no_signing_key_is_set()
    {
        string code;
        using (var scope = _sp.CreateScope())
        {
            PlatformSeed.Seed(scope.ServiceProvider.GetRequiredService<PelviTroDbContext>());
            code = await scope.ServiceProvider.GetRequiredService<ILicenseService>().IssueAsync(PlatformSeed.DemoClinic, "Ops");
        }
        var vm = await OpenAsync();
        vm.LicCode = code;
        await vm.ActivateLicenseCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Lic.activateFailed"], vm.LicMessage);
        Assert.Equal(LicenseStatus.Unlicensed, _sp.GetRequiredService<LicenseStateHolder>().Status);
    }

    [Fact]
    public async Task The_invoice_design_keeps_A5()
    {
        var vm = await OpenAsync();
        vm.InvPaperIndex = 0;
        await vm.SaveInvoiceDesignCommand.ExecuteAsync(null);
        Assert.Equal(0, (await OpenAsync()).InvPaperIndex);
    }

    [Fact]
    public async Task The_new_bank_accounts_iban_is_its_own_field_beside_the_clinics()
    {
        var vm = await OpenAsync();
        vm.BankIban = "XK05 1212 0123 4567 8906";
        HeadlessUi.Run(() =>
        {
            var window = new Window { Content = new SettingsView { DataContext = vm } };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            window.GetVisualDescendants().OfType<TextBox>().Single(b => b.PlaceholderText == Loc["Settings.bank.iban"])
                .Text = "AL47 2121 1009 0000 0002 3569 8741";
            window.Close();
        });
        Assert.Equal("XK05 1212 0123 4567 8906", vm.BankIban);
    }

    [Fact]
    public async Task The_view_shows_the_screen_from_the_shell_template()
    {
        var vm = await OpenAsync();
        HeadlessUi.Run(() =>
        {
            var window = new Window { Content = new SettingsView { DataContext = vm } };
            window.Show();
            Assert.NotNull(window.Content);
            window.Close();
        });
    }

    public void Dispose()
    {
        _sp.Dispose();
        _db.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
