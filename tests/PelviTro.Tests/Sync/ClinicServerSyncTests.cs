using Microsoft.EntityFrameworkCore;
using PelviTro.Application;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Identity;
using PelviTro.Domain.Patients;
using PelviTro.Domain.Tenancy;
using PelviTro.Infrastructure.Http;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using PelviTro.Stubs.ClinicServer;
using Xunit;

namespace PelviTro.Tests.Sync;

public class ClinicServerSyncTests
{
    internal const string Password = "owner-pass-1";
    private static readonly HttpSyncPusher Pusher = new();

    /// <summary>The workstation's sync connection and cursor, in memory.</summary>
    private sealed class MemoryState : IClinicStateStore
    {
        public string? Token;
        public bool Onboarded;
        public long Pulled;
        public Task<ClinicState> GetAsync(CancellationToken ct = default) => Task.FromResult(new ClinicState(0, null, Onboarded, Pulled));
        public Task SetSyncedAsync(long seq, DateTimeOffset at, CancellationToken ct = default) => Task.CompletedTask;
        public Task SetOnboardingCompleteAsync(CancellationToken ct = default) { Onboarded = true; return Task.CompletedTask; }
        public Task<SyncConnection> GetSyncConnectionAsync(CancellationToken ct = default) => Task.FromResult(new SyncConnection("", Token ?? ""));
        public Task SetSyncConnectionAsync(string url, string refreshToken, CancellationToken ct = default) { Token = refreshToken; return Task.CompletedTask; }
        public Task SetPulledAsync(long seq, CancellationToken ct = default) { Pulled = seq; return Task.CompletedTask; }
        public Task SetAutoSyncAsync(bool enabled, CancellationToken ct = default) => Task.CompletedTask;
    }

    private static TestDb Workstation(Guid clinicId)
    {
        var t = new TestDb();
        t.Clinic.CurrentClinicId = clinicId;
        return t;
    }

    /// <summary>A clinic server stand-in over <paramref name="server"/>'s file, whose clinic holds the owner account.</summary>
    internal static Task<ClinicServerStandIn> StartWithOwnerAsync(TestDb server, Guid clinicId, int seats = 5)
    {
        using (var db = server.Open())
        {
            db.Users.Add(new ClinicUser { Username = "owner", DisplayName = "Owner", RoleKey = "owner", PasswordHash = new Pbkdf2PasswordHasher().Hash(Password) });
            db.SaveChanges();
        }
        return ClinicServerStandIn.StartAsync(server.Path, clinicId, db => new EfUserAuthenticator(db, new Pbkdf2PasswordHasher()), seats: seats);
    }

    /// <summary>Joins as the program does, applying the server's clinic profile to the workstation's settings.</summary>
    private static Task<RemoteJoinResult> Join(TestDb t, PelviTroDbContext applyDb, MemoryState state, Uri server, string fingerprint)
    {
        var folder = Path.GetDirectoryName(t.Path)!;
        return new RemoteJoinService(Pusher, state, new SyncApplier(applyDb, t.Clinic), "1.0.0", fingerprint, fingerprint,
                settings: new EfClinicSettingsService(applyDb, new FileSecretStore(folder), new DataProtector(folder)))
            .JoinAsync(server.ToString(), "owner", Password);
    }

    [Fact]
    public async Task Join_push_pull_and_token_rotation_through_the_clinic_server()
    {
        var clinicId = Guid.NewGuid();
        using var server = Workstation(clinicId);
        using (var db = server.Open())
        {
            db.ClinicSettings.Add(new ClinicSettings { DisplayName = "Klinika", LegalName = "Klinika Dentare SHPK", Currency = "ALL" });
            db.SaveChanges();
        }
        await using var s = await StartWithOwnerAsync(server, clinicId, seats: 2);

        // Workstation A joins (seat, first pull), then pushes a patient it created.
        using var a = Workstation(clinicId);
        using var applyA = a.Open();
        var stateA = new MemoryState();
        var joinA = await Join(a, applyA, stateA, s.BaseAddress, "fp-a");
        Assert.True(joinA.Ok, joinA.Error);
        Assert.True(stateA.Onboarded);
        using (var db = a.Open())
            Assert.Equal("Klinika Dentare SHPK", db.ClinicSettings.Single().LegalName);
        using (var db = a.Open())
        {
            db.JournalChanges = true;
            db.Patients.Add(new Patient { Code = "P-001", FirstName = "Ana", LastName = "Hoxha", Phone = "+355691234567" });
            db.SaveChanges();
        }
        using var readA = a.Open();
        var journal = await new EfChangeLog(readA).SinceAsync(0);
        Assert.Contains(clinicId.ToString(), journal.Single().Payload);
        var push = await Pusher.PushAsync(s.BaseAddress.ToString(), stateA.Token!, journal);
        Assert.True(push.Ok, push.Error);
        Assert.Equal(1, push.Applied);

        // Each refresh rotates: the token A pushed with is spent, its successor works.
        var stale = await Pusher.PullAsync(s.BaseAddress.ToString(), stateA.Token!, 0);
        Assert.Equal((false, "refresh: 401"), (stale.Ok, stale.Error));
        var profile = await Pusher.GetPreconfigProfileAsync(s.BaseAddress.ToString(), push.NewRefreshToken!);
        Assert.Equal((true, true, "Klinika Dentare SHPK", "ALL"), (profile.Ok, profile.Available, profile.ClinicLegalName, profile.Currency));

        // Workstation B joins and pulls A's patient into its own database.
        using var b = Workstation(clinicId);
        using var applyB = b.Open();
        var joinB = await Join(b, applyB, new MemoryState(), s.BaseAddress, "fp-b");
        Assert.True(joinB.Ok, joinB.Error);
        Assert.Equal(1, joinB.PulledApplied);
        using var readB = b.Open();
        var pulled = readB.Patients.Single();
        Assert.Equal(("P-001", "Ana Hoxha"), (pulled.Code, pulled.FullName));

        // Both seats are taken: a third workstation is refused and not connected.
        using var c = Workstation(clinicId);
        using var applyC = c.Open();
        var stateC = new MemoryState();
        var joinC = await Join(c, applyC, stateC, s.BaseAddress, "fp-c");
        Assert.Equal((false, true, 2, 2), (joinC.Ok, joinC.SeatDenied, joinC.SeatsUsed, joinC.SeatsTotal));
        Assert.Null(stateC.Token);

        // A deactivated account's refresh token no longer opens a session.
        using (var db = server.Open())
        {
            db.Users.Single().IsActive = false;
            db.SaveChanges();
        }
        Assert.Equal("refresh: 401", (await Pusher.PullAsync(s.BaseAddress.ToString(), profile.NewRefreshToken!, 0)).Error);
    }

    /// <summary>Answers each request by its path; an answer may throw as a broken connection does.</summary>
    private sealed class Answers(Func<string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer(request.RequestUri!.AbsolutePath));
    }

    [Fact]
    public async Task A_call_that_fails_after_the_refresh_reports_failure_and_keeps_the_rotated_token()
    {
        static HttpResponseMessage Json(string body, int status = 200) =>
            new((System.Net.HttpStatusCode)status) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
        var pusher = new HttpSyncPusher(() => new HttpClient(new Answers(path => path switch
        {
            "/auth/login" => Json("<html>"),
            "/auth/refresh" => Json("""{"token":"access","refreshToken":"rotated"}"""),
            "/api/sync/seat" => Json("", 500),
            _ => throw new HttpRequestException("connection reset"),
        })));
        const string url = "http://server.test";

        Assert.False((await pusher.ConnectAsync(url, "owner", Password)).Ok);
        var push = await pusher.PushAsync(url, "spent", []);
        Assert.Equal((false, "rotated"), (push.Ok, push.NewRefreshToken));
        var seat = await pusher.CheckOutSeatAsync(url, "spent", "fp", "pc");
        Assert.Equal((false, "rotated"), (seat.Granted, seat.NewRefreshToken));
    }

    [Fact]
    public async Task Saves_from_several_contexts_at_once_get_distinct_journal_numbers()
    {
        using var t = Workstation(Guid.NewGuid());
        await Task.WhenAll(Enumerable.Range(1, 8).Select(i => Task.Run(async () =>
        {
            await using var db = t.Open();
            db.JournalChanges = true;
            db.Patients.Add(new Patient { Code = $"P-{i:000}", FirstName = "Ana", LastName = $"Hoxha {i}", Phone = "+355691234567" });
            await db.SaveChangesAsync();
        })));
        using var read = t.Open();
        Assert.Equal(Enumerable.Range(1, 8).Select(i => (long)i), read.ChangeLog.Select(c => c.Seq).OrderBy(x => x).ToList());
    }

    [Fact]
    public async Task A_server_on_another_schema_version_is_refused_before_sign_in()
    {
        var clinicId = Guid.NewGuid();
        using var server = Workstation(clinicId);
        var newer = new SyncVersionInfo("9.0.0", SyncProtocol.SchemaVersion + 1, SyncProtocol.ProtocolVersion);
        await using var s = await ClinicServerStandIn.StartAsync(server.Path, clinicId, db => new EfUserAuthenticator(db, new Pbkdf2PasswordHasher()), newer);

        using var a = Workstation(clinicId);
        using var applyA = a.Open();
        var state = new MemoryState();
        var join = await Join(a, applyA, state, s.BaseAddress, "fp-a");

        Assert.Equal((false, true, SyncCompatibility.ServerNewer, false), (join.Ok, join.Test.Reachable, join.Test.Compatibility, join.Test.CredentialsOk));
        Assert.Null(state.Token);
    }
}
