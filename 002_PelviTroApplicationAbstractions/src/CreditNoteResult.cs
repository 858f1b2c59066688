namespace PelviTro.Application.Abstractions;

/// <summary>Result returned when a new credit note is registered.</summary>
public sealed record CreditNoteResult(Guid Id, string? Number, decimal Amount);
