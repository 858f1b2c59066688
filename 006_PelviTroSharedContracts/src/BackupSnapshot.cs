namespace PelviTro.Shared.Contracts;

/// <summary>One database snapshot; <c>Manual</c> tells user-started backups apart from automatic ones.</summary>
public sealed record BackupSnapshot(string Id, DateTimeOffset At, long SizeBytes, bool Manual);
