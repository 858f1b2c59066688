/*
 * Saves content under a suggested file name and extension, returning a string or null.
 */
namespace PelviTro.Application.Abstractions;

public interface IFileSaveService
{
    Task<string?> SaveAsync(
        string suggestedFileName, string extension, string fileTypeName,
        byte[] content, CancellationToken ct = default);
}
