using System.Text;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Tests.Screens;

/// <summary>The file dialogs of the screen tests: keeps each saved file, and picks the given text as a CSV file.</summary>
internal sealed class TestFiles(string? picked = null) : IFileSaveService, IFileOpenService
{
    public List<(string Name, string Extension, byte[] Content)> Saved { get; } = [];

    public Task<string?> SaveAsync(string name, string extension, string type, byte[] content, CancellationToken ct = default)
    {
        Saved.Add((name, extension, content));
        return Task.FromResult<string?>($"{name}.{extension}");
    }

    public Task<PickedFile> OpenAsync(string type, string[] extensions, CancellationToken ct = default) =>
        picked is null ? throw new InvalidOperationException("no file is picked in this test")
            : Task.FromResult(new PickedFile("picked.csv", Encoding.UTF8.GetBytes(picked)));
}
