/*
 * Keeps an editable draft of the page limit origin and size, the nudge steps and the grid steps.
 * Core stores these in millimetres, and the draft shows them in the workspace ruler unit. The
 * constructor captures the workspace and its model, then fills every field from Core. SetText
 * tracks typing against the clean text. Rebase re-expresses a draft in the current unit without
 * losing precision. Freeze turns parsed values into a millimetre WorkspacePageEdit. Accept resets
 * the committed fields and refreshes the rest. MarkInvalid flags the fields that failed.
 */
namespace TELVIBEX.Window;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TELVIBEX.Core;
using static Core.Workspace;

/// <summary>A transaction-local working model for the toolbar's eight page values.</summary>
internal sealed class PagePropertyToolbarModel
{
    /// <summary>
    /// Per-field state: Text is what the box shows, and CleanText is the formatted Core value, so
    /// typing that exact text back makes the field clean again.
    /// </summary>
    internal sealed class Input
    {
        internal string Text = string.Empty;
        internal string CleanText = string.Empty;
        internal double DisplayValue;
        internal RulerUnits Unit;
        internal bool Dirty;
        internal bool Error;
        /// <summary>
        /// Set only by Rebase, so a later unit switch or Freeze starts from the stored millimetres
        /// rather than from rounded display text; new typing and Reset both clear it.
        /// </summary>
        internal double? ExactMillimetres;

        internal string UnitText => Unit == RulerUnits.Inch ? "in" : "mm";
    }

    internal Workspace Workspace { get; }
    internal TELVIBEX.Core.Topology.Model? Document { get; }
    /// <summary>
    /// One Input is created for each enum value up front, so the Inputs[field] lookups elsewhere
    /// always find an entry.
    /// </summary>
    internal Dictionary<PageToolbarField, Input> Inputs { get; } = Enum.GetValues<PageToolbarField>()
        .ToDictionary(field => field, _ => new Input());

    internal PagePropertyToolbarModel(Workspace workspace)
    {
        Workspace = workspace;
        // The model is captured once, so IsAttached can detect that the workspace has since moved
        // to another model or been removed from this one.
        Document = workspace.Model;
        Refresh();
    }

    internal bool IsAttached
        => Workspace.Model == Document && Document?.Workspaces.Contains(Workspace) == true;

    internal bool HasDraft => Inputs.Values.Any(input => input.Dirty);

    /// <summary>
    /// Millimetres per display unit; for example, 50.8 mm shown in inches is 50.8 / 25.4 = 2.
    /// </summary>
    internal static double Factor(RulerUnits unit) => unit == RulerUnits.Inch ? 25.4 : 1.0;

    /// <summary>
    /// Inches get six decimals and millimetres three, and the invariant culture keeps the decimal
    /// point as '.'; for example, 2 in formats as "2.000000".
    /// </summary>
    internal static string Format(double value, RulerUnits unit)
        => value.ToString(unit == RulerUnits.Inch ? "F6" : "F3", CultureInfo.InvariantCulture);

    private double ReadMillimetres(PageToolbarField field) => field switch
    {
        PageToolbarField.OriginX => Workspace.LimitRectOriginX,
        PageToolbarField.OriginY => Workspace.LimitRectOriginY,
        PageToolbarField.Width => Workspace.LimitRectWidth,
        PageToolbarField.Height => Workspace.LimitRectHeight,
        PageToolbarField.NudgeX => Workspace.EffectiveNudgeX,
        PageToolbarField.NudgeY => Workspace.EffectiveNudgeY,
        PageToolbarField.GridX => Workspace.GridStepX,
        PageToolbarField.GridY => Workspace.GridStepY,
        _ => throw new ArgumentOutOfRangeException(nameof(field))
    };

    /// <summary>Replaces only clean fields with the current Core setting.</summary>
    internal void Refresh()
    {
        // Fields with a draft are skipped, so an outside refresh never overwrites what the user is
        // typing.
        foreach (PageToolbarField field in Inputs.Keys.ToArray())
            if (!Inputs[field].Dirty)
                Reset(field);
    }

    internal void Reset(PageToolbarField field)
    {
        Input input = Inputs[field];
        input.Unit = Workspace.RulerUnit;
        // Converts the Core value into the current ruler unit; for example, a width of 210 mm with
        // an inch ruler becomes 8.2677165..., which formats to "8.267717".
        input.DisplayValue = ReadMillimetres(field) / Factor(input.Unit);
        input.CleanText = input.Text = Format(input.DisplayValue, input.Unit);
        input.Dirty = input.Error = false;
        input.ExactMillimetres = null;
    }

    internal void SetText(PageToolbarField field, string text)
    {
        Input input = Inputs[field];
        // Returning early on identical text stops a no-op text event from clearing
        // ExactMillimetres or Error.
        if (input.Text == text)
            return;

        input.Text = text;
        input.ExactMillimetres = null;
        input.Error = false;
        // Reset also re-reads Core and the ruler unit, so reverting the text fully returns the
        // field to its clean state.
        if (text == input.CleanText)
            Reset(field);
        else
            input.Dirty = true;
    }

    /// <summary>Normalises scale and text without touching Core.</summary>
    internal void Rebase(PageToolbarField field, double parsedDisplayValue)
    {
        Input input = Inputs[field];
        double exactMillimetres = input.ExactMillimetres ?? parsedDisplayValue * Factor(input.Unit);
        if (!double.IsFinite(exactMillimetres))
        {
            // A non-finite result leaves the unit, text and exact value unchanged and only marks
            // the field.
            input.Error = true;
            return;
        }

        input.Unit = Workspace.RulerUnit;
        input.ExactMillimetres = exactMillimetres;
        input.DisplayValue = exactMillimetres / Factor(input.Unit);
        // G17 round-trips the double, so reparsing this text yields the same value; CleanText is
        // rebuilt in the new unit so the comparison in SetText still holds.
        input.Text = input.DisplayValue.ToString("G17", CultureInfo.InvariantCulture);
        input.CleanText = Format(ReadMillimetres(field) / Factor(input.Unit), input.Unit);
        input.Error = false;
    }

    /// <summary>
    /// Only fields present in parsed are written into the edit; absent fields keep the default
    /// values of a new WorkspacePageEdit.
    /// </summary>
    internal WorkspacePageEdit Freeze(IReadOnlyDictionary<PageToolbarField, double> parsed)
    {
        WorkspacePageEdit edit = new();
        foreach (KeyValuePair<PageToolbarField, double> value in parsed)
        {
            Input input = Inputs[value.Key];
            // For example, a parsed 2 in a field shown in inches, with no exact value, becomes
            // 50.8 mm.
            double millimetres = input.ExactMillimetres ?? value.Value * Factor(input.Unit);
            if (!double.IsFinite(millimetres))
                throw new ArgumentOutOfRangeException(value.Key.ToString());
            switch (value.Key)
            {
                case PageToolbarField.OriginX: edit.OriginX = millimetres; break;
                case PageToolbarField.OriginY: edit.OriginY = millimetres; break;
                case PageToolbarField.Width: edit.Width = millimetres; break;
                case PageToolbarField.Height: edit.Height = millimetres; break;
                case PageToolbarField.NudgeX: edit.NudgeX = millimetres; break;
                case PageToolbarField.NudgeY: edit.NudgeY = millimetres; break;
                case PageToolbarField.GridX: edit.GridX = millimetres; break;
                case PageToolbarField.GridY: edit.GridY = millimetres; break;
            }
        }

        return edit;
    }

    internal void Accept(IEnumerable<PageToolbarField> fields)
    {
        foreach (PageToolbarField field in fields)
            Reset(field);
        // After the committed fields are reset, Refresh re-reads every other clean field, while
        // drafts of fields outside the list are kept.
        Refresh();
    }

    internal void MarkInvalid(string parameter)
    {
        // A parameter that parses as a field name flags only that field; otherwise the failure
        // can't be attributed, so every dirty field is flagged.
        if (Enum.TryParse(parameter, out PageToolbarField field))
        {
            Inputs[field].Error = true;
            return;
        }

        foreach (Input input in Inputs.Values.Where(input => input.Dirty))
            input.Error = true;
    }
}
