namespace PelviTro.Shared.Contracts;

/// <summary>One clinic message template; <c>Channel</c> is the int of <c>MessageChannel</c>.</summary>
public sealed record MessageTemplateRow(Guid Id, string Key, int Channel, string Body);
