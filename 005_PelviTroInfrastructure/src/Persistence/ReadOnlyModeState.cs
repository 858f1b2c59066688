using PelviTro.Application.Abstractions;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// The backup-restore kill switch: set while a restore runs, so a context wired with it
/// (<see cref="PelviTroDbContext.ReadOnlyMode"/>) refuses data writes.
/// </summary>
public sealed class ReadOnlyModeState : IReadOnlyModeState
{
    public bool IsReadOnly { get; set; }
}
