using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Identity;
using PelviTro.Domain.Tenancy;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Persistence;

public sealed class PersistenceCoreTests : IDisposable
{
    private readonly TestDb _t = new();
    private readonly Pbkdf2PasswordHasher _hasher = new();
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own data directory, removed in
    /// Dispose.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"pelvitro-test-{Guid.NewGuid():N}");

    public void Dispose()
    {
        _t.Dispose();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    private async Task<SetupResult> SetupAsync(PelviTroDbContext db, bool demo = false) =>
        await new EfSetupService(db, _hasher, _t.Clinic, _dir).CompleteAsync(new SetupRequest(Guid.NewGuid(),
            "Klinika", "Klinika SH.P.K.", "Rr. 1", "330", "EUR", "Pronari", "boss", "secret1", demo));

    [Fact]
    public async Task Setup_creates_clinic_settings_and_owner_and_only_runs_once()
    {
        using var db = _t.Open();
        Assert.True(SetupState.IsFirstRun(db));
        var result = await SetupAsync(db);

        Assert.False(SetupState.IsFirstRun(db));
        Assert.Equal(result.ClinicId, db.Clinics.Single().Id);
        Assert.Equal("Klinika", db.ClinicSettings.Single().DisplayName);
        Assert.Equal("owner", db.Users.Single(u => u.Username == "boss").RoleKey);
        // A second setup on the same database is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SetupAsync(db));
    }

    [Fact]
    public async Task Authenticator_accepts_the_right_password_only_for_an_active_user()
    {
        Guid clinicId;
        using (var db = _t.Open())
        {
            clinicId = (await SetupAsync(db)).ClinicId;
            // The right password, but the user is inactive.
            db.Users.Add(new ClinicUser { Username = "gone", PasswordHash = _hasher.Hash("secret1"), IsActive = false });
            db.SaveChanges();
        }
        _t.Clinic.CurrentClinicId = null; // the login screen has no clinic yet
        using var login = _t.Open();
        var auth = new EfUserAuthenticator(login, _hasher);

        // The user is found without a current clinic, and its clinic comes back on the result.
        var user = await auth.AuthenticateAsync("boss", "secret1");
        Assert.Equal((clinicId, "owner"), (user!.ClinicId, user.RoleKey));
        // Logging in does not set the current clinic.
        Assert.Null(_t.Clinic.CurrentClinicId);
        Assert.Null(await auth.AuthenticateAsync("boss", "wrong"));
        Assert.Null(await auth.AuthenticateAsync("nobody", "secret1"));
        Assert.Null(await auth.AuthenticateAsync("gone", "secret1"));
    }

    /// <summary>
    /// Every table the demo seed is expected to fill, each counted through its own context.
    /// </summary>
    private static readonly (string Table, Func<PelviTroDbContext, int> Count)[] SeededTables =
    [
        ("Users", d => d.Users.Count()), ("ClinicSettings", d => d.ClinicSettings.Count()),
        ("BankAccounts", d => d.ClinicBankAccounts.Count()), ("ServiceCatalog", d => d.ServiceCatalog.Count()),
        ("BillToCompanies", d => d.BillToCompanies.Count()), ("Patients", d => d.Patients.Count()),
        ("MedicalHistories", d => d.MedicalHistories.Count()), ("Households", d => d.Households.Count()),
        ("Appointments", d => d.Appointments.Count()), ("Invoices", d => d.Invoices.Count()),
        ("Materials", d => d.Materials.Count()), ("StockLots", d => d.StockLots.Count()),
        ("LabCases", d => d.LabCases.Count()), ("MessageTemplates", d => d.MessageTemplates.Count()),
        ("CashboxSessions", d => d.CashboxSessions.Count()), ("AuditLog", d => d.AuditLog.Count()),
        ("Expenses", d => d.Expenses.Count()), ("PatientRecalls", d => d.PatientRecalls.Count()),
        ("Prescriptions", d => d.Prescriptions.Count()), ("Locations", d => d.Locations.Count()),
        ("Waitlist", d => d.Waitlist.Count()), ("NoteTemplates", d => d.NoteTemplates.Count()),
        ("PatientFiles", d => d.PatientFiles.Count()), ("VisitDrafts", d => d.VisitDrafts.Count()),
        ("ChartEntries", d => d.ChartEntries.Count()),
    ];

    [Fact]
    public void Demo_seed_fills_every_table_and_a_second_run_adds_nothing()
    {
        _t.Clinic.CurrentClinicId = Guid.NewGuid();
        // Opens a fresh context each time, so counts come from the database and not from tracked
        // entities.
        Dictionary<string, int> Counts()
        {
            using var db = _t.Open();
            return SeededTables.ToDictionary(s => s.Table, s => s.Count(db));
        }

        using (var db = _t.Open()) DemoSeed.SeedClinicalDemo(db, _hasher, _dir);
        var first = Counts();
        Assert.All(first, kv => Assert.True(kv.Value > 0, $"{kv.Key} is empty"));
        using (var db = _t.Open())
        {
            // Every seeded lot carries a location.
            Assert.All(db.StockLots, l => Assert.NotNull(l.LocationId));
            DemoSeed.SeedClinicalDemo(db, _hasher, _dir);
        }
        // A second seed adds no rows, so the counts stay equal.
        Assert.Equal(first, Counts());
    }

    [Fact]
    public void Remove_leaves_a_hidden_tombstone_while_HardRemove_deletes()
    {
        _t.Clinic.CurrentClinicId = Guid.NewGuid();
        using var db = _t.Open();
        var soft = new Location { Name = "A" };
        var hard = new Location { Name = "B" };
        db.Locations.AddRange(soft, hard);
        db.SaveChanges();

        // Remove keeps a row flagged IsDeleted and hidden by the query filter. HardRemove deletes
        // it outright.
        db.Locations.Remove(soft);
        db.HardRemove(hard);
        db.SaveChanges();

        using var read = _t.Open();
        Assert.Empty(read.Locations);
        Assert.True(read.Locations.IgnoreQueryFilters().Single().IsDeleted);
    }

    [Fact]
    public void Another_clinics_rows_are_invisible_and_cannot_be_written()
    {
        var other = Guid.NewGuid();
        _t.Clinic.CurrentClinicId = other;
        using (var db = _t.Open())
        {
            db.Locations.Add(new Location { Name = "Theirs" });
            db.SaveChanges();
        }

        _t.Clinic.CurrentClinicId = Guid.NewGuid();
        using var mine = _t.Open();
        Assert.Empty(mine.Locations);
        // The other clinic's row can be read past the filter, but saving a change to it throws.
        mine.Locations.IgnoreQueryFilters().Single().Name = "Mine now";
        Assert.Throws<InvalidOperationException>(() => mine.SaveChanges());
        // Drops the refused change, so the next save tests only the insert.
        mine.ChangeTracker.Clear();
        // An explicit ClinicId of another clinic is refused as well.
        mine.Locations.Add(new Location { Name = "Planted", ClinicId = other });
        Assert.Throws<InvalidOperationException>(() => mine.SaveChanges());
    }

    [Fact]
    public void Read_only_state_refuses_a_write()
    {
        _t.Clinic.CurrentClinicId = Guid.NewGuid();
        using var db = _t.Open();
        var state = new ReadOnlyModeState { IsReadOnly = true };
        db.ReadOnlyMode = state;
        db.Locations.Add(new Location { Name = "A" });
        Assert.Throws<ReadOnlyModeException>(() => db.SaveChanges());

        // The state is read at save time. Clearing the flag on the same object lets the pending
        // add go through.
        state.IsReadOnly = false;
        db.SaveChanges();
        Assert.Single(db.Locations);
    }

    [Fact]
    public async Task Comms_credentials_are_kept_protected_in_the_secret_store_not_in_the_columns()
    {
        _t.Clinic.CurrentClinicId = Guid.NewGuid();
        using var db = _t.Open();
        var store = new FileSecretStore(_dir);
        var settings = new EfClinicSettingsService(db, store, new DataProtector(_dir));

        await settings.SaveCommsProviderAsync(new CommsProviderData(true, "smtp.example", 587, true, "a@example",
            "user", "p4ss", SmsEnabled: true, TwilioAccountSid: "AC1", TwilioAuthToken: "tok"));

        var row = db.ClinicSettings.Single();
        // The password column stays empty, while non-secret fields such as the host are still
        // stored in the row.
        Assert.Null(row.SmtpPassword);
        Assert.Equal("smtp.example", row.SmtpHost);
        Assert.DoesNotContain("p4ss", store.Get(ClinicSecretKeys.SmtpPassword));
        // A new protector on the same data directory reads the same machine key.
        var read = await new EfClinicSettingsService(db, new FileSecretStore(_dir), new DataProtector(_dir)).GetCommsProviderAsync();
        // A token that was never given comes back as null.
        Assert.Equal(("p4ss", "tok", (string?)null), (read.SmtpPassword, read.TwilioAuthToken, read.WhatsAppAccessToken));
        // A plain string is not accepted as protected input.
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => new DataProtector(_dir).Unprotect("p4ss"));
    }
}
