using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Admin;

public class PlatformTests
{
    /// <summary>
    /// One database with the plan catalog seeded and every platform action done as "Ops".
    /// </summary>
    private sealed class Platform : IDisposable
    {
        public readonly TestDb T = new();
        public readonly PelviTroDbContext Db;
        public readonly FixedClock Clock = new(AdminKit.Now);
        public readonly Pbkdf2PasswordHasher Hasher = new();
        public readonly EfPlatformAudit Audit;
        public readonly EfPlatformProvisioning Provisioning;
        public readonly EfPlatformService Service;

        public Platform()
        {
            Db = T.Open();
            PlanCatalogSeed.Seed(Db);
            var actor = new AuditActor();
            actor.Set("Ops");
            Audit = new EfPlatformAudit(Db, Clock);
            Provisioning = new EfPlatformProvisioning(Db, Clock, Hasher, Audit, actor);
            Service = new EfPlatformService(Db, Clock, Audit, actor);
        }

        public Task<ProvisionTenantResult> TrialAsync(string plan = "solo") => Provisioning.ProvisionAsync(
            new ProvisionTenantInput("Drin Kolaj", "Dental Ks", "Dental Ks Prishtina", "Dental Ks LLC", plan,
                StartAsTrial: true, TrialDays: 14, "monthly", "drin", "Drin Kolaj"), "Ops");

        public void Dispose() { Db.Dispose(); T.Dispose(); }
    }

    [Fact]
    public async Task Platform_rules_refuse_unknown_plans_repeat_plans_and_trial_extensions_off_trial()
    {
        using var p = new Platform();
        // A plan key not in the catalog is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => p.TrialAsync("platinum"));
        var r = await p.TrialAsync();
        // Changing to the plan already held is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => p.Service.ChangePlanAsync(r.TenantId, "solo"));
        await p.Service.SetStatusAsync([r.TenantId], TenantStatus.Active);
        // Trial extensions are refused once the tenant is Active.
        await Assert.ThrowsAsync<InvalidOperationException>(() => p.Service.ExtendTrialAsync(r.TenantId, 5));
    }

    [Fact]
    public async Task The_clinic_admin_password_is_reset_and_platform_sign_in_checks_the_password()
    {
        using var p = new Platform();
        var r = await p.TrialAsync();
        var fresh = await p.Provisioning.ResetClinicAdminPasswordAsync(r.ClinicId);
        // Query filters are ignored so the single user row is read without a clinic scope.
        var hash = p.Db.Users.IgnoreQueryFilters().Single().PasswordHash;
        Assert.True(p.Hasher.Verify(fresh, hash));
        // After the reset the provisioning temp password no longer verifies.
        Assert.False(p.Hasher.Verify(r.TempPassword, hash));

        PlatformUserSeed.SeedAdmin(p.Db, p.Hasher, "ops", "s3cret-pass");
        var auth = new EfPlatformAuthenticator(p.Db, p.Hasher, p.Audit);
        // The username is matched after trimming spaces.
        Assert.Equal("ops", (await auth.AuthenticateAsync(" ops ", "s3cret-pass"))?.Username);
        Assert.Null(await auth.AuthenticateAsync("ops", "wrong"));
        // A failed sign-in leaves a platform audit row.
        Assert.Equal("platform.login-failed", (await p.Audit.ReadRecentAsync(1)).Single().Action);
    }
}
