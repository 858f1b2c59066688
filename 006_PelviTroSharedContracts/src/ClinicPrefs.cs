namespace PelviTro.Shared.Contracts;

/// <summary>The clinic's preferences, read and saved apart from the main settings data.</summary>
public sealed record ClinicPrefs;
