using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace PelviTro.Desktop;

/// <summary>
/// One running instance per data folder: an exclusively opened lock file holds the claim, and a
/// local named pipe lets a second launch ask the running instance to come forward.
/// </summary>
public static class SingleInstance
{
    public const string LockFileName = "instance.lock";

    private static FileStream? _lock;
    private static CancellationTokenSource? _listening;
    private static string? _pipeName;

    /// <summary>Raised (on a background thread) when another launch signals this instance.</summary>
    public static event Action? Activated;

    public static bool TryClaim() => TryClaim(AppPaths.DataDirectory);

    /// <summary>False when another process already holds the lock for <paramref name="dataDirectory"/>.</summary>
    public static bool TryClaim(string dataDirectory)
    {
        if (_lock is not null) return true;
        try
        {
            _lock = new FileStream(Path.Combine(dataDirectory, LockFileName), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return false;
        }
        _pipeName = PipeName(dataDirectory);
        _listening = new CancellationTokenSource();
        _ = ListenAsync(_pipeName, _listening.Token);
        return true;
    }

    public static void SignalExistingInstance() => SignalExistingInstance(AppPaths.DataDirectory);

    /// <summary>Best effort: a running instance that does not answer within a second is left alone.</summary>
    public static void SignalExistingInstance(string dataDirectory)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName(dataDirectory), PipeDirection.Out);
            client.Connect(1000);
            client.WriteByte(1);
            client.Flush();
        }
        catch (Exception)
        {
            // Nothing to bring forward; this launch exits anyway.
        }
    }

    /// <summary>Stops listening and releases the lock.</summary>
    public static void Dispose()
    {
        _listening?.Cancel();
        _listening?.Dispose();
        _listening = null;
        _lock?.Dispose();
        _lock = null;
    }

    private static async Task ListenAsync(string pipeName, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct);
                var buffer = new byte[1];
                await server.ReadAsync(buffer, ct);
                Activated?.Invoke();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // A client that hung up early; keep listening.
            }
        }
    }

    // Short and path-free: on Unix the pipe becomes a socket file whose path length is limited.
    private static string PipeName(string dataDirectory) =>
        "PelviTro-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dataDirectory))))[..16];
}
