namespace PelviTro.Shared.Contracts;

/// <summary>Catalogue of the dashboard widget drilldown popups. Each entry is one widget/legend
/// popup's "recent records" grid. Kept as an int-backed enum so it binds directly as an RPC
/// parameter.</summary>
public enum DashboardDrill
{
    /// <summary>Recent production, by procedure.</summary>
    ProductionByProcedure,
    /// <summary>Recent payment receipts by collection method.</summary>
    CollectedByMethod,
    NoShowsByWeekday,
    BookedTimeByDoctor,
    /// <summary>
    /// Values follow declaration order and bind by number over RPC, so add new entries after this
    /// one.
    /// </summary>
    ArAging,
}
