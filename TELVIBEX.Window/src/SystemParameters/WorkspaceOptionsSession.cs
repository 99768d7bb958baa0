/*
 * Collects option edits from the dialog's pages in Edit and AutoScaleGrid. Apply then writes them
 * to the workspace and controller, or Discard drops them; both set Closed. Validate throws for the
 * first set value that cannot be applied, and Apply runs it before anything else, so an invalid
 * edit leaves the session open and the workspace untouched. Apply writes a field only when it is
 * set and differs from the workspace's current value, and marks the model unsaved if any workspace
 * value changed. Without a controller there is no workspace, and Apply only closes the session.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Core;
using TELVIBEX.Interaction;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// The workspace options edited in the options dialog. Each page writes its changes into Edit (a
/// null field leaves the workspace's value); the dialog validates, writes its settings batch, then
/// applies the edit to the workspace once, or discards it. After either the session is closed.
/// </summary>
internal sealed class WorkspaceOptionsSession
{
    public WorkspaceOptionsSession(WorkspaceController? controller)
    {
        Controller = controller;
        // The workspace is taken from the controller once, here; it is not re-read from the
        // controller later.
        Workspace = controller?.Workspace;
    }

    public WorkspaceController? Controller { get; }
    public Workspace? Workspace { get; }

    /// <summary>
    /// The workspace whose grid the pages show.
    /// </summary>
    public Workspace? GridContext => Workspace;

    /// <summary>
    /// Created empty with the session; each field a page leaves unset keeps the workspace's current
    /// value.
    /// </summary>
    public WorkspaceOptionsEdit Edit { get; } = new();

    /// <summary>
    /// The controller's automatic grid scaling; null leaves it.
    /// </summary>
    public bool? AutoScaleGrid { get; set; }

    /// <summary>
    /// Set by Apply or Discard.
    /// </summary>
    public bool Closed { get; private set; }

    /// <summary>
    /// Throws ArgumentOutOfRangeException naming the first value that can't be applied: sizes,
    /// steps, the coarse ratio and the backup interval must be finite and positive, delays not
    /// negative, offsets, origins and angles finite.
    /// </summary>
    public void Validate()
    {
        // After Apply or Discard, every call to Validate throws, so a second Apply throws too.
        if (Closed)
            throw new InvalidOperationException("The workspace options session is closed.");
        var page = Edit.Page;
        // Origins, offsets and angles may be zero or negative, but they must be finite.
        Finite(page.OriginX, nameof(page.OriginX), false);
        Finite(page.OriginY, nameof(page.OriginY), false);
        Finite(page.Width, nameof(page.Width), true);
        Finite(page.Height, nameof(page.Height), true);
        Finite(page.NudgeX, nameof(page.NudgeX), true);
        Finite(page.NudgeY, nameof(page.NudgeY), true);
        Finite(page.GridX, nameof(page.GridX), true);
        Finite(page.GridY, nameof(page.GridY), true);
        Finite(page.UniformFineStep, nameof(page.UniformFineStep), true);
        Finite(Edit.PasteOffsetX, nameof(Edit.PasteOffsetX), false);
        Finite(Edit.PasteOffsetY, nameof(Edit.PasteOffsetY), false);
        Finite(Edit.KeyboardCoarseRatio, nameof(Edit.KeyboardCoarseRatio), true);
        Finite(Edit.KeyboardRotateAngle, nameof(Edit.KeyboardRotateAngle), false);
        Finite(Edit.PlaceOriginX, nameof(Edit.PlaceOriginX), false);
        Finite(Edit.PlaceOriginY, nameof(Edit.PlaceOriginY), false);
        // These fields are nullable, so an unset value compares false here and passes.
        if (Edit.ObjectInfoDelayMs < 0)
            throw new ArgumentOutOfRangeException(nameof(Edit.ObjectInfoDelayMs));
        if (Edit.ObjectInfoDurationMs < 0)
            throw new ArgumentOutOfRangeException(nameof(Edit.ObjectInfoDurationMs));
        // A zero interval is refused, as is a negative one.
        if (Edit.AutoBackupIntervalMinutes <= 0)
            throw new ArgumentOutOfRangeException(nameof(Edit.AutoBackupIntervalMinutes));
        if (Edit.PlaceOriginIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(Edit.PlaceOriginIndex));
    }

    /// <summary>
    /// A null value is skipped. NaN or infinity always throws, and with positive set, zero or a
    /// negative value also throws. For example, Width 0 throws ArgumentOutOfRangeException naming
    /// Width.
    /// </summary>
    private static void Finite(double? value, string name, bool positive)
    {
        if (value is double v && (!double.IsFinite(v) || (positive && v <= 0)))
            throw new ArgumentOutOfRangeException(name);
    }

    /// <summary>
    /// Applies the set fields once; the page fields go in as one undoable change.
    /// </summary>
    public void Apply()
    {
        // Validation runs before Closed is set, so a throw leaves the session open for correction.
        Validate();
        Closed = true;
        var workspace = Workspace;
        if (workspace is null)
            return;
        // The page fields go in first as one undoable change, and the bool result starts the
        // changed flag.
        bool changed = workspace.ApplyPageEdit(Edit.Page);
        // Writes a value only when it is set and differs from the current one. For example,
        // PasteOffsetX 5 over a current 5 writes nothing and counts nothing, while 6 writes and
        // sets changed.
        void Set<T>(T? value, Func<T> read, Action<T> write) where T : struct
        {
            if (value is T v && !EqualityComparer<T>.Default.Equals(read(), v))
            {
                write(v);
                changed = true;
            }
        }
        var e = Edit;
        Set(e.ObjectInfoEnabled, () => workspace.ObjectInfoEnabled, v => workspace.ObjectInfoEnabled = v);
        Set(e.ObjectInfoDelayMs, () => workspace.ObjectInfoDelayMs, v => workspace.ObjectInfoDelayMs = v);
        Set(e.ObjectInfoDurationMs, () => workspace.ObjectInfoDurationMs, v => workspace.ObjectInfoDurationMs = v);
        Set(e.ObjectInfoBackground, () => workspace.ObjectInfoBackground, v => workspace.ObjectInfoBackground = v);
        Set(e.ObjectInfoShade, () => workspace.ObjectInfoShade, v => workspace.ObjectInfoShade = v);
        Set(e.RulersVisible, () => workspace.RulersVisible, v => workspace.RulersVisible = v);
        Set(e.KeyboardNudgeEnabled, () => workspace.KeyboardNudgeEnabled, v => workspace.KeyboardNudgeEnabled = v);
        Set(e.GridEnabled, () => workspace.GridEnabled, v => workspace.GridEnabled = v);
        Set(e.GridType, () => workspace.GridType, v => workspace.GridType = v);
        Set(e.ShowWorkspace, () => workspace.ShowWorkspace, v => workspace.ShowWorkspace = v);
        Set(e.ShowCenterCross, () => workspace.ShowCenterCross, v => workspace.ShowCenterCross = v);
        Set(e.ShowCenterMark, () => workspace.ShowCenterMark, v => workspace.ShowCenterMark = v);
        Set(e.PasteOffsetX, () => workspace.PasteOffsetX, v => workspace.PasteOffsetX = v);
        Set(e.PasteOffsetY, () => workspace.PasteOffsetY, v => workspace.PasteOffsetY = v);
        Set(e.KeyboardCoarseRatio, () => workspace.KeyboardCoarseRatio, v => workspace.KeyboardCoarseRatio = v);
        Set(e.KeyboardRotateAngle, () => workspace.KeyboardRotateAngle, v => workspace.KeyboardRotateAngle = v);
        // Same rule as Set: written and counted only when set and different.
        if (e.PlaceOriginIndex is int origin && workspace.PlaceOriginIndex != origin)
        {
            workspace.PlaceOriginIndex = origin;
            changed = true;
        }
        Set(e.PlaceOriginX, () => workspace.PlaceOriginX, v => workspace.PlaceOriginX = v);
        Set(e.PlaceOriginY, () => workspace.PlaceOriginY, v => workspace.PlaceOriginY = v);
        Set(e.AutoBackupEnabled, () => workspace.AutoBackupEnabled, v => workspace.AutoBackupEnabled = v);
        Set(e.AutoBackupIntervalMinutes, () => workspace.AutoBackupIntervalMinutes, v => workspace.AutoBackupIntervalMinutes = v);
        Set(e.BackgroundColor, () => workspace.BackgroundColor, v => workspace.BackgroundColor = v);
        Set(e.WorkspaceColor, () => workspace.WorkspaceColor, v => workspace.WorkspaceColor = v);
        Set(e.XAxisColor, () => workspace.XAxisColor, v => workspace.XAxisColor = v);
        Set(e.YAxisColor, () => workspace.YAxisColor, v => workspace.YAxisColor = v);
        Set(e.AuxiliaryColor, () => workspace.AuxiliaryColor, v => workspace.AuxiliaryColor = v);
        Set(e.GridColor, () => workspace.GridColor, v => workspace.GridColor = v);
        // The controller's values are written whenever they are set, without comparing, and they
        // never count toward changed or mark the model unsaved.
        if (Controller is { } controller)
        {
            if (e.GridSnapEnabled is bool snap)
                controller.GridSnapEnabled = snap;
            if (AutoScaleGrid is bool scale)
                controller.AutoScaleGrid = scale;
        }
        // A workspace with no model is left unmarked.
        if (changed)
            workspace.Model?.MarkAsUnsaved();
    }

    /// <summary>
    /// Writes nothing and does not clear Edit; it only closes the session.
    /// </summary>
    public void Discard() => Closed = true;
}
