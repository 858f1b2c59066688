using System.Collections.Generic;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// One group of a procedure's finding tools — a labelled strip in the marking toolbar
/// (قيد الحالي / الجسور / التاج).
/// </summary>
public sealed class ConditionGroupViewModel
{
    public ConditionGroupViewModel(string header, IReadOnlyList<ConditionToolViewModel> tools)
    {
        Header = header;
        // The list is kept as passed, not copied, so changes made through the caller's list show
        // here.
        Tools = tools;
    }

    /// <summary>The strip's Arabic group label.</summary>
    public string Header { get; }

    /// <summary>The strip's tools — one pill button each.</summary>
    public IReadOnlyList<ConditionToolViewModel> Tools { get; }
}
