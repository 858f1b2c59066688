using System;
using System.Collections.Generic;

namespace PelviTro.Shared.Contracts;

/// <summary>One movement line in the open cash session.</summary>
public sealed record CashMovementItem(DateTimeOffset At, int Kind, decimal Amount, string Reason);

/// <summary>Today's cash session summary.</summary>
public sealed record CashboxSummary(
    Guid SessionId,
    bool HasOpenSession,
    DateTimeOffset OpenedAt,
    decimal OpeningFloat,
    decimal CashPayments,
    decimal MovementsIn,
    decimal MovementsOut,
    decimal Expected,
    IReadOnlyList<CashMovementItem> Movements);
