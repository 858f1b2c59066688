/*
 * Lists the module toggles and switches one module on or off by its string name.
 */
using PelviTro.Shared.Contracts;
namespace PelviTro.Application.Abstractions;

// Per-clinic optional-module toggles.
public interface IModuleSettingsService
{
    Task<IReadOnlyList<ModuleToggle>> ListAsync(CancellationToken ct = default);
    Task SetEnabledAsync(string module, bool enabled, CancellationToken ct = default);
}
