using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Domain.Charting;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// One condition button on the finding toolbar: picking it arms that condition
/// for the next tooth click. Condition = null is the "no condition" tool.
/// </summary>
public sealed partial class ConditionToolViewModel : ViewModelBase
{
    private readonly Action<ConditionToolViewModel> _onArm;

    public ConditionToolViewModel(
        ToothCondition? condition, string label, IBrush swatch, Action<ConditionToolViewModel> onArm)
    {
        // A null condition is allowed and makes this the "no condition" tool.
        Condition = condition;
        Label = label;
        Swatch = swatch;
        _onArm = onArm;
    }

    /// <summary>The toothmap condition this tool arms; null = "no condition".</summary>
    public ToothCondition? Condition { get; }

    /// <summary>The tool's Arabic label.</summary>
    public string Label { get; }

    /// <summary>The finding swatch — the same colors the teeth are painted with.</summary>
    public IBrush Swatch { get; }

    [ObservableProperty]
    private bool _isArmed;

    [RelayCommand]
    private void Arm() => _onArm(this);
}
