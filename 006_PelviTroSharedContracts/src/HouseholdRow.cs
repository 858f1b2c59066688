namespace PelviTro.Shared.Contracts;

/// <summary>
/// One household row for the insights daily summary. The
/// client renders these in the "Top households this period" list and
/// links each row at <c>/insights/top-households/{Id}</c> for drill-down.
/// </summary>
public sealed record HouseholdRow(Guid Id, string Name);
