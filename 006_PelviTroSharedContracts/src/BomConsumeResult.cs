namespace PelviTro.Shared.Contracts;

/// <summary>
/// Result of deducting a service record's BOM from stock (<see cref="PelviTro.Shared.Contracts.IPatientRepository.ConsumeBomOnCompleteAsync"/>) —
/// the consume-on-complete guard.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Consumed"/> is <c>true</c> when this call actually deducted the stock;&#160;<c>false</c>
/// when it was a no-op because the record was already deducted (the partial unique index absorbed
/// it) or already voided — so re-entering the edit page + saving never double-deducts.
/// </para>
/// <para>
/// <see cref="MovementCount"/> is how many stock movements were written (one per priced BOM line).
/// Zero when <see cref="Consumed"/> is <c>false</c>. <see cref="ShortMaterials"/> lists the
/// material names that could not count (priced but uncountable, cannot be deducted) — an abnormal
/// service&#160;+&#160;material mix; such lines are skipped (no movement, no stock change).
/// </para>
/// </remarks>
public sealed record BomConsumeResult(
    bool Consumed,
    int MovementCount,
    IReadOnlyList<string> ShortMaterials)
{
    /// <summary>
    /// True when any priced line was skipped as uncountable, which can happen even when Consumed is
    /// true. ShortMaterials must not be null, or reading this throws; an empty list means no
    /// shortages.
    /// </summary>
    public bool HasShortages => ShortMaterials.Count > 0;
}
