namespace PelviTro.Shared.Contracts;

/// <summary>One in-app notification, judged due or overdue against the caller's date.</summary>
public sealed record NotificationItem;
