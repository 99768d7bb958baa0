/*
 * Non-modal dialog for curve cleanup and outline offsetting, kept to one open instance through a
 * static field. Open activates that instance or builds a new one through
 * CreateForCurrentSelection, which returns null when there is no current document, and clears the
 * field when the window closes. The short-curve and overlap buttons go through the _apply
 * delegate, which calls ModelCommands, while the offset button calls ModelCommands directly. Input
 * fields are parsed in the current culture, and results or error messages appear in the status
 * texts.
 */
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Interaction;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>Non-modal dialog for removing short or overlapping curves and expanding outlines.</summary>
/// <remarks>
/// The dialog reads thresholds, request duplicates/overlap cleanup, and keeps one non-modal
/// instance so it does not block viewport edits or cleanup unnecessarily.
/// </remarks>
public partial class CurveCleanupDialog : Dialog
{
    /// <summary>
    /// Takes a threshold (null for overlap cleanup) and an overlaps flag, and returns the three
    /// removal counts shown in the status text.
    /// </summary>
    private readonly Func<double?, bool, (int ShortRemoved, int DuplicatesRemoved, int OverlapsRemoved)> _apply;

    /// <summary>
    /// The one open dialog, or null; set by Open and cleared by the Closed handler.
    /// </summary>
    private static CurveCleanupDialog? _OpenWindow;

    internal CurveCleanupDialog(Func<double?, bool, (int ShortRemoved, int DuplicatesRemoved, int OverlapsRemoved)> apply) : base(null)
    {
        _apply = apply;
        InitializeComponent();
        // Default inputs: threshold 0.000, offset distance 0.05, offset inside, not sharp.
        Threshold.Text = 0d.ToString("F3", System.Globalization.CultureInfo.CurrentCulture);
        OffsetDistance.Text = 0.05.ToString(System.Globalization.CultureInfo.CurrentCulture);
        OffsetInside.IsChecked = true;
        OffsetSharp.IsChecked = false;
    }

    internal static CurveCleanupDialog? CreateForCurrentSelection()
    {
        if (InteractiveContext.Current?.Document is null)
        {
            return null;
        }

        // When overlaps is true the threshold is ignored and only overlap cleanup runs.
        return new CurveCleanupDialog(
            static (threshold, overlaps) => overlaps
                ? ModelCommands.ApplyOverlapCleanup()
                : ModelCommands.ApplyCleanup(thresholdMm: threshold));
    }

    internal static void Open(System.Windows.Window? owner)
    {
        if (_OpenWindow is not null)
        {
            _OpenWindow.Activate();
            return;
        }

        CurveCleanupDialog? window = CreateForCurrentSelection();
        if (window is null)
        {
            return;
        }

        // An owner is set only when it is already loaded.
        if (owner is { IsLoaded: true })
        {
            window.Owner = owner;
        }

        // Clearing the field on close lets the next Open create a new dialog.
        window.Closed += (_, _) => _OpenWindow = null;
        _OpenWindow = window;
        window.Show();
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ApplyOffset_OnClick(object sender, RoutedEventArgs e)
    {
        // Both fields must parse, or the input message is shown and nothing runs; their ranges are
        // not checked here.
        if (!double.TryParse(OffsetDistance.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double distance) ||
            !int.TryParse(OffsetRepeats.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out int repeats))
        {
            OffsetStatus.Text = Tr.T("Inspection_OffsetInput");
            return;
        }

        // The fourth argument is the inverse of the Sharp box: true when it is unchecked or
        // indeterminate.
        bool applied = ModelCommands.ApplyOutlineExpansion(
            distance,
            repeats,
            OffsetInside.IsChecked == true,
            OffsetSharp.IsChecked != true,
            OffsetDeleteSource.IsChecked == true);
        OffsetStatus.Text = applied ? Tr.T("Inspection_OffsetDone") : Tr.T("Inspection_OffsetInput");
    }

    private void DeleteShort_OnClick(object sender, RoutedEventArgs e)
    {
        // Rejects unparsable, NaN, infinite or negative thresholds.
        if (!double.TryParse(
                Threshold.Text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture,
                out double threshold) ||
            !double.IsFinite(threshold) || threshold < 0)
        {
            StatusText.Text = WorkbookToolsText.T("CleanupThreshold");
            return;
        }

        // Rounds to three decimals away from zero and writes the value back, so the field shows
        // what was used; 2.71828 becomes 2.718.
        threshold = Math.Round(threshold, 3, MidpointRounding.AwayFromZero);
        Threshold.Text = threshold.ToString("F3", System.Globalization.CultureInfo.CurrentCulture);
        Apply(threshold, false);
    }

    private void DeleteOverlaps_OnClick(object sender, RoutedEventArgs e)
    {
        Apply(null, true);
    }

    /// <summary>
    /// A failure shows the exception's own message only for CurveCleanupInputException and a
    /// general geometry message for any other error.
    /// </summary>
    private void Apply(double? threshold, bool overlaps)
    {
        try
        {
            (int shortRemoved, int duplicatesRemoved, int overlapsRemoved) = _apply(threshold, overlaps);
            StatusText.Text = string.Format(WorkbookToolsText.T("CleanupDone"),
                shortRemoved, duplicatesRemoved, overlapsRemoved);
        }
        catch (Exception ex)
        {
            StatusText.Text = OperatorErrorText.Format(
                ex,
                ex is CurveCleanupInputException ? ex.Message : WorkbookToolsText.T("CleanupGeometry"));
        }
    }
}
