using Microsoft.EntityFrameworkCore;
using PelviTro.Infrastructure.Persistence;
using Xunit;

namespace PelviTro.Tests.Admin;

public class UsersAndRolesTests
{
    [Fact]
    public async Task A_reset_password_replaces_the_old_one_and_an_unknown_user_is_refused()
    {
        using var t = new TestDb();
        t.Clinic.CurrentClinicId = Guid.NewGuid();
        using var db = t.Open();
        var hasher = new Pbkdf2PasswordHasher();
        var users = new EfUserManagementService(db, hasher);
        var old = await users.AddAsync("Jeta", "jeta", "reception");
        // AddAsync returns the generated password, not the id, so the id is read back from the
        // single row.
        var id = db.Users.Single().Id;

        var fresh = await users.ResetPasswordAsync(id);

        // A second context reads the stored hash, not the entity the service tracked and changed.
        using var check = t.Open();
        var hash = check.Users.Single().PasswordHash;
        Assert.True(hasher.Verify(fresh, hash));
        Assert.False(hasher.Verify(old, hash));
        // An id that matches no user throws instead of creating one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.ResetPasswordAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task A_remote_login_is_stored_under_its_own_id_and_updated_in_place()
    {
        using var t = new TestDb();
        t.Clinic.CurrentClinicId = Guid.NewGuid();
        using var db = t.Open();
        var hasher = new Pbkdf2PasswordHasher();
        var users = new EfUserManagementService(db, hasher);
        var cloudId = Guid.NewGuid();

        await users.UpsertLocalLoginAsync(cloudId, "vesa", "Vesa", "nurse", "first-pass");
        // Same remote id both times, so this call must update the row in place; Single fails if a
        // second row is added.
        await users.UpsertLocalLoginAsync(cloudId, "vesa", "Vesa Lleshi", "dentist", "second-pass");

        using var check = t.Open();
        var row = check.Users.Single();
        Assert.Equal((cloudId, "Vesa Lleshi", "dentist"), (row.Id, row.DisplayName, row.RoleKey));
        Assert.True(hasher.Verify("second-pass", row.PasswordHash));
    }

    [Fact]
    public async Task A_role_cloned_from_a_built_in_one_grants_its_permissions_through_the_cache()
    {
        using var t = new TestDb();
        t.Clinic.CurrentClinicId = Guid.NewGuid();
        using var db = t.Open();
        // The cache opens its own contexts through t.Open, so it sees only what has been saved.
        var cache = new CustomRolePermissionCache(t.Open);
        var roles = new EfCustomRoleService(db, AdminKit.Audit(db), cache);
        Assert.Empty(cache.PermissionsFor("custom-1")); // loaded before the role exists

        // Unknown permission keys are dropped, and custom keys are numbered from custom-1.
        var key = await roles.CreateAsync("Hygienist", ["patients.read", "perio.write", "not.a.permission"], clonedFrom: "dentist");
        Assert.Equal("custom-1", key);
        Assert.Equal(["patients.read", "perio.write"], cache.PermissionsFor(key).Order());
        Assert.Equal("dentist", (await roles.ListAsync()).Single().ClonedFrom);

        // Update replaces the permission set rather than adding to it.
        await roles.UpdateAsync(key, "Hygienist", ["chart.read"]);
        Assert.Equal(["chart.read"], cache.PermissionsFor(key));

        // A role someone holds is kept; a built-in key is never touched.
        await new EfUserManagementService(db, new Pbkdf2PasswordHasher()).AddAsync("Ilir", "ilir", key);
        Assert.False(await roles.DeleteAsync(key));
        Assert.False(await roles.DeleteAsync("dentist"));
        Assert.Equal(["chart.read"], cache.PermissionsFor(key));
    }
}
