using PelviTro.Application.Abstractions;
using PelviTro.Infrastructure.Persistence;

namespace PelviTro.Tests.Admin;

/// <summary>A clock that stands still, so dates and backup ids are known.</summary>
internal sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

internal static class AdminKit
{
    public static readonly DateTimeOffset Now = new(2026, 3, 2, 9, 30, 0, TimeSpan.Zero);

    public static EfAuditWriter Audit(PelviTroDbContext db, string actor = "Mira") => new(db, new FixedClock(Now), actor);
}
