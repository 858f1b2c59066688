using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Cashbox;

/// <summary>The running Z-close number of a (clinic, year).</summary>
public sealed class CashboxZCounter : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public int Year { get; set; }

    public int LastNumber { get; set; }
}
