using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using PelviTro.Application.Abstractions;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.Services;

/// <summary>
/// The open and save dialogs of the main window's storage provider. A cancelled open gives null;
/// a cancelled save gives a null path.
/// </summary>
public sealed class FileDialogs : IFileOpenService, IFileSaveService
{
    /// <summary>
    /// Looked up again on each call from the desktop lifetime's main window. It throws if there is
    /// no main window, for example outside a classic desktop lifetime.
    /// </summary>
    private static IStorageProvider Storage =>
        (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider
        ?? throw new InvalidOperationException("No window to show a file dialog on.");

    public async Task<PickedFile> OpenAsync(string fileTypeName, string[] extensions, CancellationToken ct = default)
    {
        var picked = await Storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(fileTypeName) { Patterns = extensions.Select(e => "*." + e.TrimStart('.')).ToArray() }],
        });
        // Nothing was picked, as on a cancel. The non-nullable return type still carries null, so
        // callers must check for it.
        if (picked.Count == 0) return null!;
        await using var stream = await picked[0].OpenReadAsync();
        // The whole file is read into memory. Only the copy observes the token; the picker does
        // not receive it.
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer, ct);
        return new PickedFile(picked[0].Name, buffer.ToArray());
    }

    public async Task<string?> SaveAsync(string suggestedFileName, string extension, string fileTypeName,
        byte[] content, CancellationToken ct = default)
    {
        var file = await Storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = suggestedFileName,
            DefaultExtension = extension.TrimStart('.'),
            FileTypeChoices = [new FilePickerFileType(fileTypeName) { Patterns = ["*." + extension.TrimStart('.')] }],
        });
        if (file is null) return null;
        await using var stream = await file.OpenWriteAsync();
        await stream.WriteAsync(content, ct);
        // A file that has no local file-system path is reported by its name instead.
        return file.TryGetLocalPath() ?? file.Name;
    }
}
