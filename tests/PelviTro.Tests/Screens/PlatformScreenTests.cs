using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using PelviTro.Tests.Desktop;
using Xunit;

namespace PelviTro.Tests.Screens;

/// <summary>
/// No shared fixture. Each test creates its own database file and disposes its root provider.
/// </summary>
public class PlatformScreenTests
{
    /// <summary>The window scope's services on a real file with the plan catalogue and the demo platform user.</summary>
    private static (ServiceProvider Root, IServiceProvider Services) Open(TestDb t)
    {
        // Seeding uses a separate context that is disposed before the services open the file.
        using (var db = t.Open())
        {
            PlanCatalogSeed.Seed(db);
            PlatformUserSeed.Seed(db, new Pbkdf2PasswordHasher());
        }
        var root = DesktopTestServices.On(t.Path);
        // The root is returned so the caller can dispose it. The scope lives as long as the root.
        return (root, root.CreateScope().ServiceProvider);
    }

    /// <summary>Signs in on the platform row's form; returns the page shown after it, if any.</summary>
    private static async Task<(LoginViewModel Form, object? Shown)> SignIn(IServiceProvider sp, string password)
    {
        object? shown = null;
        // The callback records the page shown. It stays null when sign-in fails.
        var form = App.CreatePlatformSignIn(sp, page => shown = page);
        form.Username = PlatformUserSeed.DemoUsername;
        form.Password = password;
        await form.LoginCommand.ExecuteAsync(null);
        return (form, shown);
    }

    /// <summary>A tenant started on a trial through provisioning, opened from the tenant list.</summary>
    private static async Task<(PlatformDetailViewModel Detail, Guid TenantId)> OpenTrialTenant(IServiceProvider sp)
    {
        // A 14-day trial on the "solo" plan. The extension test adds 10 days to this, giving 24.
        var created = await sp.GetRequiredService<IPlatformProvisioning>().ProvisionAsync(new ProvisionTenantInput(
            "Drin Kolaj", "Dental Ks", "Dental Ks Prishtina", "", "solo", StartAsTrial: true, TrialDays: 14, "monthly",
            "drin", "Drin Kolaj"), "Ops");
        object? shown = null;
        var list = App.CreatePlatformTenants(sp, page => shown = page);
        await list.LoadAsync();
        // The list holds only this tenant.
        list.OpenCommand.Execute(Assert.Single(list.Tenants));
        var detail = Assert.IsType<PlatformDetailViewModel>(shown);
        // The detail loads in the background, so the test waits for the tenant name.
        await WaitFor(() => detail.TenantName == "Dental Ks");
        // Back must show the list again. The detail object returned here is still used by the
        // callers.
        detail.OnBack!();
        Assert.Same(list, shown);
        return (detail, created.TenantId);
    }

    private static async Task WaitFor(Func<bool> done)
    {
        // Polls every 10 ms up to 200 times, about 2 seconds, then asserts once more.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }

    [Fact]
    public async Task Platform_row_signs_in_a_platform_user_and_refuses_a_wrong_password()
    {
        using var t = new TestDb();
        var (root, sp) = Open(t);
        using var _ = root;

        var (wrong, none) = await SignIn(sp, "wrong-pass");
        // A wrong password opens no page and sets Login.error.
        Assert.Null(none);
        Assert.Equal(sp.GetRequiredService<ILocalizationService>()["Login.error"], wrong.LoginError);

        var (_, shown) = await SignIn(sp, PlatformUserSeed.DemoPassword);
        Assert.IsType<PlatformTenantsViewModel>(shown);
        // After sign-in, audit entries are attributed to the platform user's name.
        Assert.Equal("PelviTro Provider", sp.GetRequiredService<AuditActor>().Name);
    }

    [Fact]
    public async Task A_clinic_set_up_with_demo_data_signs_in_the_demo_platform_login_and_resets_its_admins_password()
    {
        using var t = new TestDb();
        using var root = DesktopTestServices.On(t.Path);
        var sp = root.CreateScope().ServiceProvider;
        var setup = await sp.GetRequiredService<ISetupService>().CompleteAsync(new SetupRequest(Guid.Empty,
            "Klinika", "", "", "", "EUR", "Owner", "owner", "owner-pass-1", true));

        Assert.IsType<PlatformTenantsViewModel>((await SignIn(sp, PlatformUserSeed.DemoPassword)).Shown);
        object? shown = null;
        var list = App.CreatePlatformTenants(sp, page => shown = page);
        // LoadAsync is not called here. The wait covers the list's own load.
        await WaitFor(() => list.Tenants.Any(r => r.Item.Name == "Prime Dental Group"));
        list.OpenCommand.Execute(list.Tenants.Single(r => r.Item.Name == "Prime Dental Group"));
        var detail = Assert.IsType<PlatformDetailViewModel>(shown);
        await WaitFor(() => detail.Clinics.Any(c => c.Id == setup.ClinicId));

        var clinic = detail.Clinics.Single(c => c.Id == setup.ClinicId);
        await clinic.ResetPasswordCommand.ExecuteAsync(null);
        using var db = t.Open();
        // IgnoreQueryFilters lets the admin row be found whatever filters the fresh context
        // applies.
        Assert.True(new Pbkdf2PasswordHasher().Verify(clinic.TempPassword,
            db.Users.IgnoreQueryFilters().Single(u => u.Username == "admin").PasswordHash));
    }

    [Fact]
    public async Task Tenant_detail_extends_the_trial_suspends_reactivates_changes_plan_and_audits_each()
    {
        using var t = new TestDb();
        var (root, sp) = Open(t);
        using var _ = root;
        var (vm, _) = await OpenTrialTenant(sp);
        Assert.True(vm.HasTrial);
        Assert.Equal("Solo", vm.CurrentPlanName);

        vm.ExtendDays = 10;
        await vm.ExtendTrialCommand.ExecuteAsync(null);
        Assert.Equal(sp.GetRequiredService<ILocalizationService>()["Pdt.extended"], vm.ExtendStatus);
        Assert.StartsWith("+10d", vm.AuditRows[0].Detail);
        // 14 trial days plus the 10 added is 24 days from today (UTC), formatted with the
        // invariant culture.
        var trialEnd = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(24).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        Assert.Equal(string.Format(sp.GetRequiredService<ILocalizationService>()["Psf.trialEnds"], trialEnd), vm.TrialEndsText);

        await vm.SuspendCommand.ExecuteAsync(null);
        // Suspending without a reason is refused with Pdt.err.reason.
        Assert.Equal(vm.Error, sp.GetRequiredService<ILocalizationService>()["Pdt.err.reason"]);
        // The reason is stored trimmed: " unpaid " becomes "unpaid".
        vm.SuspendReasonInput = " unpaid ";
        await vm.SuspendCommand.ExecuteAsync(null);
        Assert.Equal((TenantStatus.Suspended, "unpaid"), (vm.Status, vm.SuspendReasonText));
        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.Equal(TenantStatus.Active, vm.Status);

        await vm.TogglePlanPickerCommand.ExecuteAsync(null);
        // Picking the current plan leaves no change pending.
        vm.PickPlanCommand.Execute(vm.Plans.Single(p => p.Key == "solo"));
        Assert.False(vm.HasPendingPlan);
        vm.PickPlanCommand.Execute(vm.Plans.Single(p => p.Key == "clinic"));
        await vm.ConfirmPlanChangeCommand.ExecuteAsync(null);
        // A plan change adds a subscription row, so there are 2, not 1 replaced.
        Assert.Equal(("Clinic", 2), (vm.CurrentPlanName, vm.Subscriptions.Count));

        // AuditRows are listed newest first. Reversing them gives the order the actions happened
        // in.
        Assert.Equal(["tenant.created", "tenant.trial-extended", "tenant.suspend", "tenant.activate", "tenant.plan-changed"],
            vm.AuditRows.Select(r => r.Action).Reverse());
    }

    [Fact]
    public async Task A_module_toggled_off_is_disabled_for_the_tenant_and_back_on_clears_the_override()
    {
        using var t = new TestDb();
        var (root, sp) = Open(t);
        using var _ = root;
        var (vm, tenantId) = await OpenTrialTenant(sp);
        Assert.All(vm.Modules, m => Assert.True(m.Enabled));

        await vm.Modules.Single(m => m.Key == "lab").ToggleCommand.ExecuteAsync(null);
        Assert.False(vm.Modules.Single(m => m.Key == "lab").Enabled);
        // One module off leaves 4 enabled.
        Assert.Equal(4, vm.Modules.Count(m => m.Enabled));
        using (var db = t.Open())
            Assert.Equal("lab", db.Tenants.Single(x => x.Id == tenantId).PlatformDisabledModules);

        await vm.Modules.Single(m => m.Key == "lab").ToggleCommand.ExecuteAsync(null);
        Assert.All(vm.Modules, m => Assert.True(m.Enabled));
        // Turning the module back on clears the override and records an entitlements audit row.
        Assert.Equal("tenant.entitlements", vm.AuditRows[0].Action);
    }

    [Fact]
    public async Task Clinic_row_issues_an_activation_code_and_resets_the_admin_password_once_each()
    {
        using var t = new TestDb();
        var (root, sp) = Open(t);
        using var _ = root;
        var (vm, _) = await OpenTrialTenant(sp);
        var clinic = Assert.Single(vm.Clinics);

        await clinic.IssueCodeCommand.ExecuteAsync(null);
        await clinic.ResetPasswordCommand.ExecuteAsync(null);
        // Four groups of four characters, each drawn from A–Z and 2–9, joined by hyphens.
        Assert.Matches("^[A-Z2-9]{4}(-[A-Z2-9]{4}){3}$", clinic.ActivationCode);
        Assert.True(clinic.HasTempPassword);
        using var db = t.Open();
        Assert.True(new Pbkdf2PasswordHasher().Verify(clinic.TempPassword,
            db.Users.IgnoreQueryFilters().Single(u => u.Username == "drin").PasswordHash));
    }

    [Fact]
    public async Task Plans_tab_saves_a_plans_price_typed_with_a_decimal_comma_and_refuses_a_price_that_does_not_parse()
    {
        using var t = new TestDb();
        var (root, sp) = Open(t);
        using var _ = root;
        var console = App.CreatePlatformTenants(sp, _ => { });
        await console.LoadAsync();
        var loc = sp.GetRequiredService<ILocalizationService>();
        var solo = console.PlanRows.Single(p => p.Key == "solo");

        // The trailing "x" stops the price from parsing. "49,90" parses with a decimal comma as
        // 49.90.
        solo.Price = "49,5x";
        await solo.SaveCommand.ExecuteAsync(null);
        Assert.Equal(loc["Pplan.err"], solo.Error);
        solo.Price = "49,90";
        await solo.SaveCommand.ExecuteAsync(null);
        Assert.Equal(loc["Pplan.saved"], solo.Status);

        Assert.Equal(49.90m, (await sp.GetRequiredService<IPlatformQueries>().PlansAsync()).Single(p => p.Key == "solo").MonthlyPrice);
        Assert.Equal("plan.updated", console.AuditRows[0].Action);
    }

    [Fact]
    public async Task Add_tenant_wizard_provisions_a_tenant_and_shows_its_admins_temporary_password()
    {
        using var t = new TestDb();
        var (root, sp) = Open(t);
        using var _ = root;
        // The console opens from the Platform row of a signed-in clinic.
        root.GetRequiredService<ClinicContext>().CurrentClinicId = Guid.NewGuid();
        object? shown = null;
        var console = App.CreatePlatformTenants(sp, page => shown = page);
        console.AddTenantCommand.Execute(null);
        var wizard = Assert.IsType<PlatformWizardViewModel>(shown);
        await WaitFor(() => wizard.SelectedPlan is not null);

        (wizard.OwnerName, wizard.TenantName) = ("Vala Dent SH.P.K.", "Vala Dent");
        wizard.NextCommand.Execute(null);
        wizard.ClinicName = "Vala Dent Prishtinë";
        wizard.NextCommand.Execute(null);
        wizard.SelectedPlan = wizard.Plans.Single(p => p.Key == "clinic");
        // Non-numeric trial days pass Next but are refused at Provision with Pwz.err.input.
        wizard.TrialDays = "two weeks";
        wizard.NextCommand.Execute(null);
        (wizard.AdminUsername, wizard.AdminDisplayName) = ("vala", "Dr. Vala Shala");
        await wizard.ProvisionCommand.ExecuteAsync(null);
        Assert.Equal(sp.GetRequiredService<ILocalizationService>()["Pwz.err.input"], wizard.Error);
        wizard.TrialDays = "30";
        await wizard.ProvisionCommand.ExecuteAsync(null);

        Assert.True(wizard.IsDone);
        using (var db = t.Open())
            Assert.True(new Pbkdf2PasswordHasher().Verify(wizard.ResultPassword,
                db.Users.IgnoreQueryFilters().Single(u => u.Username == wizard.ResultUsername).PasswordHash));
        wizard.CloseCommand.Execute(null);
        Assert.Same(console, shown);
        await console.LoadAsync();
        // The wizard's tenant is the only one listed, on the Clinic plan and in trial.
        Assert.Equal(("Vala Dent", "Clinic", TenantStatus.Trial), (console.Tenants.Single().Item.Name,
            console.Tenants.Single().Item.PlanName, console.Tenants.Single().Item.Status));
        Assert.Contains("Clinic 1", console.PlanCountsText);

        // The tenant's detail resets that admin's password although another clinic is signed in.
        console.OpenCommand.Execute(console.Tenants.Single());
        var detail = Assert.IsType<PlatformDetailViewModel>(shown);
        await WaitFor(() => detail.Clinics.Count == 1);
        await detail.Clinics[0].ResetPasswordCommand.ExecuteAsync(null);
        Assert.True(detail.Clinics[0].HasTempPassword);
    }

    [Fact]
    public async Task A_grant_issued_from_the_tenant_detail_is_revoked_on_the_licenses_tab_after_its_confirmation()
    {
        using var t = new TestDb();
        var (root, sp) = Open(t);
        using var _ = root;
        var (detail, _) = await OpenTrialTenant(sp);
        var clinic = Assert.Single(detail.Clinics);
        await clinic.IssueCodeCommand.ExecuteAsync(null);
        var console = App.CreatePlatformTenants(sp, _ => { });
        await console.LoadAsync();
        var loc = sp.GetRequiredService<ILocalizationService>();
        var grant = Assert.Single(console.Grants);
        Assert.Equal(("Dental Ks", clinic.Name, loc["Plic.pending"]), (grant.TenantName, grant.ClinicName, grant.StatusLabel));

        // Revoke only asks for confirmation. Cancelling leaves the grant active, and only
        // ConfirmRevoke revokes it.
        console.RevokeCommand.Execute(grant);
        console.CancelRevokeCommand.Execute(null);
        Assert.False(Assert.Single(console.Grants).IsRevoked);
        console.RevokeCommand.Execute(grant);
        await console.ConfirmRevokeCommand.ExecuteAsync(null);

        Assert.Equal(loc["Plic.revokedDone"], console.LicenseStatus);
        Assert.Equal(loc["Plic.revoked"], Assert.Single(console.Grants).StatusLabel);
        Assert.Equal("license.revoked", console.AuditRows[0].Action);
        // Once revoked, the code no longer activates: ActivateAsync returns null.
        Assert.Null(await sp.GetRequiredService<ILicenseService>().ActivateAsync(clinic.ActivationCode));
    }
}
