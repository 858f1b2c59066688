namespace PelviTro.Shared.Contracts;

/// <summary>One file attached to a patient; this is the metadata the panel needs.
/// <para>
/// <see cref="Fdi"/> optionally names the tooth the file relates to.
/// </para></summary>
public sealed record PatientFileItem(
    Guid Id,
    Guid PatientId,
    string FileName,
    int Kind,
    long SizeBytes,
    DateTimeOffset AddedAt,
    string StoredPath,
    Guid? VisitId = null,
    string? Fdi = null,
    string? Annotations = null)
{
    /// <summary>Pretty-printed file size for the UI ("12 B", "3.4 KB", "1.2 MB").</summary>
    public string SizeDisplay => SizeBytes switch
    {
        < 1024                 => $"{SizeBytes} B",
        < 1024 * 1024          => $"{SizeBytes / 1024.0:0.0} KB",
        _                      => $"{SizeBytes / 1024.0 / 1024.0:0.0} MB",
    };
}
