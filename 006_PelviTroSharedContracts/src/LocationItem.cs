namespace PelviTro.Shared.Contracts;

/// <summary>One clinic location with its chair count.</summary>
public sealed record LocationItem(Guid Id, string Name, string? Address, int Chairs, string? OpeningHours);
