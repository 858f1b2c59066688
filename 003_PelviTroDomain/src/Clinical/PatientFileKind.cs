namespace PelviTro.Domain.Clinical;

/// <summary>What's filed against a visit or a patient's chart. The dental imaging kinds are first-class.</summary>
public enum PatientFileKind
{
    /// <summary>
    /// Explicit values keep stored numbers stable if members are reordered.
    /// </summary>
    Document = 0,
    XRay = 1,
    Photo = 2,
    Scan = 3,
}
