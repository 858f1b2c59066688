using PelviTro.Domain.Common;

namespace PelviTro.Domain.Cashbox;

/// <summary>Cash put into or taken out of a till session outside payments.</summary>
public sealed class CashMovement : Entity
{
    public Guid SessionId { get; set; }

    public DateTimeOffset At { get; set; }

    public CashMovementKind Kind { get; set; }

    public decimal Amount { get; set; }

    public string? Reason { get; set; }
}
