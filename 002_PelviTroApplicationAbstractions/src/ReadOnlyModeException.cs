namespace PelviTro.Application.Abstractions;

/// <summary>
/// Thrown when a save is attempted while the app is in licence read-only mode (expired
/// licence). Carries which entities the UnitOfWork would have persisted, so the caller
/// can tell the receptionist they're in read-only mode.
/// </summary>
public sealed class ReadOnlyModeException : Exception
{
    /// <summary>The persistent entities blocked from being saved.</summary>
    public IReadOnlyList<string> BlockedEntities { get; }

    /// <summary>
    /// Every name listed here is placed into the message, so an empty list still produces a message
    /// that names no entity.
    /// </summary>
    public ReadOnlyModeException(IReadOnlyList<string> blockedEntities)
        : base("Licence expired — the app is read-only and cannot save changes to: " +
               string.Join(", ", blockedEntities) + ". Renew the licence to continue.")
    {
        // The same list is kept so the caller can show which entities were blocked without having
        // to parse the message.
        BlockedEntities = blockedEntities;
    }
}
