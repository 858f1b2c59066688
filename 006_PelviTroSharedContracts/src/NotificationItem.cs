namespace PelviTro.Shared.Contracts;

/// <summary>One in-app notification, judged due or overdue against the caller's date.</summary>
/// <param name="Date">The day it belongs to, "yyyy-MM-dd" (the bell groups Today / Earlier by it).</param>
/// <param name="Icon">Icon key: "calendar", "user", "receipt", "alert", "package", "sync"; null = bell.</param>
/// <param name="Severity">"info", "warning" or "danger".</param>
/// <param name="NavPatientId">Patient the row opens, when it has one.</param>
public sealed record NotificationItem(
    string Date,
    string? Icon,
    string Severity,
    string Message,
    bool IsUnread,
    string? NavPatientId = null);
