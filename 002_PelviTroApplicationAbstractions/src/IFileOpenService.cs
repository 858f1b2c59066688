/*
 * Opens a file matching a type name and extensions, returning a PickedFile.
 */
using PelviTro.Shared.Contracts;

namespace PelviTro.Application.Abstractions;

public interface IFileOpenService
{
    Task<PickedFile> OpenAsync(string fileTypeName, string[] extensions, CancellationToken ct = default);
}
