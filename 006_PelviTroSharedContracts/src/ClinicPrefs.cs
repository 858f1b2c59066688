namespace PelviTro.Shared.Contracts;

/// <summary>
/// The clinic's preferences, read and saved apart from the main settings data: the automatic backup
/// frequency ("off", "daily", "weekly" or "monthly").
/// </summary>
public sealed record ClinicPrefs(string BackupFrequency = "daily");
