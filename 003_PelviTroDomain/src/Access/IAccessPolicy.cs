namespace PelviTro.Domain.Access;

/// <summary>
/// The single authorization resolver.
///
/// Licensing seam: every module-gated permission must pass the caller-supplied
/// IModuleEntitlement, which caps what a Clinic may be granted at its License ceiling.
///
/// Exactly ONE permission bypasses the entitlement seam entirely: data.export.own. Every OTHER
/// permission stays behind the ceiling.
/// </summary>
public interface IAccessPolicy
{
    /// <summary>
    /// Implementations answer true for data.export.own regardless of entitlement.
    /// </summary>
    bool Can(AccessSubject user, string permission, AccessScope scope);

    /// <summary>
    /// A "Right To My Data" export is module-agnostic and ALWAYS exercisable by the subject,
    /// regardless of the ceiling.
    /// </summary>
    public bool CanExportOwnData(AccessSubject user, AccessScope scope) => true;
}
