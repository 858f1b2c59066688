namespace PelviTro.Domain.Charting;

/// <summary>
/// The five standard tooth surfaces plus occlusal, as a flags set — a condition can span several
/// (an MO amalgam is <c>Mesial | Occlusal</c>). FDI/Universal coding is derived at view time, not stored.
/// </summary>
[Flags]
public enum ToothSurface
{
    /// <summary>
    /// Each surface is one bit; for example Mesial | Occlusal equals 17.
    /// </summary>
    None = 0,
    Mesial = 1 << 0,
    Distal = 1 << 1,
    Buccal = 1 << 2,
    Lingual = 1 << 3,
    Occlusal = 1 << 4,
}
