/*
 * Tests a connection to, or joins, a remote server by URL and credentials, with defaultScheme set
 * to http unless given.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IRemoteJoinService
{
    Task<RemoteConnectionTest> TestAsync(string url, string username, string password, string defaultScheme = "http", CancellationToken ct = default);
    Task<RemoteJoinResult> JoinAsync(string url, string username, string password, string defaultScheme = "http", CancellationToken ct = default);
}
