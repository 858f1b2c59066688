using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Domain.Identity;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Desktop;

/// <summary>Sign-in and the password gate through the composition root's runtime services.</summary>
public class SignInTests
{
    private static Guid AddUser(TestDb t, string username, string password)
    {
        // Each user gets a new clinic id, which sign-in must report back.
        var clinicId = Guid.NewGuid();
        using var db = t.Open();
        db.Users.Add(new ClinicUser
        {
            ClinicId = clinicId, Username = username, DisplayName = "Drita Hoxha", RoleKey = "owner",
            PasswordHash = new Pbkdf2PasswordHasher().Hash(password),
        });
        db.SaveChanges();
        return clinicId;
    }

    /// <summary>
    /// Returns a getter because LoggedIn fires during the command and the caller reads the result
    /// afterwards.
    /// </summary>
    private static async Task<(LoginViewModel Vm, Func<AuthenticatedUser?> SignedIn)> Login(IServiceProvider sp,
        LocalizationService loc, string username, string password)
    {
        AuthenticatedUser? user = null;
        var vm = new LoginViewModel(sp.GetRequiredService<IUserAuthenticator>(), loc);
        // Raised only on success, so user stays null on refusal.
        vm.LoggedIn += u => user = u;
        vm.Username = username;
        vm.Password = password;
        await vm.LoginCommand.ExecuteAsync(null);
        return (vm, () => user);
    }

    [Fact]
    public async Task Login_signs_in_a_user_and_refuses_a_wrong_password()
    {
        using var t = new TestDb();
        var clinicId = AddUser(t, "drita", "sekret-1");
        // The services run on the same database file the user was written to.
        using var sp = DesktopTestServices.On(t.Path);
        using var scope = sp.CreateScope();
        var loc = new LocalizationService();

        var (wrong, refused) = await Login(scope.ServiceProvider, loc, "drita", "sekret-2");
        Assert.Null(refused());
        // A wrong password shows the localized error and does not raise LoggedIn.
        Assert.Equal(loc["Login.error"], wrong.LoginError);

        var (_, accepted) = await Login(scope.ServiceProvider, loc, "drita", "sekret-1");
        Assert.Equal(clinicId, accepted()!.ClinicId);
    }

    [Fact]
    public async Task Password_gate_opens_only_after_the_account_service_accepts_the_change()
    {
        using var t = new TestDb();
        var clinicId = AddUser(t, "drita", "sekret-1");
        using var sp = DesktopTestServices.On(t.Path);
        using var scope = sp.CreateScope();
        var loc = new LocalizationService();
        var (_, signedIn) = await Login(scope.ServiceProvider, loc, "drita", "sekret-1");
        // The flag is forced on so the gate shows whatever the stored row says.
        var user = signedIn()! with { MustChangePassword = true };
        // Makes the user's clinic current for the account service, since AddUser set none.
        sp.GetRequiredService<ClinicContext>().CurrentClinicId = clinicId;
        var shell = new ShellViewModel(user, loc, scope.ServiceProvider.GetRequiredService<IUserAccountService>(),
            new LocationContext());

        shell.CurrentPassword = "not-it";
        shell.NewPassword = shell.ConfirmPassword = "sekret-3";
        await shell.ChangePasswordCommand.ExecuteAsync(null);
        // A wrong current password keeps the gate closed and the forced title and body shown.
        Assert.Equal(loc["Acct.pwWrong"], shell.PasswordMessage);
        Assert.True(shell.MustChangePassword);
        Assert.Equal((loc["Acct.forceTitle"], loc["Acct.forceBody"]), (shell.ForcePwTitle, shell.ForcePwBody));

        shell.CurrentPassword = "sekret-1";
        shell.NewPassword = shell.ConfirmPassword = "sekret-3";
        await shell.ChangePasswordCommand.ExecuteAsync(null);
        // Only an accepted change clears the gate and shows a page.
        Assert.False(shell.MustChangePassword);
        Assert.NotNull(shell.ActivePage);
        // Signing in with the new password proves the change was stored.
        var (_, again) = await Login(scope.ServiceProvider, loc, "drita", "sekret-3");
        Assert.NotNull(again());
    }
}
