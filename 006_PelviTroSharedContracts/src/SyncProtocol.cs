namespace PelviTro.Shared.Contracts;

/// <summary>
/// Sync schema and protocol versions of this build.
/// </summary>
public static class SyncProtocol
{
    /// <summary>
    /// Raising either constant makes this build report ClientNewer or ServerNewer against builds
    /// still on the old value.
    /// </summary>
    public const int SchemaVersion = 1;
    public const int ProtocolVersion = 1;

    /// <summary>The version block this build announces.</summary>
    public static SyncVersionInfo Local(string appVersion)
        => new(appVersion, SchemaVersion, ProtocolVersion);
}

public sealed record SyncVersionInfo(string AppVersion, int SchemaVersion, int ProtocolVersion);

public static class SyncCompatibilityCheck
{
    /// <summary>Compare the client and server version blocks.</summary>
    public static SyncCompatibility Evaluate(SyncVersionInfo client, SyncVersionInfo server)
    {
        // Only an exact match on both versions counts as compatible. In a mixed case, such as
        // client schema 2 and protocol 1 against server schema 1 and protocol 2, evaluation falls
        // through to ServerNewer.
        if (server.SchemaVersion == client.SchemaVersion
            && server.ProtocolVersion == client.ProtocolVersion)
            return SyncCompatibility.Compatible;

        // Server not ahead on either axis → client is newer.
        if (server.SchemaVersion <= client.SchemaVersion
            && server.ProtocolVersion <= client.ProtocolVersion)
            return SyncCompatibility.ClientNewer;

        // Server ahead on at least one axis → server is newer.
        return SyncCompatibility.ServerNewer;
    }
}

/// <summary>Push request body carrying a batch of changed rows.</summary>
public sealed record SyncPushRequest(IReadOnlyList<ChangeRow> Changes);

public sealed record SyncPushResponse(int Applied, int Skipped, long Head);
