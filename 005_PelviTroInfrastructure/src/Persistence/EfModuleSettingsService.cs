/*
 * Reports the on/off state of every permission module and lets an administrator switch the modules
 * that the entitlement allows to be toggled locally. ListAsync derives each module's availability
 * from its provenance in the shared MutableModuleEntitlement. SetEnabledAsync keeps the locally
 * disabled modules as a comma-separated string on the clinic settings row, saves it, and then
 * mirrors the change into the entitlement so later checks see it.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Access;
using PelviTro.Domain.Identity;
using PelviTro.Domain.Tenancy;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// EF-backed module on/off. Operator lock => <c>ProvisioningLock</c>; platform kill => greyed <c>ManagedByPlatform</c>;
/// other provenances resolve to <c>CloudEnabled</c>, <c>DebugForced</c> or <c>Available</c>.
/// </summary>
public sealed class EfModuleSettingsService : IModuleSettingsService
{
    private readonly PelviTroDbContext _db;
    private readonly MutableModuleEntitlement _entitlement;
    private readonly IAuditWriter? _audit;

    public EfModuleSettingsService(PelviTroDbContext db, MutableModuleEntitlement entitlement, IAuditWriter? audit = null)
    { _db = db; _entitlement = entitlement; _audit = audit; }

    /// <summary>
    /// Nothing here touches the database, so the work is synchronous and the result is wrapped in a
    /// completed task.
    /// </summary>
    public Task<IReadOnlyList<ModuleToggle>> ListAsync(CancellationToken ct = default)
    {
        var list = PermissionModules.All.Select(m =>
        {
            var provenance = _entitlement.ProvenanceOf(m);
            var availability = provenance switch
            {
                ModuleProvenance.OperatorLicensed => ModuleAvailability.ProvisioningLock,
                ModuleProvenance.PlatformDisabled => ModuleAvailability.ManagedByPlatform,
                ModuleProvenance.CloudEnabled => ModuleAvailability.CloudEnabled,
                ModuleProvenance.DebugForced => ModuleAvailability.DebugForced,
                ModuleProvenance.LocalDisabled => ModuleAvailability.LocallyDisabled,
                ModuleProvenance.RegimeDisabled => ModuleAvailability.RegimeDisabled,
                ModuleProvenance.OutsideCeiling => ModuleAvailability.OutsidePlan,
                _ => ModuleAvailability.Available,
            };
            // The second argument is true only for operator-licensed modules; whether the switch
            // is usable comes from CanToggleLocally.
            return new ModuleToggle(m, provenance == ModuleProvenance.OperatorLicensed, availability, _entitlement.CanToggleLocally(m));
        }).ToList();
        return Task.FromResult<IReadOnlyList<ModuleToggle>>(list);
    }

    public async Task SetEnabledAsync(string module, bool enabled, CancellationToken ct = default)
    {
        // Unknown module names and modules that cannot be toggled locally are ignored without an
        // error.
        if (!PermissionModules.All.Contains(module)) return;
        if (!_entitlement.CanToggleLocally(module)) return; // provisioning lock — not a user-facing switch

        // Only the first clinic settings row is used; if none exists, one is created and saved
        // with this change.
        var settings = await _db.ClinicSettings.FirstOrDefaultAsync(ct);
        if (settings is null) { settings = new ClinicSettings(); _db.ClinicSettings.Add(settings); }

        var disabled = Parse(settings.DisabledModules);
        if (enabled) disabled.Remove(module); else disabled.Add(module);
        // An empty set is stored as null. Example: stored "a,b" with enabled true for "a" becomes
        // "b"; a later enable of "b" stores null.
        settings.DisabledModules = disabled.Count == 0 ? null : string.Join(",", disabled);
        await _db.SaveChangesAsync(ct);
        // The in-memory entitlement is updated only after the save succeeds, so a failed save
        // leaves both unchanged.
        _entitlement.SetLocal(module, enabled);
        // Turning an entitlement module on/off decides who can reach its screens.
        if (_audit is not null)
            await _audit.WriteAsync("module.toggled", "Module", module, $"Moduli '{module}' u {(enabled ? "aktivizua" : "çaktivizua")}", ct);
    }

    /// <summary>
    /// Entries are trimmed and empty ones dropped, and matching is ordinal, so module names are
    /// case-sensitive.
    /// </summary>
    private static HashSet<string> Parse(string? csv) =>
        string.IsNullOrWhiteSpace(csv)
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.Ordinal);
}
