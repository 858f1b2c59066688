namespace PelviTro.Domain.Prescriptions
{
    /// <summary>Ciddilik mənbəyi: interaksiya / allergiya / doz cədvəli.</summary>
    /// <param name="Severity">Müqavilə <see cref="AlertSeverity"/> ilə eyni olmalıdır (cross-project dəqiqlik).</param>
    public sealed record ClinicalAlert(
        AlertSeverity Severity,
        string Code,
        string Title,
        string Detail
    );
}
