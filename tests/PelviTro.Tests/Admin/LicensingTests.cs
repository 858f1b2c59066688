using System.Text;
using PelviTro.Application.Abstractions;
using PelviTro.Infrastructure.Licensing;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Admin;

public class LicensingTests
{
    [Fact]
    public async Task Activation_without_a_signing_key_is_refused_and_leaves_the_grant_unsigned()
    {
        using var t = new TestDb();
        using var db = t.Open();
        PlanCatalogSeed.Seed(db);
        var clock = new FixedClock(AdminKit.Now);
        var audit = new EfPlatformAudit(db, clock);
        var tenant = await new EfPlatformProvisioning(db, clock, new Pbkdf2PasswordHasher(), audit, new AuditActor())
            .ProvisionAsync(new ProvisionTenantInput("O", "T", "C", "C LLC", "solo", false, 0, "monthly", "a", "A"), "Ops");
        // Every lookup answers null, so this service runs with no signing key.
        var licences = new EfLicenseService(db, clock, audit, new EnvLicenseSigningKey(_ => null));

        var code = await licences.IssueAsync(tenant.ClinicId, "Ops");
        // Issuing works without a key, and only activation needs one and throws.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => licences.ActivateAsync(code));

        Assert.StartsWith("No license signing key configured.", refused.Message);
        Assert.Null(await licences.ActivateAsync("AAAA-BBBB-CCCC-DDDD")); // unknown code: no blob, no throw
        Assert.Null(await licences.CurrentBlobFileAsync(tenant.ClinicId)); // never signed
        using var check = t.Open();
        var grant = (await new EfLicenseQueries(check).GrantsAsync(tenant.TenantId)).Single();
        // ValidFrom stays null because the refused activation never started the grant.
        Assert.Equal(("T", "C", null), (grant.TenantName, grant.ClinicName, grant.ValidFrom));
        Assert.Contains("license.issued", check.PlatformAudit.Select(a => a.Action));
    }

    private static readonly DateTimeOffset Issued = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private static KeygenDataset Dataset(params string[] machines) =>
        new("lic-1", "clinic", ["lab"], Issued, Issued.AddDays(30), machines);

    [Fact]
    public void A_keygen_file_that_does_not_verify_is_refused()
    {
        // Readable inner payload, so the only thing that can fail is the signature check.
        var enc = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"meta\":{\"issued\":\"2026-01-01T00:00:00Z\",\"expiry\":\"2027-01-01T00:00:00Z\"},\"data\":{\"id\":\"x\"}}"));
        // The armoured file carries a 64-byte signature of zeros that the test expects to be
        // rejected.
        string File(string alg) => "-----BEGIN LICENSE FILE-----\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"{{\"enc\":\"{enc}\",\"sig\":\"{Convert.ToBase64String(new byte[64])}\",\"alg\":\"{alg}\"}}")) + "\n-----END LICENSE FILE-----\n";
        var notAKey = new string('1', 64); // 32 bytes no one holds a signing half for

        Assert.False(KeygenLicenseFile.TryParseAndVerify(File("base64+ed25519"), notAKey, out var dataset));
        Assert.Null(dataset);
        // An empty public key is refused, not treated as "skip verification".
        Assert.False(KeygenLicenseFile.TryParseAndVerify(File("base64+ed25519"), "", out _));
        // The same body under the aes-256-gcm alg is refused as well, with the same key.
        Assert.False(KeygenLicenseFile.TryParseAndVerify(File("aes-256-gcm+ed25519"), notAKey, out _));
        Assert.False(KeygenLicenseFile.TryParseAndVerify("not a licence", notAKey, out _));
    }

    [Fact]
    public void A_keygen_licence_past_its_grace_or_bound_to_another_machine_is_refused()
    {
        var here = MachineFingerprint.Compute("install-1", "DESK-1", "AABBCC");
        var there = MachineFingerprint.Compute("install-2", "DESK-2", "DDEEFF");

        // One moment past the last grace day (expiry + 7 days) the licence is expired.
        var expired = KeygenSnapshotMapper.Map(Dataset(here), here, 7, Issued.AddDays(38));
        // Expiry is Issued+30 days, so with 7 grace days the last day is Issued+37 and Issued+38
        // is past it; the payload is still mapped when the status is Expired.
        Assert.Equal((LicenseStatus.Expired, "clinic"), (expired.Status, expired.Payload!.PlanKey));
        // Bound to another machine's fingerprint.
        Assert.Equal(LicenseStatus.Invalid, KeygenSnapshotMapper.Map(Dataset(there), here, 7, Issued.AddDays(1)).Status);
        // A licence listing no machines at all is also refused.
        Assert.Equal(LicenseStatus.Invalid, KeygenSnapshotMapper.Map(Dataset(), here, 7, Issued.AddDays(1)).Status);
        // Issued days after "now": a clock set back.
        Assert.Equal(LicenseStatus.Invalid, KeygenSnapshotMapper.Map(Dataset(here), here, 7, Issued.AddDays(-2)).Status);
    }

    /// <summary>
    /// In-memory secret store, so the fingerprint overload can save and reread its install id.
    /// </summary>
    private sealed class MemorySecrets : ISecretStore
    {
        private readonly Dictionary<string, string> _map = [];
        public string? Get(string key) => _map.GetValueOrDefault(key);
        public void Set(string key, string value) => _map[key] = value;
        public void Delete(string key) => _map.Remove(key);
        public string BackendName => "memory";
    }

    [Fact]
    public void The_machine_fingerprint_is_stable_for_the_same_inputs()
    {
        var fp = MachineFingerprint.Compute("Install-1", "DESK-1", "AABBCC");
        // Surrounding spaces and letter case do not change the fingerprint.
        Assert.Equal(fp, MachineFingerprint.Compute(" install-1 ", "desk-1", "aabbcc"));
        Assert.Equal(64, fp.Length);
        Assert.NotEqual(fp, MachineFingerprint.Compute("install-1", "DESK-2", "AABBCC"));
        // A missing third input gives a different fingerprint, not the same one.
        Assert.NotEqual(fp, MachineFingerprint.Compute("install-1", "DESK-1", null));

        var secrets = new MemorySecrets();
        // The first call stores an install id under InstallIdKey and the second reuses it, so both
        // agree.
        Assert.Equal(MachineFingerprint.Compute(secrets), MachineFingerprint.Compute(secrets));
        Assert.NotNull(secrets.Get(MachineFingerprint.InstallIdKey));
    }
}
