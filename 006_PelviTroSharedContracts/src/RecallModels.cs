/*
 * Immutable records for recall rules with a month interval, and for conversion counts with a rate.
 */
namespace PelviTro.Shared.Contracts;

public sealed record RecallRuleItem(
    Guid Id,
    string Name,
    int IntervalMonths,
    bool Active);

public sealed record RecallConversion(
    int Reminded,
    int Booked,
    int Converted,
    double Rate);
