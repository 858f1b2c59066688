using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Billing;

/// <summary>A closed accounting month: no money may be booked into it.</summary>
public sealed class PeriodLock : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public int Year { get; set; }

    public int Month { get; set; }

    public DateTimeOffset LockedAt { get; set; }

    public string LockedBy { get; set; } = string.Empty;

    public string? Note { get; set; }
}
