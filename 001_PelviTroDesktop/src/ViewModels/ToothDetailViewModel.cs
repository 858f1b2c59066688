using System.Collections.Generic;
using PelviTro.Desktop.Localization;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// The data of one tooth's finding-detail flyout on the chart. It holds every
/// finding for the tooth, grouped by phase. The three phases are separate groups
/// and are never merged: existing is the record, planned is the simulated
/// treatment, and completed is the billed work.
/// </summary>
public sealed class ToothDetailViewModel
{
    public ToothDetailViewModel(
        string fdi,
        IReadOnlyList<string> existing,
        IReadOnlyList<string> planned,
        IReadOnlyList<string> completed,
        ILocalizationService? loc)
    {
        // The lists are kept by reference, not copied, and must not be null because the Has flags
        // read Count.
        Existing = existing;
        Planned = planned;
        Completed = completed;
        // The localized header is a format string taking the tooth number as {0}; a malformed
        // placeholder makes string.Format throw here.
        Header = loc is null ? $"Tooth {fdi}" : string.Format(loc["Visit.tooth.header"], fdi);
        // These English fallbacks apply only when loc is null or returns null for the key.
        ExistingLabel = loc?["Visit.tooth.existing"] ?? "Existing";
        PlannedLabel = loc?["Visit.tooth.planned"] ?? "Planned";
        CompletedLabel = loc?["Visit.tooth.completed"] ?? "Completed / billed";
        EmptyLabel = loc?["Visit.tooth.empty"] ?? "No findings charted";
    }

    public string Header { get; }
    public IReadOnlyList<string> Existing { get; }
    public IReadOnlyList<string> Planned { get; }
    public IReadOnlyList<string> Completed { get; }

    public bool HasExisting => Existing.Count > 0;
    public bool HasPlanned => Planned.Count > 0;
    public bool HasCompleted => Completed.Count > 0;
    public bool IsEmpty => !HasExisting && !HasPlanned && !HasCompleted;

    public string ExistingLabel { get; }
    public string PlannedLabel { get; }
    public string CompletedLabel { get; }
    public string EmptyLabel { get; }
}
