using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Cashbox;

/// <summary>One till shift: opened with a float, Z-closed with a count and a Z number.</summary>
public sealed class CashboxSession : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid? LocationId { get; set; }

    public DateTimeOffset OpenedAt { get; set; }

    public decimal OpeningFloat { get; set; }

    public CashboxSessionStatus Status { get; set; }

    public DateTimeOffset? ClosedAt { get; set; }

    public decimal? ExpectedTotal { get; set; }

    public decimal? CountedTotal { get; set; }

    /// <summary>Counted minus expected; negative is a shortfall.</summary>
    public decimal? Variance { get; set; }

    /// <summary>Set on Z-close, see <see cref="CashboxZNumber"/>.</summary>
    public string? ZNumber { get; set; }

    public List<CashMovement> Movements { get; set; } = new();
}
