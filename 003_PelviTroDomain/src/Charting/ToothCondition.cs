namespace PelviTro.Domain.Charting;

/// <summary>The dental condition/treatment recorded on a tooth. <see cref="None"/> is a cleared state.</summary>
public enum ToothCondition
{
    /// <summary>
    /// Zero is the default, so an unset value reads as cleared rather than as Caries.
    /// </summary>
    None = 0,
    Caries,
    Filling,
    Crown,
    Implant,
    Missing,
    Sealant,
    RootCanal,
    Bridge,
    Pontic,
    Veneer,
    ToExtract,
    Extracted,
    RetainedRoot,
    PostAndCore,
    Denture,
    Fracture,
    Wear,
    Impacted,
    Watch,
}
