using PelviTro.Application.Abstractions;
using PelviTro.Domain.Access;
using PelviTro.Domain.Tenancy;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Admin;

public class ModulesAndAuditTests
{
    /// <summary>The entitlement as the program builds it: licence ceiling, clinic switches, platform set.</summary>
    private static MutableModuleEntitlement Load(PelviTroDbContext db)
    {
        static string[] Split(string? csv) => (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        var tenant = db.Tenants.Single();
        // The licence ceiling holds inventory, lab, perio and comms, so fiscalization lands
        // OutsidePlan.
        var licence = new LicenseSnapshot(LicenseStatus.Valid, new LicensePayload(tenant.Id, Guid.Empty, "clinic",
            ["inventory", "lab", "perio", "comms"], AdminKit.Now, AdminKit.Now.AddDays(90), 14), null, null);
        return new MutableModuleEntitlement(ModuleCeiling.For(licence), Split(db.ClinicSettings.SingleOrDefault()?.DisabledModules),
            Split(tenant.PlatformDisabledModules), []);
    }

    [Fact]
    public async Task A_module_turned_off_is_hidden_within_the_platform_ceiling()
    {
        using var t = new TestDb();
        t.Clinic.CurrentClinicId = Guid.NewGuid();
        using var db = t.Open();
        var clock = new FixedClock(AdminKit.Now);
        db.Tenants.Add(new Tenant { Name = "Dental Ks", Status = TenantStatus.Active, CreatedAt = AdminKit.Now });
        db.SaveChanges();
        // Leaves inventory off at platform level, as the ManagedByPlatform assert below shows.
        await new EfPlatformService(db, clock, new EfPlatformAudit(db, clock), new AuditActor())
            .SetEntitlementsAsync(db.Tenants.Single().Id, ["inventory"]);

        var entitlement = Load(db);
        var modules = new EfModuleSettingsService(db, entitlement, AdminKit.Audit(db));
        await modules.SetEnabledAsync("lab", false);
        await modules.SetEnabledAsync("inventory", true); // the platform's switch wins: ignored
        Assert.False(entitlement.IsEntitled(default, "lab"));

        // A new context proves the switches were saved, not only held in memory.
        using var restart = t.Open();
        var reloaded = Load(restart);
        var list = (await new EfModuleSettingsService(restart, reloaded).ListAsync()).ToDictionary(m => m.Module);
        Assert.Equal((ModuleAvailability.LocallyDisabled, true), (list["lab"].Availability, list["lab"].CanToggle));
        Assert.Equal((ModuleAvailability.ManagedByPlatform, false), (list["inventory"].Availability, list["inventory"].CanToggle));
        Assert.Equal(ModuleAvailability.OutsidePlan, list["fiscalization"].Availability);
        Assert.Equal(ModuleAvailability.Available, list["perio"].Availability);
        // Ceiling {inventory, lab, perio, comms} minus platform-off inventory minus locally-off
        // lab leaves comms and perio.
        Assert.Equal(["comms", "perio"], reloaded.EffectiveEntitled.Order());
        Assert.Single(restart.AuditLog); // only the real toggle is audited

        await new EfModuleSettingsService(restart, reloaded).SetEnabledAsync("lab", true);
        using var after = t.Open();
        // Turning the only disabled module back on stores null, not an empty list.
        Assert.Null(after.ClinicSettings.Single().DisabledModules);
    }

    [Fact]
    public async Task Each_write_leaves_an_audit_row_that_is_paged_and_filtered_per_clinic()
    {
        using var t = new TestDb();
        var clock = new FixedClock(AdminKit.Now);
        t.Clinic.CurrentClinicId = Guid.NewGuid();
        // A row written under another clinic, which must not show in the counts below.
        using (var other = t.Open())
            await new EfUserManagementService(other, new Pbkdf2PasswordHasher(), new EfAuditWriter(other, clock)).AddAsync("X", "x", "admin");

        t.Clinic.CurrentClinicId = Guid.NewGuid();
        using var db = t.Open();
        var audit = new EfAuditWriter(db, clock, "Mira");
        // Each write is one minute later, so the newest-first order is fixed.
        async Task Step(Func<Task> write) { clock.Now = clock.Now.AddMinutes(1); await write(); }
        await Step(() => new EfUserManagementService(db, new Pbkdf2PasswordHasher(), audit).AddAsync("Arta", "arta", "dentist"));
        await Step(() => new EfCustomRoleService(db, audit).CreateAsync("Hygienist", ["perio.write"], "dentist"));
        await Step(() => new EfModuleSettingsService(db, new MutableModuleEntitlement(), audit).SetEnabledAsync("lab", false));
        await Step(() => new EfGdprService(db, audit).ExportJsonAsync(null));

        var queries = new EfAuditQueries(db);
        var first = await queries.PagedAsync(0, 3);
        // Four rows, because the other clinic's row is filtered out.
        Assert.Equal(4, first.Total);
        // Newest first: the last write heads page 0.
        Assert.Equal(["gdpr.export", "module.toggled", "role.created"], first.Items.Select(i => i.Action));
        Assert.Equal("user.created", (await queries.PagedAsync(1, 3)).Items.Single().Action);
        Assert.Equal("user.created", (await queries.PagedAsync(7, 3)).Items.Single().Action); // past the end: last page
        var auth = await queries.PagedAsync(0, 10, "auth");
        // Two of the four rows are in the auth category, and the actor comes from the writer's
        // "Mira".
        Assert.Equal((2, "Mira"), (auth.Total, auth.Items[0].Actor));
        Assert.Equal("gdpr.export", (await queries.PagedAsync(0, 10, "clinical")).Items.Single().Action);
        Assert.Equal("gdpr.export", (await queries.RecentAsync(1)).Single().Action);
    }
}
