/*
 * Groups the wizard's private nested records, each bundling a few related values into one
 * immutable object. Because they are sealed records, two instances compare equal exactly when all
 * of their fields are equal.
 */
namespace TELVIBEX.Window.SystemParameters;

using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;

public partial class Mm3dCalibrationWizard
{
    private sealed record MeasurementPasteCell(
        object Item,
        System.Windows.Controls.DataGridTextColumn Column,
        Mm3dWizardMeasurementRow Row,
        string Path,
        double Value);

    /// <summary>
    /// Nests a complete NativeCellDraft instead of copying its fields, and adds the row and the
    /// three target coordinates.
    /// </summary>
    private sealed record FocusXyEditorDraft(
        NativeCellDraft Draft,
        Mm3dWizardMeasurementRow Row,
        double TargetX,
        double TargetY,
        double TargetZ);

    /// <summary>
    /// Value is typed object, so record equality falls back to that object's own Equals.
    /// </summary>
    private sealed record HeightRangeDraft(TextBox Editor, string Property, object Value, string Text);

    private sealed record RingChoice(int Id, string Label);

    private sealed record NativeStartInputDraft(
        Mm3dCalibrationWizardState State,
        double Value,
        string Text);

    /// <summary>
    /// Text and Reference take part in equality, so two drafts for the same method, id and axis
    /// differ if their text differs.
    /// </summary>
    private sealed record NativeCellDraft(
        Mm3dWizardMethod Method,
        int Id,
        string Axis,
        string Property,
        string Text,
        string Reference);

    private sealed partial record NativePlaneDraft(
        int Id,
        double X,
        double Y,
        string Reference,
        string Text);
}
