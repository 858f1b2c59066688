namespace PelviTro.Shared.Contracts;

/// <summary>Coarse compatibility verdict for a client+server version pair. Kept as an
/// int-backed enum so it binds directly as an RPC parameter.</summary>
public enum SyncCompatibility
{
    /// <summary>The versions are compatible.</summary>
    Compatible = 0,

    /// <summary>The server's version is newer than the client's.</summary>
    ServerNewer = 1,

    /// <summary>The client's version is newer than the server's.</summary>
    ClientNewer = 2,
}
