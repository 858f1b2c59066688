namespace PelviTro.Domain.Prescriptions;

/// <summary>How serious a prescription's clinical alert is.</summary>
public enum AlertSeverity { Info, Warning, Critical }
