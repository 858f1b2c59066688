using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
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
using PelviTro.Domain.Identity;
using PelviTro.Domain.Patients;
using PelviTro.Infrastructure.Http;
using PelviTro.Infrastructure.Licensing;
using PelviTro.Shared.Contracts;
using PelviTro.Tests.Admin;
using PelviTro.Tests.Desktop;
using PelviTro.Tests.Messaging;
using PelviTro.Tests.Sync;
using Xunit;

namespace PelviTro.Tests.Screens;

/// <summary>The settings screen as App.CreateSettings builds it, on a set-up clinic in a real SQLite file.</summary>
public sealed class SettingsScreenTests : IDisposable
{
    private readonly TestDb _db = new();
    /// <summary>
    /// Each test instance gets its own directory for backups and the secret store. It is deleted in
    /// Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"pelvitro-set-{Guid.NewGuid():N}")).FullName;
    private readonly TestFiles _files = new();
    private readonly ServiceProvider _sp;
    /// <summary>
    /// This counts calls to the modules-changed callback passed to App.CreateSettings.
    /// </summary>
    private int _modulesChanged;

    public SettingsScreenTests()
    {
        var services = new ServiceCollection();
        DesktopServices.Register(services);
        services.AddSingleton(new DbContextOptionsBuilder<PelviTroDbContext>().UseSqlite($"Data Source={_db.Path}").Options);
        // Backups go to "backups" under the test directory. The fixed clock gives every backup in
        // a test the same timestamp.
        services.AddSingleton<IBackupService>(new SqliteBackupService(_db.Path, Path.Combine(_dir, "backups"), new FixedClock(DateTimeOffset.UtcNow)));
        services.AddSingleton<ISecretStore>(new FileSecretStore(_dir));
        // TestFiles serves both saving and opening, so every exported file is recorded in
        // `_files.Saved`.
        services.AddSingleton<IFileSaveService>(_files);
        services.AddSingleton<IFileOpenService>(_files);
        services.AddSingleton<ILocalizationService>(new LocalizationService());
        _sp = services.BuildServiceProvider();
        using var scope = _sp.CreateScope();
        // Setup runs synchronously in the constructor. The last flag is false here, where the
        // recalls tests pass true.
        scope.ServiceProvider.GetRequiredService<ISetupService>().CompleteAsync(new SetupRequest(Guid.Empty, "Klinika", "Klinika SHPK",
            "Adresa", "", "EUR", "Owner", "owner", "owner-pass-1", false)).GetAwaiter().GetResult();
    }

    private ILocalizationService Loc => _sp.GetRequiredService<ILocalizationService>();

    private async Task<SettingsViewModel> OpenAsync(string role = "owner")
    {
        // Each open takes a new scope, so read-backs go through a fresh context. The user's clinic
        // Guid is a new random one.
        var vm = App.CreateSettings(_sp.CreateScope().ServiceProvider, () => _modulesChanged++,
            new AuthenticatedUser(Guid.NewGuid(), "owner", "Owner", role, Guid.NewGuid(), false));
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
        // "35.50" parses to 35.50m. With no tax picked, the service takes 18.
        Assert.Equal((35.50m, 18), (row.Price, row.Tax));
        vm.EditServiceCommand.Execute(row);
        Assert.True(vm.IsEditingService);
        vm.NewServicePrice = "40";
        await vm.SaveServiceCommand.ExecuteAsync(null);
        Assert.Equal(40m, Assert.Single(vm.Services, s => s.Code == "F1").Price);

        vm.CatalogSearch = "zzz";
        // A search that matches nothing raises the no-match flag. Clearing it restores the list.
        Assert.True(vm.IsCatalogNoMatch);
        vm.CatalogSearch = "";
        // The department filter is chosen by index in DepartmentOptions.
        vm.CatalogDeptIndex = vm.DepartmentOptions.IndexOf("Konservative");
        Assert.All(vm.Services, s => Assert.Equal("Konservative", s.Category));
    }

    [Fact]
    public async Task A_user_is_added_with_a_one_time_password_given_another_role_and_deactivated()
    {
        var vm = await OpenAsync();
        vm.NewUserName = "Jeta Bajrami";
        await vm.AddUserCommand.ExecuteAsync(null);
        // A name without a username is refused, and no user is added.
        Assert.Equal(Loc["Settings.user.invalid"], vm.UserStatus);

        vm.NewUserUsername = "jeta";
        vm.SelectedRole = vm.RoleOptions.Single(r => r.Key == "reception");
        await vm.AddUserCommand.ExecuteAsync(null);
        Assert.True(vm.ShowTempPasswordReveal);
        Assert.Equal(string.Format(Loc["Settings.user.added"], "Jeta Bajrami"), vm.UserStatus);
        // The revealed one-time password signs the new user in.
        Assert.NotNull(await _sp.CreateScope().ServiceProvider.GetRequiredService<IUserAuthenticator>()
            .AuthenticateAsync("jeta", vm.NewUserTempPassword));

        vm.SelectedUser = vm.Users.Single(u => u.User.Username == "jeta");
        vm.SelectedRole = vm.RoleOptions.Single(r => r.Key == "dentist");
        await vm.ChangeRoleCommand.ExecuteAsync(null);
        Assert.Equal(("dentist", Loc["Role.dentist"]), vm.Users.Where(u => u.User.Username == "jeta").Select(u => (u.User.RoleKey, u.Role)).Single());
        // After the change the selected role is still one of the offered options.
        Assert.Contains(vm.SelectedRole, vm.RoleOptions);
        await vm.ToggleUserActiveCommand.ExecuteAsync(vm.Users.Single(u => u.User.Username == "jeta"));
        Assert.False(vm.Users.Single(u => u.User.Username == "jeta").User.IsActive);
    }

    [Fact]
    public async Task A_custom_role_cloned_from_another_is_offered_to_users()
    {
        var vm = await OpenAsync();
        // Cloning is disabled until the editor is open and a role to clone is picked.
        Assert.False(vm.CloneFromCommand.CanExecute(null));
        vm.OpenRoleEditorCommand.Execute(null);
        // A role without a name is refused.
        await vm.SaveRoleCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Settings.roles.nameRequired"], vm.RoleActionStatus);
        vm.RoleEditorName = "Front desk";
        vm.SelectedClone = vm.CloneOptions.Single(r => r.Key == "dentist");
        vm.CloneFromCommand.Execute(null);
        Assert.Equal(string.Format(Loc["Settings.roles.basedOn"], Loc["Role.dentist"]), vm.RoleActionStatus);
        // Cloning fills in the ticks. Unticking payment.take before saving stores the role without
        // it.
        Ticks(vm).Single(t => t.Key == "payment.take").IsTicked = false;
        await vm.SaveRoleCommand.ExecuteAsync(null);

        vm.OpenRoleEditorCommand.Execute(null);
        vm.RoleEditorName = "Front desk 2";
        // Cloning a custom role carries over its unticked payment.take. ClonedFrom then names the
        // custom role's key, not "dentist".
        vm.SelectedClone = vm.CloneOptions.Single(r => r.Label == "Front desk");
        vm.CloneFromCommand.Execute(null);
        await vm.SaveRoleCommand.ExecuteAsync(null);

        Assert.Contains(vm.RoleOptions, r => r.Label == "Front desk 2");
        var (original, copy) = (vm.CustomRoles.Single(r => r.Name == "Front desk"), vm.CustomRoles.Single(r => r.Name == "Front desk 2"));
        Assert.Equal(Permissions.All.Where(p => p != "payment.take").Order(), copy.Permissions.Order());
        Assert.Equal(original.RoleKey, copy.ClonedFrom);
    }

    [Fact]
    public async Task A_role_made_with_picked_permissions_lets_its_user_prescribe_and_not_take_payment()
    {
        var vm = await OpenAsync();
        vm.OpenRoleEditorCommand.Execute(null);
        vm.RoleEditorName = "Asistent";
        foreach (var tick in Ticks(vm).Where(t => t.Key is "patients.read" or "prescription.write")) tick.IsTicked = true;
        await vm.SaveRoleCommand.ExecuteAsync(null);
        (vm.NewUserName, vm.NewUserUsername, vm.SelectedRole) = ("Jeta Bajrami", "jeta", vm.RoleOptions.Single(r => r.Label == "Asistent"));
        await vm.AddUserCommand.ExecuteAsync(null);
        Assert.Equal("Asistent", vm.Users.Single(u => u.User.Username == "jeta").Role);

        var again = await OpenAsync();
        again.OpenRoleEditorCommand.Execute(again.CustomRoles.Single());
        // Only the two picked permissions come back ticked, in this order.
        Assert.Equal(["patients.read", "prescription.write"], Ticks(again).Where(t => t.IsTicked).Select(t => t.Key));

        using var session = _sp.CreateScope();
        var user = (await session.ServiceProvider.GetRequiredService<IUserAuthenticator>().AuthenticateAsync("jeta", vm.NewUserTempPassword))!;
        var list = App.CreatePrescriptions(session.ServiceProvider, user, _ => { });
        // The new user has no prescriptions, so the list settles empty. The test waits for that
        // load.
        await PatientProfileScreenTests.Until(() => list.IsEmpty);
        Assert.True(list.CanPrescribe);
        var (policy, subject, scope) = App.SessionAccess(session.ServiceProvider, user);
        // The role grants prescribing and never taking payment.
        Assert.False(policy.Can(subject, "payment.take", scope));
    }

    [Fact]
    public async Task A_custom_role_without_role_management_is_offered_users_and_no_role_save()
    {
        // The created role's key is the role the screen user signs in with.
        var key = await _sp.CreateScope().ServiceProvider.GetRequiredService<ICustomRoleService>().CreateAsync("Pritje", ["settings.users"], null!);
        var vm = await OpenAsync(key);
        vm.OpenRoleEditorCommand.Execute(null);
        // With settings.users alone, users can be added but roles cannot be saved.
        Assert.Equal((true, false), (vm.AddUserCommand.CanExecute(null), vm.SaveRoleCommand.CanExecute(null)));
    }

    private static IEnumerable<PermissionTickViewModel> Ticks(SettingsViewModel vm) => vm.PermissionGroups.SelectMany(g => g.Ticks);

    [Fact]
    public async Task Modules_toggle_only_within_the_licence()
    {
        var unlicensed = await OpenAsync();
        // Without a licence no module can be toggled.
        Assert.All(unlicensed.Modules, m => Assert.False(m.Toggle.CanToggle));

        _sp.GetRequiredService<LicenseStateHolder>().Set(new LicenseSnapshot(LicenseStatus.Valid,
            new LicensePayload(Guid.NewGuid(), Guid.Empty, "clinic", ["lab", "perio"], DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30), 7), null, null));
        var vm = await OpenAsync();
        await vm.ToggleModuleCommand.ExecuteAsync(vm.Modules.Single(m => m.Toggle.Module == "lab"));
        Assert.Equal(ModuleAvailability.LocallyDisabled, vm.Modules.Single(m => m.Toggle.Module == "lab").Toggle.Availability);
        // The first toggle switches lab off locally and fires the callback once.
        Assert.Equal(1, _modulesChanged);
        await vm.ToggleModuleCommand.ExecuteAsync(vm.Modules.Single(m => m.Toggle.Module == "lab"));
        Assert.Equal(ModuleAvailability.Available, vm.Modules.Single(m => m.Toggle.Module == "lab").Toggle.Availability);
    }

    [Fact]
    public async Task Only_an_expired_licence_keeps_settings_read_only()
    {
        var licence = _sp.GetRequiredService<LicenseStateHolder>();
        licence.Set(new LicenseSnapshot(LicenseStatus.Expired, null, null, null));
        var vm = await OpenAsync();
        vm.DisplayName = "Tjetër";
        await vm.SaveClinicCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Lic.blockedWrite"], vm.SaveMessage);
        // The refused save stored nothing.
        Assert.Equal("Klinika", (await OpenAsync()).DisplayName);

        // Grace still writes.
        licence.Set(new LicenseSnapshot(LicenseStatus.Grace, null, null, null));
        // The same screen saves again after the licence turns to Grace. The status is read at save
        // time.
        await vm.SaveClinicCommand.ExecuteAsync(null);
        Assert.Equal("Tjetër", (await OpenAsync()).DisplayName);
    }

    [Fact]
    public async Task A_backup_is_made_and_listed_and_a_restore_needs_the_typed_word_and_applies_at_the_next_start()
    {
        var vm = await OpenAsync();
        Assert.Empty(vm.Snapshots);
        await vm.BackupNowCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Bkp.done"], vm.BackupStatus);
        Assert.Equal(Assert.Single(vm.Snapshots).Label, vm.LastBackupText);
        // A second backup in the same minute, after a change, takes the same name and the change.
        vm.DisplayName = "Tjetër";
        await vm.SaveClinicCommand.ExecuteAsync(null);
        // Under the fixed clock this backup replaces the first, so one snapshot holds the "Tjetër"
        // name.
        await vm.BackupNowCommand.ExecuteAsync(null);
        vm.SelectedSnapshot = Assert.Single(vm.Snapshots);
        vm.DisplayName = "Tretë";
        await vm.SaveClinicCommand.ExecuteAsync(null);

        // Staging without the typed word stages nothing.
        await vm.StageRestoreCommand.ExecuteAsync(null);
        Assert.False(vm.HasPendingRestore);
        vm.RestoreConfirmText = "RESTORE";
        await vm.StageRestoreCommand.ExecuteAsync(null);
        Assert.True(vm.HasPendingRestore);

        // Pooled connections are cleared so the file is not held open while the staged restore is
        // applied.
        SqliteConnection.ClearAllPools();
        SqliteBackupService.ApplyPendingRestore(_db.Path);
        // The restore brings back the snapshot's name, not the later "Tretë".
        Assert.Equal("Tjetër", (await OpenAsync()).DisplayName);
    }

    [Fact]
    public async Task One_patients_records_are_exported_as_json()
    {
        // Two patients are created so the export can be shown to hold only the selected one.
        using (var scope = _sp.CreateScope())
            foreach (var (first, last) in new[] { ("Arta", "Krasniqi"), ("Blerim", "Gashi") })
                await scope.ServiceProvider.GetRequiredService<IPatientRepository>().CreateAsync(new CreatePatientInput(first, last,
                    null, null, null, null));
        var vm = await OpenAsync();
        vm.SelectedExportPatient = vm.ExportPatients.Single(p => p.Name.StartsWith("Arta"));
        await vm.ExportPatientCommand.ExecuteAsync(null);

        Assert.Equal(Loc["Bkp.exported"], vm.BackupStatus);
        var json = Encoding.UTF8.GetString(Assert.Single(_files.Saved).Content);
        Assert.Contains("Krasniqi", json);
        Assert.DoesNotContain("Gashi", json);
    }

    [Fact]
    public async Task An_erased_patients_name_stays_neither_in_the_records_nor_in_the_audit_log()
    {
        using (var scope = _sp.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IPatientRepository>().CreateAsync(new CreatePatientInput("Arta", "Krasniqi",
                null, null, null, null));
        var vm = await OpenAsync();
        vm.SelectedErasePatient = vm.ErasePatients.Single();
        vm.SelectedEraseMode = vm.EraseModeOptions.Single(m => m.Key == "erase");
        vm.EraseReason = "Kërkesa e pacientit";
        await vm.ErasePatientCommand.ExecuteAsync(null);

        Assert.Equal(Loc["Bkp.erased"], vm.BackupStatus);
        using var db = _sp.CreateScope().ServiceProvider.GetRequiredService<PelviTroDbContext>();
        // IgnoreQueryFilters also searches rows that the query filters would hide.
        Assert.DoesNotContain(db.Patients.IgnoreQueryFilters(), p => p.LastName == "Krasniqi");
        Assert.Contains(db.AuditLog.IgnoreQueryFilters(), a => a.Action == "gdpr.erase");
        // The erase is logged, but no audit summary keeps the surname.
        Assert.DoesNotContain(db.AuditLog.IgnoreQueryFilters(), a => a.Summary!.Contains("Krasniqi"));
    }

    [Fact]
    public async Task The_test_email_reaches_the_SMTP_server_through_the_saved_provider()
    {
        using var smtp = MessagingTests.SmtpSink.Start();
        var vm = await OpenAsync();
        await vm.SendTestEmailCommand.ExecuteAsync(null);
        // First, no recipient is refused. Then the unsaved provider fails with
        // "email-not-configured".
        Assert.Equal(Loc["Settings.msg.testNoAddr"], vm.CommsStatus);
        vm.SmtpTestRecipient = "owner@example.com";
        await vm.SendTestEmailCommand.ExecuteAsync(null);
        Assert.Equal(string.Format(Loc["Settings.msg.testFail"], "email-not-configured"), vm.CommsStatus);

        (vm.SmtpEnabled, vm.SmtpHost, vm.SmtpPort, vm.SmtpUseTls, vm.SmtpFrom) = (true, "127.0.0.1", smtp.Port.ToString(), false, "clinic@example.com");
        await vm.SaveCommsCommand.ExecuteAsync(null);
        await vm.SendTestEmailCommand.ExecuteAsync(null);
        Assert.Equal(string.Format(Loc["Settings.msg.testOk"], "owner@example.com"), vm.CommsStatus);
        // The sink records the envelope recipient as an X-RcptTo header.
        Assert.Contains("X-RcptTo: owner@example.com", smtp.WaitForMessage());
    }

    [Fact]
    public async Task Saving_the_messaging_settings_again_with_blank_secrets_keeps_the_stored_ones()
    {
        var vm = await OpenAsync();
        (vm.SmtpHost, vm.SmtpPassword, vm.TwilioToken) = ("smtp.example", "p4ss", "tok");
        await vm.SaveCommsCommand.ExecuteAsync(null);

        var again = await OpenAsync();
        // A stored password is not shown again. Saving with the blank field must keep both stored
        // secrets.
        Assert.Equal("", again.SmtpPassword);
        await again.SaveCommsCommand.ExecuteAsync(null);
        var stored = await _sp.CreateScope().ServiceProvider.GetRequiredService<IClinicSettingsService>().GetCommsProviderAsync();
        Assert.Equal(("p4ss", "tok"), (stored.SmtpPassword, stored.TwilioAuthToken));
    }

    [Fact]
    public async Task An_issued_code_and_a_renewal_are_refused_on_the_screen_when_no_signing_key_is_set()
    {
        string code;
        using (var scope = _sp.CreateScope())
        {
            // The registry takes in the set-up clinic, so a code is issued for it.
            PlatformSeed.Seed(scope.ServiceProvider.GetRequiredService<PelviTroDbContext>());
            code = await scope.ServiceProvider.GetRequiredService<ILicenseService>()
                .IssueAsync(_sp.GetRequiredService<ClinicContext>().CurrentClinicId!.Value, "Ops");
        }
        var vm = await OpenAsync();
        // A code issued to the registry does not license this screen's clinic.
        Assert.Equal(Loc["Lic.state.unlicensed"], vm.LicStateText);
        Assert.Equal(string.Format(Loc["Lic.keygen.device"], MachineFingerprint.Compute(_sp.GetRequiredService<ISecretStore>())), vm.LicDevice);
        vm.LicCode = code;
        await vm.ActivateLicenseCommand.ExecuteAsync(null);
        // With no signing key set, both activation and renewal of the issued code are refused.
        Assert.Equal(Loc["Lic.activateFailed"], vm.LicMessage);
        await vm.RenewLicenseCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Lic.renewFailed"], vm.LicMessage);

        // No verify key is supplied: Keygen activation refuses before any file is read.
        await vm.KeygenActivateCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Lic.keygen.err.generic"], vm.LicMessage);
        // After the refusals the status stays Unlicensed and no licence blob is stored.
        Assert.Equal(LicenseStatus.Unlicensed, _sp.GetRequiredService<LicenseStateHolder>().Status);
        Assert.Null(await _sp.CreateScope().ServiceProvider.GetRequiredService<IClinicSettingsService>().GetLicenseBlobAsync());
    }

    [Fact]
    public async Task The_invoice_design_keeps_A5_and_the_name_only_header()
    {
        var vm = await OpenAsync();
        (vm.InvPaperIndex, vm.InvHeaderStyleIndex) = (0, 1);
        await vm.SaveInvoiceDesignCommand.ExecuteAsync(null);
        var again = await OpenAsync();
        Assert.Equal((0, 1), (again.InvPaperIndex, again.InvHeaderStyleIndex));
        Assert.Equal("name", (await _sp.CreateScope().ServiceProvider.GetRequiredService<IInvoiceTemplateService>().GetAsync()).HeaderStyle);
    }

    [Fact]
    public async Task A_saved_default_tax_treatment_is_taken_by_a_service_on_the_default_tax()
    {
        var vm = await OpenAsync();
        // Default tax index 1 is stored. A service on tax index 0, the default, then takes 8.
        vm.DefaultTaxIndex = 1;
        await vm.SaveClinicCommand.ExecuteAsync(null);
        var again = await OpenAsync();
        Assert.Equal(1, again.DefaultTaxIndex);
        again.OpenServiceFormCommand.Execute(null);
        (again.NewServiceName, again.NewServiceCode, again.NewServiceTaxIndex) = ("Kontroll", "K1", 0);
        await again.SaveServiceCommand.ExecuteAsync(null);
        Assert.Equal(8, Assert.Single(again.Services, s => s.Code == "K1").Tax);
    }

    [Fact]
    public async Task A_company_is_added_with_its_numbers_and_listed()
    {
        var vm = await OpenAsync();
        (vm.NewCompanyName, vm.NewCompanyFiscal, vm.NewCompanyVat, vm.NewCompanyNui) = ("Prime SHPK", "600555111", "330555111", "811");
        await vm.AddCompanyCommand.ExecuteAsync(null);
        var row = Assert.Single((await OpenAsync()).Companies);
        Assert.Equal(("Prime SHPK", "600555111", "330555111", "811"), (row.Name, row.FiscalNumber, row.VatNumber, row.Nui));
    }

    [Fact]
    public async Task The_new_bank_accounts_iban_is_its_own_field_beside_the_clinics()
    {
        var vm = await OpenAsync();
        // This is the clinic's own IBAN, saved with the clinic profile.
        vm.BankIban = "XK05 1212 0123 4567 8906";
        await vm.SaveClinicCommand.ExecuteAsync(null);
        HeadlessUi.Run(() =>
        {
            var window = new Window { Content = new SettingsView { DataContext = vm } };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            // Text typed into the view's bank IBAN box must reach the new account, not the
            // clinic's IBAN.
            window.GetVisualDescendants().OfType<TextBox>().Single(b => b.PlaceholderText == Loc["Settings.bank.iban"])
                .Text = "AL47 2121 1009 0000 0002 3569 8741";
            window.Close();
        });
        (vm.BankLabel, vm.BankName) = ("Kryesore", "Raiffeisen");
        await vm.AddBankCommand.ExecuteAsync(null);

        var settings = _sp.CreateScope().ServiceProvider.GetRequiredService<IClinicSettingsService>();
        Assert.Equal("XK05 1212 0123 4567 8906", (await settings.GetAsync()).Iban);
        Assert.Equal("AL47 2121 1009 0000 0002 3569 8741", Assert.Single(await settings.ListBankAccountsAsync()).Iban);
    }

    [Fact]
    public async Task An_automatic_backup_is_taken_at_start_only_once_the_chosen_period_has_passed()
    {
        var vm = await OpenAsync();
        // A new clinic starts on daily backups.
        Assert.Equal("daily", vm.SelectedBackupFreq?.Key);
        vm.SelectedBackupFreq = vm.BackupFreqOptions.Single(o => o.Key == "weekly");
        await FrequencySavedAsync("weekly");
        Assert.Equal("weekly", (await OpenAsync()).SelectedBackupFreq?.Key);

        // The newest automatic snapshot is three days old: a weekly one is not due, a daily one is.
        File.WriteAllText(Path.Combine(_dir, "backups", $"auto-{DateTimeOffset.UtcNow.AddDays(-3):yyyyMMdd-HHmm}.db"), "");
        var backups = _sp.GetRequiredService<IBackupService>();
        await App.BackupIfDueAsync(_sp.CreateScope().ServiceProvider);
        // Weekly is not due, so the start adds no snapshot.
        Assert.Single(await backups.ListAsync());

        vm.SelectedBackupFreq = vm.BackupFreqOptions.Single(o => o.Key == "daily");
        await FrequencySavedAsync("daily");
        await App.BackupIfDueAsync(_sp.CreateScope().ServiceProvider);
        // Daily is due after three days, so the start adds a second automatic snapshot.
        Assert.Equal(2, (await backups.ListAsync()).Count(s => !s.Manual));
    }

    /// <summary>A picked frequency is saved without being awaited: waits until the stored one is <paramref name="key"/>.</summary>
    private async Task FrequencySavedAsync(string key)
    {
        // The check runs up to 200 times, 20 ms apart, about four seconds in all.
        for (var i = 0; i < 200; i++, await Task.Delay(20))
        {
            using var scope = _sp.CreateScope();
            if ((await scope.ServiceProvider.GetRequiredService<IClinicSettingsService>().GetPrefsAsync()).BackupFrequency == key) return;
        }
        Assert.Fail($"the backup frequency {key} was not saved");
    }

    [Fact]
    public async Task Without_an_update_feed_the_screen_says_updates_are_not_configured()
    {
        Assert.False(_sp.GetRequiredService<IUpdateService>().IsConfigured);
        var vm = await OpenAsync();
        Assert.Equal(Loc["Upd.notConfigured"], vm.UpdateStatus);
        await vm.CheckForUpdatesCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Upd.notConfigured"], vm.UpdateStatus);
    }

    [Fact]
    public async Task Cloud_sync_connects_to_the_clinic_server_pushes_a_new_patient_and_pulls_another_clients_rows()
    {
        using var server = new TestDb();
        // The server database gets its own clinic. StartWithOwnerAsync signs in the owner there.
        var serverClinic = server.Clinic.CurrentClinicId = Guid.NewGuid();
        await using var stand = await ClinicServerSyncTests.StartWithOwnerAsync(server, serverClinic.Value);
        var vm = await OpenAsync();
        vm.SyncUrl = stand.BaseAddress.ToString();
        vm.SyncUsername = "owner";
        vm.SyncPassword = "wrong-pass";
        await vm.ConnectSyncCommand.ExecuteAsync(null);
        // A wrong password fails at login with 401 and leaves the screen disconnected.
        Assert.Equal((false, string.Format(Loc["Lic.syncFailed"], "login: 401")), (vm.SyncConnected, vm.SyncConnectStatus));
        vm.SyncPassword = ClinicServerSyncTests.Password;
        await vm.ConnectSyncCommand.ExecuteAsync(null);
        Assert.Equal(string.Format(Loc["Sync.connected"], vm.SyncUrl), vm.SyncConnectStatus);

        // A patient added in the program arrives at the server.
        await _sp.CreateScope().ServiceProvider.GetRequiredService<IPatientRepository>()
            .CreateAsync(new CreatePatientInput("Ana", "Hoxha", "+355691234567", null, null, null));
        await vm.SyncNowCommand.ExecuteAsync(null);
        // Sync.result is formatted as pulled and then pushed: here 0 pulled and 1 pushed.
        Assert.Equal(string.Format(Loc["Sync.result"], 0, 1), vm.SyncConnectStatus);
        using (var db = server.Open()) Assert.Equal("Ana Hoxha", db.Patients.Single().FullName);

        // Another client's patient arrives at the next sync.
        var other = new Patient { Code = "P-900", FirstName = "Besa", LastName = "Kola", Version = 1 };
        var pusher = new HttpSyncPusher();
        var token = (await pusher.ConnectAsync(vm.SyncUrl, "owner", ClinicServerSyncTests.Password)).RefreshToken!;
        // The change row is pushed straight through HttpSyncPusher with a token of its own, as
        // another client would.
        Assert.True((await pusher.PushAsync(vm.SyncUrl, token, [new ChangeRow(1, "Patient", other.Id.ToString(), "create",
            DateTimeOffset.UtcNow, JsonSerializer.Serialize(other))])).Ok);
        await vm.SyncNowCommand.ExecuteAsync(null);
        // The next sync pulls that one row and pushes nothing.
        Assert.Equal(string.Format(Loc["Sync.result"], 1, 0), vm.SyncConnectStatus);
        Assert.Contains(await _sp.CreateScope().ServiceProvider.GetRequiredService<IPatientRepository>().SearchAsync(null),
            p => p.Id == other.Id);
    }

    [Fact]
    public async Task A_recall_rule_needs_whole_months_is_added_switched_off_and_labelled_in_the_audit_log()
    {
        var vm = await OpenAsync();
        (vm.NewRecallName, vm.NewRecallInterval) = ("Higjienë", "6.5");
        // An interval of 6.5 is refused, because intervals are whole months.
        await vm.AddRecallRuleCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Recall.addFailed"], vm.RecallRuleStatus);
        vm.NewRecallInterval = "6";
        await vm.AddRecallRuleCommand.ExecuteAsync(null);
        Assert.Equal(string.Format(Loc["Recall.added"], "Higjienë"), vm.RecallRuleStatus);
        var row = Assert.Single(vm.RecallRules, r => r.Rule.Name == "Higjienë");
        Assert.Equal(string.Format(Loc["Recall.everyMonths"], 6), row.Interval);
        await vm.ToggleRecallRuleCommand.ExecuteAsync(row);
        Assert.False((await OpenAsync()).RecallRules.Single(r => r.Rule.Name == "Higjienë").Rule.Active);

        var audit = App.CreateAudit(_sp.CreateScope().ServiceProvider);
        await audit.LoadAsync();
        Assert.Contains(audit.Rows, r => r.ActionLabel == Loc["Audit.action.recall.rule.toggled"]);
        // Every audit action has a label, and no raw "Audit.action." key shows through.
        Assert.All(audit.Rows, r => Assert.DoesNotContain("Audit.action.", r.ActionLabel));
    }

    [Fact]
    public async Task A_bank_account_is_edited_made_primary_and_removed()
    {
        var vm = await OpenAsync();
        foreach (var label in new[] { "Kryesore", "Tjetër" })
        {
            (vm.BankLabel, vm.BankName, vm.BankAccountIban) = (label, "Banka", "XK05 1212");
            await vm.AddBankCommand.ExecuteAsync(null);
        }
        vm.EditBankCommand.Execute(vm.BankAccounts.Single(a => a.Label == "Tjetër"));
        Assert.Equal((Loc["Settings.bank.editTitle"], "Banka"), (vm.BankFormTitle, vm.BankName));
        vm.BankName = "Raiffeisen";
        // After EditBank, the add command saves the edit instead of adding a third account.
        await vm.AddBankCommand.ExecuteAsync(null);
        await vm.SetPrimaryBankCommand.ExecuteAsync(vm.BankAccounts.Single(a => a.Label == "Tjetër"));

        var again = await OpenAsync();
        // Setting a primary account is stored, and only one account is primary.
        Assert.Equal(("Tjetër", "Raiffeisen"), again.BankAccounts.Where(a => a.IsPrimary).Select(a => (a.Label, a.BankName)).Single());
        await again.RemoveBankCommand.ExecuteAsync(again.BankAccounts.Single(a => a.Label == "Kryesore"));
        Assert.Equal("Tjetër", Assert.Single((await OpenAsync()).BankAccounts).Label);
    }

    [Fact]
    public async Task A_users_default_branch_opens_their_shell_there_and_a_reset_password_signs_in()
    {
        using (var scope = _sp.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ILocationService>().AddAsync("Prizren", "", 2, "");
        var vm = await OpenAsync();
        vm.SelectedUser = vm.Users.Single(u => u.User.Username == "owner");
        // At first the user has no default branch.
        Assert.Equal(Loc["Settings.user.noBranch"], vm.SelectedUserBranch?.Name);
        vm.SelectedUserBranch = vm.BranchOptions.Single(b => b.Name == "Prizren");
        await vm.SetUserBranchCommand.ExecuteAsync(null);
        await vm.ResetUserPasswordCommand.ExecuteAsync(null);
        Assert.True(vm.ShowTempPasswordReveal);

        using var session = _sp.CreateScope();
        var user = await session.ServiceProvider.GetRequiredService<IUserAuthenticator>().AuthenticateAsync("owner", vm.NewUserTempPassword);
        // Locations are loaded into the session's LocationContext before the shell is built, so
        // the default branch can be found.
        session.ServiceProvider.GetRequiredService<LocationContext>().SetLocations(
            await session.ServiceProvider.GetRequiredService<ILocationService>().ListAsync());
        var shell = await App.CreateShellAsync(session.ServiceProvider, user!, _ => null);
        Assert.Equal("Prizren", shell.CurrentLocationName);
    }

    [Fact]
    public async Task Export_license_saves_the_stored_licence_text_and_changes_no_grant()
    {
        var vm = await OpenAsync();
        await vm.ExportLicenseCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Lic.exportNone"], vm.LicMessage);
        Assert.Empty(_files.Saved);

        using (var scope = _sp.CreateScope())
        {
            PlatformSeed.Seed(scope.ServiceProvider.GetRequiredService<PelviTroDbContext>());
            await scope.ServiceProvider.GetRequiredService<ILicenseService>()
                .IssueAsync(_sp.GetRequiredService<ClinicContext>().CurrentClinicId!.Value, "Ops");
            await scope.ServiceProvider.GetRequiredService<IClinicSettingsService>().SaveLicenseBlobAsync("stored licence text");
        }
        // The licence grant is read before the export so it can be compared after.
        var grant = Grant();
        await vm.ExportLicenseCommand.ExecuteAsync(null);
        Assert.Equal(Loc["Lic.exported"], vm.LicMessage);
        Assert.Equal("stored licence text", Encoding.UTF8.GetString(Assert.Single(_files.Saved).Content));
        // Exporting writes the stored text and leaves the grant's dates and version untouched.
        Assert.Equal(grant, Grant());

        object Grant()
        {
            using var db = _sp.CreateScope().ServiceProvider.GetRequiredService<PelviTroDbContext>();
            return db.LicenseGrants.AsNoTracking().Select(g => new { g.Id, g.ValidUntil, g.LastRenewedAt, g.IssuedAt, g.Version }).Single();
        }
    }

    public void Dispose()
    {
        _sp.Dispose();
        _db.Dispose();
        // A directory still held open is left behind rather than failing the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
