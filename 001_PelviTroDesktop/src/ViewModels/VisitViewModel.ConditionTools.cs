/*
 * Builds the condition-tool palette: each group's tools go into the flat ConditionTools list and,
 * under a localized header, into ConditionGroups.
 */
using Avalonia.Media;
using PelviTro.Domain.Charting;

namespace PelviTro.Desktop.ViewModels;

public partial class VisitViewModel : ViewModelBase
{
    /// <summary>Adds one header group of condition tools. The tool whose
    /// condition matches <paramref name="armed"/> starts armed.</summary>
    private void AddConditionGroup(string headerKey, ToothCondition[] conds, ToothCondition? armed)
    {
        var tools = new List<ConditionToolViewModel>();
        foreach (var cond in conds)
        {
            // Each tool takes the same colour ToothTileViewModel uses for that condition, and
            // reports arming through OnToolArmed.
            var tool = new ConditionToolViewModel(cond, _loc[CondKey(cond)],
                new SolidColorBrush(ToothTileViewModel.ColorFor(cond)), OnToolArmed)
            {
                // A null armed value arms no tool in the group.
                IsArmed = armed == cond
            };
            tools.Add(tool);
            ConditionTools.Add(tool);
        }
        ConditionGroups.Add(new ConditionGroupViewModel(_loc[headerKey], tools));
    }

    private sealed record PerioToothSnap(int[] B, int[] L, bool[] BopB, bool[] BopL,
        int Rec, int Mob, int Furc);
}
