using PelviTro.Application.Abstractions;
using PelviTro.Domain.Identity;
using PelviTro.Domain.Tenancy;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// First run (no users yet, see <see cref="SetupState"/>): creates the clinic, its settings,
/// optionally the demo data, and the owner login. The session continues in the new clinic.
/// Onboarding stays due: the owner's first sign-in opens the onboarding wizard.
/// </summary>
public sealed class EfSetupService(PelviTroDbContext db, IPasswordHasher hasher, ClinicContext clinic, string filesDir)
    : ISetupService
{
    public const string OwnerRole = "owner";

    /// <summary>Throws <see cref="InvalidOperationException"/> once setup has run.</summary>
    public async Task<SetupResult> CompleteAsync(SetupRequest request, CancellationToken ct = default)
    {
        if (!SetupState.IsFirstRun(db))
            throw new InvalidOperationException("Setup has already run: the database has users.");

        // The licence names the clinic; without one the clinic gets a new id.
        var clinicId = request.ClinicId == Guid.Empty ? Guid.NewGuid() : request.ClinicId;
        // Clinic-owned rows below (and the demo seeds) are stamped with the current clinic.
        clinic.CurrentClinicId = clinicId;
        var legalName = string.IsNullOrWhiteSpace(request.LegalName) ? null : request.LegalName;
        db.Clinics.Add(new Clinic { Id = clinicId, Name = request.ClinicName, LegalName = legalName });
        db.ClinicSettings.Add(new ClinicSettings
        {
            DisplayName = request.ClinicName,
            LegalName = legalName,
            Address = string.IsNullOrWhiteSpace(request.Address) ? null : request.Address,
            VatNumber = string.IsNullOrWhiteSpace(request.VatNumber) ? null : request.VatNumber,
            Currency = request.Currency,
        });
        // The demo world comes before the owner: its team (UserSeed) is seeded only into an empty
        // Users table. One transaction, so a refused owner leaves nothing behind.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        if (request.SeedDemo)
            DemoSeed.SeedAll(db, hasher, filesDir);
        db.Users.Add(new ClinicUser
        {
            Username = request.OwnerUsername,
            DisplayName = request.OwnerDisplayName,
            PasswordHash = hasher.Hash(request.OwnerPassword),
            RoleKey = OwnerRole,
            IsActive = true,
        });
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new SetupResult(clinicId, request.OwnerUsername);
    }
}
