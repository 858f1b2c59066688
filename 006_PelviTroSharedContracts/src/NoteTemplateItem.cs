namespace PelviTro.Shared.Contracts;

/// <summary>A clinic note template with its Albanian and English bodies.</summary>
public sealed record NoteTemplateItem(Guid Id, string Name, string BodySq, string BodyEn);
