/*
 * Reacts to generated property-change hooks on the visit view model and prints a periodontal
 * chart. Search text reloads the picker, discount text triggers a recalculation, category and
 * service selection apply a filter or fill the price, and a change in completion state re-raises
 * the dependent flags. PrintPerio loads the patient, maps every upper and lower tooth to a print
 * row, resolves the clinic header and labels, then passes the built PDF to the app's print
 * preview.
 */
using Avalonia.Input;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelviTro.Domain.Charting;
using PelviTro.Domain.Patients;
using PelviTro.Export;
using PelviTro.Shared.Contracts;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop.Services;

namespace PelviTro.Desktop.ViewModels;

public partial class VisitViewModel : ViewModelBase
{
    partial void OnPatientSearchTextChanged(string value)
    {
        LoadPickerAsync(value);
    }

    partial void OnDiscountTextChanged(string value)
    {
        Recalc();
    }

    // Lower-arch FDI: 48..41 (right→midline), 31..38 (midline→right).
    // Upper-arch FDI: 18..11 (right→midline), 21..28 (midline→right).
    private static readonly int[] UpperFdi = { 18, 17, 16, 15, 14, 13, 12, 11, 21, 22, 23, 24, 25, 26, 27, 28 };
    private static readonly int[] LowerFdi = { 48, 47, 46, 45, 44, 43, 42, 41, 31, 32, 33, 34, 35, 36, 37, 38 };
    private static readonly int[] PrimaryUpperFdi = { 55, 54, 53, 52, 51, 61, 62, 63, 64, 65 };
    private static readonly int[] PrimaryLowerFdi = { 85, 84, 83, 82, 81, 71, 72, 73, 74, 75 };
    /// <summary>
    /// Mixed-dentition rows interleave permanent teeth (16, 12, 11, 21, 22, 26) with primary
    /// canines and molars, giving 12 positions per arch instead of 16 or 10.
    /// </summary>
    private static readonly int[] MixedUpperFdi = { 16, 55, 54, 53, 12, 11, 21, 22, 63, 64, 65, 26 };
    private static readonly int[] MixedLowerFdi = { 46, 85, 84, 83, 42, 41, 31, 32, 73, 74, 75, 36 };
    private static readonly string[] LineColors = { "#14B8C4", "#E07B39", "#7C6BD6", "#C7D0DA", "#E0A96D", "#6FAE8F", "#8DA0C9" };

    partial void OnSelectedCategoryChanged(CategoryChipViewModel? value)
    {
        if (value is not null) ApplyCategory(value.Key);
    }

    partial void OnSelectedServiceChanged(ServiceOption? value)
    {
        // Invariant culture with "0.00" gives "12.50" for 12.5 under any locale; a null selection
        // leaves the previous price text in place.
        if (value is not null)
            PriceText = value.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(CanAddProcedure));
        OnPropertyChanged(nameof(ShowToothScopeHint));
    }

    partial void OnIsCompletedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanEditCart));
        OnPropertyChanged(nameof(CanUndoChart));
        OnPropertyChanged(nameof(CanWriteRx));
        OnPropertyChanged(nameof(CanReopen));
        OnPropertyChanged(nameof(CanAddProcedure));
    }

    [RelayCommand] private async Task PrintPerio()
    {
        var patient = await _patients.GetAsync(_patientId);
        // An unknown patient ends the command silently and prints nothing.
        if (patient is null) return;
        // Rows print in chart order: the upper arch 18..28, the lower arch 48..38.
        var model = new PerioExamPrint(
            patient.FullName,
            new PerioExamSummary(PerioMeanPpd, PerioBop, PerioDeep, PerioMob, PerioFurc),
            PerioUpper.Select(ToPerioRow).ToList(),
            PerioLower.Select(ToPerioRow).ToList());
        var (clinicName, clinicLine) = await ClinicHeader.ResolveAsync(_clinicSettings);
        var labels = PatientProfileViewModel.PerioLabels(_loc);
        // Spaces in the name become hyphens in the file name, so "A B" yields "Perio-A-B.pdf".
        await ((App)Avalonia.Application.Current!).PrintPreviewAsync(
            $"Perio-{patient.FullName.Replace(" ", "-")}.pdf",
            PerioChartDocument.BuildPdf(model, clinicName, clinicLine, labels,
                System.DateTimeOffset.Now));
    }

    /// <summary>
    /// Unprobed teeth get empty measurement fields, a false flag and the marker "IMP" for implants
    /// or "X" otherwise; probed teeth without furcation show a dash.
    /// </summary>
    private static PelviTro.Shared.Contracts.PerioToothRow ToPerioRow(PerioToothViewModel t)
        => t.IsProbed
            ? new PelviTro.Shared.Contracts.PerioToothRow(t.Fdi, FormatDepths(t.Buccal), FormatDepths(t.Lingual), t.RecText, t.Cal,
                t.MobLabel, t.HasFurcation ? t.FurcLabel : "—", true, "")
            : new PelviTro.Shared.Contracts.PerioToothRow(t.Fdi, "", "", "", "", "", "", false, t.IsImplant ? "IMP" : "X");

    /// <summary>
    /// Site depths are joined with single spaces in invariant culture, so depths 3, 2 and 4 print
    /// as "3 2 4".
    /// </summary>
    private static string FormatDepths(System.Collections.Generic.IReadOnlyList<PerioSiteCellViewModel> cells)
        => string.Join(" ", cells.Select(c => c.Ppd.ToString(System.Globalization.CultureInfo.InvariantCulture)));
}
