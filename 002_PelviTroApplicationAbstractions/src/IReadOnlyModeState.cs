namespace PelviTro.Application.Abstractions;

// Whether the host runs in read-only mode.
public interface IReadOnlyModeState
{
    /// <summary>
    /// When true, writes are expected to be refused.
    /// </summary>
    bool IsReadOnly { get; }
}
