/*
 * Moves the selected bodies in the XY plane so that they line up or are evenly spread, either
 * among themselves, against the last selected body, or inside the workspace limit rectangle. The
 * constructor takes one snapshot of the current context and selection. TryAlign and TryDistribute
 * then read each body's 2D world bounds through ReadBounds, build the target positions in a
 * dictionary with Offset, and pass them to Apply. Apply checks everything again, writes only the
 * bodies that actually move, and does so under one undo checkpoint. If any write throws, it
 * restores the original positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs;

internal sealed class SelectionLayoutSession
{
    private readonly WorkspaceController? _workspace;
    private readonly Model? _document;
    /// <summary>
    /// Distinct selected bodies in selection order; the last entry is the reference for
    /// LastSelected alignment.
    /// </summary>
    private readonly Body[] _bodies;
    /// <summary>
    /// True only when every selected entity is a Body and no group child is selected; a repeated
    /// selection entry also makes it false, because Distinct shortens _bodies.
    /// </summary>
    private readonly bool _wholeBodies;

    internal SelectionLayoutSession()
    {
        var context = InteractiveContext.Current;
        _workspace = context?.WorkspaceController;
        _document = context?.Document;
        // A missing context, workspace or selection gives an empty array, which Validate then
        // reports as no selection.
        var selected = _workspace?.Selection?.SelectedEntities?.ToArray() ?? [];
        _bodies = selected.OfType<Body>().Distinct().ToArray();
        _wholeBodies = selected.Length == _bodies.Length && _workspace?.HasSelectedGroupChild() != true;
    }

    /// <summary>
    /// Checks run in order and the first failure sets a localized error; the result is true only
    /// when the error stays null. Because this runs again in Apply, a selection that became stale
    /// after the snapshot is still caught before anything is written.
    /// </summary>
    private bool Validate(out string? error)
    {
        error = null;
        if (_document == null || _workspace == null || !_wholeBodies || _bodies.Length == 0)
            error = Tr.T("LayoutEdit_NoSelection");
        else if (_workspace.IsDisposed || !_document.Workspaces.Contains(_workspace.Workspace))
            error = Tr.T("LayoutEdit_TargetUnavailable");
        else if (!UserAccessRuntime.HasPermission(UserPermission.EditGeometry))
            error = Tr.T("LayoutEdit_AccessDenied");
        else if (_workspace.CurrentTool != null)
            error = Tr.T("LayoutEdit_ActiveTool");
        else
            foreach (var body in _bodies)
            {
                // Each body must still belong to this document and must be the very instance found
                // by its Guid, so bodies that were removed or replaced since the snapshot are
                // rejected.
                if (!ReferenceEquals(body.Model, _document)
                    || !_document.Contains(body)
                    || !ReferenceEquals(_document.FindInstance(body.Guid), body))
                {
                    error = Tr.T("LayoutEdit_TargetUnavailable");
                    break;
                }
                // One body on a locked layer stops the whole operation, and the error names the
                // first such body.
                if (body.Layer?.IsLocked == true)
                {
                    error = Tr.F("LayoutEdit_LockedTarget", body.Name);
                    break;
                }
            }
        return error == null;
    }

    /// <summary>
    /// Produces bounds for all bodies or for none; the first body whose bounds cannot be read
    /// aborts the call with that body's name.
    /// </summary>
    private bool ReadBounds(out Dictionary<Body, Bounds> bounds, out string? error)
    {
        bounds = [];
        if (!Validate(out error))
            return false;
        foreach (var body in _bodies)
        {
            if (!TryBounds(body, out var box))
            {
                error = Tr.F("LayoutEdit_InvalidBounds", body.Name);
                return false;
            }
            bounds.Add(body, box);
        }
        return true;
    }

    /// <summary>
    /// Each axis is handled on its own, X first, then Y. Positions start from the current Position
    /// values, and each pass shifts them only along its own axis.
    /// </summary>
    internal bool TryAlign(LayoutAxisOperation horizontal, LayoutAxisOperation vertical, LayoutAlignmentTarget target, out string? error)
    {
        error = null;
        if (horizontal == LayoutAxisOperation.None && vertical == LayoutAxisOperation.None)
        {
            error = Tr.T("LayoutEdit_ChooseAxis");
            return false;
        }
        if (!ReadBounds(out var bounds, out error))
            return false;
        if (target == LayoutAlignmentTarget.LastSelected && _bodies.Length < 2)
        {
            error = Tr.T("Align_NeedTwoForLastSelected");
            return false;
        }
        var positions = _bodies.ToDictionary(body => body, body => body.Position);
        // With LastSelected, the last body is the reference and stays where it is; otherwise the
        // reference is null, the page rectangle without margins is used, and every body moves.
        var reference = target == LayoutAlignmentTarget.LastSelected ? _bodies[^1] : null;
        foreach (var x in new[] { true, false })
        {
            var op = x ? horizontal : vertical;
            if (op == LayoutAxisOperation.None)
                continue;
            double referenceMin;
            double referenceMax;
            if (reference != null)
            {
                referenceMin = bounds[reference].Min(x);
                referenceMax = bounds[reference].Max(x);
            }
            else if (!PageInterval(x, 0, 0, out referenceMin, out referenceMax))
            {
                error = Tr.T("LayoutEdit_InvalidArea");
                return false;
            }
            // PageCenter always anchors at the page middle, but op still chooses which body edge
            // is matched. For example, with a page spanning 0..200 and Minimum, each body's left
            // edge moves to 100.
            var anchor = target == LayoutAlignmentTarget.PageCenter
                ? (referenceMin + referenceMax) * 0.5
                : op switch
                {
                    LayoutAxisOperation.Minimum => referenceMin,
                    LayoutAxisOperation.Maximum => referenceMax,
                    _ => (referenceMin + referenceMax) * 0.5,
                };
            foreach (var body in _bodies)
            {
                // The delta is the anchor minus the body's chosen edge or centre. For example, an
                // anchor of 100 and a body spanning 30..50 with Center gives +60.
                if (!ReferenceEquals(body, reference))
                    Offset(positions, body, x, anchor - bounds[body].Anchor(x, op));
            }
        }
        return Apply(positions, out error);
    }

    /// <summary>
    /// The left and right margins apply to X and the bottom and top margins to Y, but only for the
    /// Margins area; the Page area uses zero margins. At least two bodies are needed because the
    /// step divides by count minus one.
    /// </summary>
    internal bool TryDistribute(LayoutAxisOperation horizontal, LayoutAxisOperation vertical,
        LayoutDistributionArea area, double left, double right, double bottom, double top, out string? error)
    {
        error = null;
        if (horizontal == LayoutAxisOperation.None && vertical == LayoutAxisOperation.None)
        {
            error = Tr.T("LayoutEdit_ChooseAxis");
            return false;
        }
        if (!ReadBounds(out var bounds, out error))
            return false;
        if (_bodies.Length < 2)
        {
            error = Tr.T("LayoutEdit_NeedTwo");
            return false;
        }
        var positions = _bodies.ToDictionary(body => body, body => body.Position);
        foreach (var x in new[] { true, false })
        {
            var op = x ? horizontal : vertical;
            if (op == LayoutAxisOperation.None)
                continue;
            double rangeMin;
            double rangeMax;
            // For the Selection area the range is the union of all body bounds on this axis.
            if (area == LayoutDistributionArea.Selection)
            {
                rangeMin = bounds.Values.Min(b => b.Min(x));
                rangeMax = bounds.Values.Max(b => b.Max(x));
            }
            else if (!PageInterval(x, area == LayoutDistributionArea.Margins ? x ? left : bottom : 0,
                area == LayoutDistributionArea.Margins ? x ? right : top : 0, out rangeMin, out rangeMax))
            {
                error = Tr.T("LayoutEdit_InvalidArea");
                return false;
            }

            // Spacing sorts bodies by their low edge and the other operations by their anchor;
            // OrderBy is stable, so ties keep selection order.
            var ordered = _bodies.OrderBy(body => op == LayoutAxisOperation.Spacing
                ? bounds[body].Min(x)
                : bounds[body].Anchor(x, op)).ToArray();
            if (op == LayoutAxisOperation.Spacing)
            {
                // The gap is the free space divided among n-1 gaps and goes negative when the
                // bodies are larger than the range. For example, a range 0..100 with widths 20, 30
                // and 10 gives a gap of 20, and the low edges land at 0, 40 and 90.
                var gap = (rangeMax - rangeMin - ordered.Sum(body => bounds[body].Size(x))) / (ordered.Length - 1);
                var cursor = rangeMin;
                foreach (var body in ordered)
                {
                    Offset(positions, body, x, cursor - bounds[body].Min(x));
                    cursor += bounds[body].Size(x) + gap;
                }
                continue;
            }
            double first, last;
            // For the Selection area the two outermost anchors stay put and the inner bodies are
            // spread between them.
            if (area == LayoutDistributionArea.Selection)
            {
                first = bounds[ordered[0]].Anchor(x, op);
                last = bounds[ordered[^1]].Anchor(x, op);
            }
            else
            {
                // For Page or Margins, the first anchor is set far enough inside rangeMin for the
                // whole body to fit: 0 for Minimum, half the size for Center, the full size for
                // Maximum; the last is mirrored from rangeMax. For example, range 0..100 with
                // Center and sizes 10 and 20 gives first 5 and last 90.
                var first0 = bounds[ordered[0]].Size(x);
                var last0 = bounds[ordered[^1]].Size(x);
                first = rangeMin + (op == LayoutAxisOperation.Minimum
                    ? 0 : first0 * (op == LayoutAxisOperation.Center ? .5 : 1));
                last = rangeMax - (op == LayoutAxisOperation.Maximum
                    ? 0 : last0 * (op == LayoutAxisOperation.Center ? .5 : 1));
            }
            // Continuing that example with three bodies, the step is 42.5 and the anchors land at
            // 5, 47.5 and 90.
            var step = (last - first) / (ordered.Length - 1);
            for (var i = 0; i < ordered.Length; i++)
                Offset(positions, ordered[i], x, first + i * step - bounds[ordered[i]].Anchor(x, op));
        }
        return Apply(positions, out error);
    }

    /// <summary>
    /// Takes the limit rectangle on one axis and shrinks it by near on the origin side and far on
    /// the opposite side; for example, origin 10, width 200, near 5 and far 15 give 15..195. The
    /// result is false when any value is not finite, the size is not positive, or no interval is
    /// left, although min and max are set anyway.
    /// </summary>
    private bool PageInterval(bool x, double near, double far, out double min, out double max)
    {
        // Relies on Validate having already confirmed that _workspace is not null.
        var workspace = _workspace!.Workspace;
        var origin = x ? workspace.LimitRectOriginX : workspace.LimitRectOriginY;
        var size = x ? workspace.LimitRectWidth : workspace.LimitRectHeight;
        min = origin + near;
        max = origin + size - far;
        return double.IsFinite(origin) && double.IsFinite(size) && size > 0
            && double.IsFinite(near) && double.IsFinite(far)
            && double.IsFinite(min) && double.IsFinite(max) && max > min;
    }

    /// <summary>
    /// Shifts only X or only Y of the pending position and keeps Z, so the X and Y passes add up on
    /// the same entry.
    /// </summary>
    private static void Offset(Dictionary<Body, Pnt> positions, Body body, bool x, double delta)
    {
        var position = positions[body];
        positions[body] = x
            ? new Pnt(position.X + delta, position.Y, position.Z)
            : new Pnt(position.X, position.Y + delta, position.Z);
    }

    private bool Apply(Dictionary<Body, Pnt> positions, out string? error)
    {
        if (!Validate(out error))
            return false;
        if (positions.Values.Any(p => !Finite(p)))
        {
            error = Tr.T("LayoutEdit_InvalidArea");
            return false;
        }
        // Targets within 1e-9 of the current position are skipped; if nothing changes, the call
        // succeeds without creating an undo entry.
        var changed = _bodies.Where(body => !body.Position.IsEqual(positions[body], 1e-9)).ToArray();
        if (changed.Length == 0)
            return true;
        var originals = changed.ToDictionary(body => body, body => body.Position);
        var history = _document!.UndoHandler;
        // Any outstanding pending work, signalled by a non-zero checkpoint, is committed first so
        // that the next checkpoint covers only this move.
        if (history.CreatePendingCheckpoint() != 0)
            history.Commit();
        var before = history.CreatePendingCheckpoint();
        // Recorded so that a full rollback can clear the unsaved flag again if the document was
        // clean beforehand.
        var hadChanges = _document.HasUnsavedChanges;
        try
        {
            foreach (var body in changed)
                body.Position = positions[body];
        }
        catch (Exception ex)
        {
            // Every changed body is set back to its original position. Undo history and the
            // unsaved flag are rolled back only if all of those restores succeed. The error
            // reports the first restore failure, or the original write failure if every restore
            // worked.
            Exception? rollbackFailure = null;
            foreach (var body in changed)
            {
                try { body.Position = originals[body]; }
                catch (Exception rollback)
                {
                    rollbackFailure ??= rollback;
                }
            }
            if (rollbackFailure == null)
            {
                history.RollbackPendingTo(before);
                if (!hadChanges)
                    _document.ResetUnsavedChanges();
            }
            error = Tr.F("LayoutEdit_Failed", OperatorErrorText.Format(rollbackFailure ?? ex));
            return false;
        }
        history.Commit();
        // Redraws only while the workspace is still alive, and refreshes the editor only if the
        // workspace is still the current context's one.
        if (!_workspace!.IsDisposed)
        {
            _workspace.Invalidate(false);
            if (ReferenceEquals(InteractiveContext.Current?.WorkspaceController, _workspace))
                _workspace.UpdateEditor();
        }
        return true;
    }

    private static bool Finite(Pnt p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);

    /// <summary>
    /// Prefers the lightweight world box. Otherwise it computes the BRep's local box with OCCT and
    /// transforms it by the body transformation. Only X and Y extents are kept, because both Z
    /// values go into unused. A void, non-finite or inverted box, or any exception, gives false.
    /// </summary>
    private static bool TryBounds(Body body, out Bounds result)
    {
        result = default;
        if (!Finite(body.Position))
            return false;
        try
        {
            if (!LightweightBoundsHelper.TryGetWorldBox(body, out var box))
            {
                var shape = body.GetBRep();
                if (shape is null || shape.IsNull())
                    return false;
                var local = new Bnd_Box();
                BRepBndLib.Add(shape, local, false);
                if (local.IsVoid())
                    return false;
                box = local.Transformed(body.GetTransformation());
            }
            if (box is null || box.IsVoid())
                return false;
            double left = 0, bottom = 0, unused = 0, right = 0, top = 0;
            box.Get(ref left, ref bottom, ref unused, ref right, ref top, ref unused);
            if (!double.IsFinite(left) || !double.IsFinite(bottom)
                || !double.IsFinite(right) || !double.IsFinite(top) || right < left || top < bottom)
                return false;
            result = new Bounds(left, bottom, right, top);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The XY rectangle of a body. Anchor maps Minimum to the low edge, Maximum to the high edge,
    /// and every other operation, including Spacing, to the midpoint.
    /// </summary>
    private readonly record struct Bounds(double MinX, double MinY, double MaxX, double MaxY)
    {
        internal double Min(bool x) => x ? MinX : MinY;
        internal double Max(bool x) => x ? MaxX : MaxY;
        internal double Size(bool x) => Max(x) - Min(x);
        internal double Anchor(bool x, LayoutAxisOperation op) => op switch
        {
            LayoutAxisOperation.Minimum => Min(x),
            LayoutAxisOperation.Maximum => Max(x),
            _ => (Min(x) + Max(x)) * 0.5,
        };
    }
}
