using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs;

/// <summary>
/// Lets the user edit one extension axis (AX1 / AX2 / AX3) inside a modal
/// dialog.
///
/// Editing is create-on-OK: the dialog works on a draft clone of the
/// caller's <see cref="ExtensionAxisConfig"/> and writes it back only when the
/// user confirms, so Cancel leaves machine state untouched.
/// </summary>
public partial class ExtensionAxisSetupDialog : Window
{
    /// <summary>Editable draft of the axis being configured.</summary>
    public ExtensionAxisSetupViewModel Axis1 { get; }

    /// <summary>
    /// Editable draft of the multi-stop rotary marking parameters for the AX3
    /// tab; <c>null</c> when this dialog instance has no marking payload (e.g.
    /// AX1 / AX2 dialogs).
    /// </summary>
    public RotaryMarkingParameters Marking { get; }

    /// <summary><c>true</c> when a marking parameters draft is bound.</summary>
    public bool HasMarkingOptions => Marking != null;

    public ExtensionAxisSetupDialog(ExtensionAxisConfig config1,
                                  bool axisIdRelevant = true,
                                  bool showRotary = true,
                                  RotaryMarkingParameters marking = null)
    {
        InitializeComponent();
        Axis1 = new ExtensionAxisSetupViewModel(config1, axisIdRelevant,
                                                showRotary);
        // Clone the marking params so cancel doesn’t write back through.
        Marking = marking?.Clone();
        DataContext = this;

        // Start on the Marking tab when this dialog instance carries a draft
        // payload.
        if (showRotary && HasMarkingOptions)
        {
            MarkingTab.IsSelected = true;
        }
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        if (!TryCommitAndSave(out var issues))
        {
            MessageBox.Show(this,
                Tr.T("ExtAxisDlg_ValidationFailed") + "\n" + string.Join(Environment.NewLine, issues),
                Tr.T("ExtAxisDlg_Title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // While a correction move runs, Cancel only stops the move and keeps the dialog open. A
        // second Cancel closes it.
        if (Axis1.IsCorrectionBusy)
        {
            Axis1.CancelCorrectionMove();
            return;
        }
        DialogResult = false;
    }

    private void OnImportMm3dClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Tr.T("Servo_ImportMm3d"),
            Filter = "MM3D config.ini|*.ini|All files|*.*",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Only I/O and access failures are reported here. Any other exception from the import
            // propagates.
            Axis1.ImportMm3dPulseSettings(File.ReadAllText(dialog.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, Tr.T("Servo_ImportMm3d"));
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is refused while a move is busy. The move is cancelled instead.
        if (Axis1?.IsCorrectionBusy == true)
        {
            Axis1.CancelCorrectionMove();
            e.Cancel = true;
        }
        base.OnClosing(e);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Escape is swallowed only when it actually cancelled a move. Otherwise normal key
        // handling runs.
        if (e.Key == Key.Escape && Axis1?.CancelCorrectionMove() == true)
        {
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops any move still running once the window is gone.
        Axis1?.CancelCorrectionMove();
        base.OnClosed(e);
    }

    internal bool TryCommitAndSave(out IReadOnlyList<string> issues)
    {
        issues = [];
        // Refuses to save during a correction move. Issues stay empty in that case.
        if (Axis1.IsCorrectionBusy)
            return false;

        // Commit any in-progress TextBox editor edits on the workspace to their
        // bound rows before we serialize the working copy.
        ExtensionAxisPanelEditCommit.CommitEdits(this);

        var hard = new List<string>();

        // Force a binding update on the marking-param TextBoxes before
        // validating, so an invalid value is reported instead of committed.
        var bindingErrors = Axis1.ShowRotary
            ? new List<TextBox> { MarkFocus, MarkSettle }
            : [];
        // Quantity is checked only when a marking draft is bound, since its box is hidden
        // otherwise.
        if (Axis1.ShowRotary && HasMarkingOptions)
            bindingErrors.Add(MarkQuantity);
        foreach (var tb in bindingErrors)
        {
            var bexpr = tb.GetBindingExpression(TextBox.TextProperty);
            // Pushes the current text into the source now, so an edit still pending under
            // LostFocus is validated.
            bexpr?.UpdateSource();
            // Blank text, a validation error, or a failed update each count as invalid.
            var hasError = string.IsNullOrWhiteSpace(tb.Text)
                           || Validation.GetHasError(tb)
                           || bexpr?.Status is BindingStatus.PathError or BindingStatus.UpdateSourceError;
            if (hasError)
                hard.Add(AxisSettingsText.T("RotaryMarkingValuesInvalid"));
        }

        hard.AddRange(Axis1.ValidateCurrent());

        // Marking quantity bounds.
        if (Marking is { TotalCount: < 0 })
            hard.Add(AxisSettingsText.T("RotaryMarkingQuantityInvalid"));

        // Several bad boxes add the same message. Distinct reports it once.
        issues = hard.Distinct().ToArray();
        if (issues.Count > 0)
            return false;

        // Reached only when every check passed, so a failed OK leaves the source untouched.
        Axis1.CommitToSource();
        if (Axis1.ShowRotary)
        {
            // Persisted only when the rotary part is shown. Otherwise the draft is just committed
            // to the source.
            ExtensionAxisConfig.Save(Axis1.Source);
        }
        return true;
    }

}
