namespace PelviTro.Domain.Identity;

/// <summary>
/// The desk permission-key vocabulary that built-in and custom roles share. Platform keys
/// (<c>platform.*</c>) belong to platform users and are not listed.
/// </summary>
public static class Permissions
{
    public static readonly IReadOnlyList<string> All =
    [
        "patients.read", "patients.write", "patients.pii.read", "patients.merge",
        "visit.read", "visit.write", "visit.complete",
        "chart.read", "chart.write", "perio.write", "prescription.write",
        "schedule.read", "schedule.write",
        "invoice.issue", "invoice.void", "payment.take",
        "cashbox.read", "cashbox.movement", "cashbox.zclose",
        "expense.read", "expense.write",
        "report.read", "report.financial", "report.tax.export",
        "inventory.read", "inventory.write", "inventory.cogs.read",
        "lab.read", "lab.write", "scan.download",
        "settings.clinic", "settings.users", "settings.roles.manage", "settings.modules",
        "settings.tax", "settings.catalog", "settings.comms",
        "audit.read", "subscription.manage", "data.export.own",
    ];
}
