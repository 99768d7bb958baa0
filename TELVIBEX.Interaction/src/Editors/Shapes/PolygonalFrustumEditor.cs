/*
 * Shows the property panel for a PolygonalFrustum and lets the user resize it in the viewport with
 * one box manipulator. When tools start, the editor subscribes to shape changes and starts a
 * Solid3DBoxAction. Its box is refit around the frustum's circumscribed footprint and height after
 * each change. Preview recomputes height, both side lengths and body position from start values,
 * which are captured only while no drag is running, so each preview is absolute rather than
 * cumulative. Finished commits real changes, removes the HUD labels and refits the box.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// Editor for the <see cref="PolygonalFrustum"/> in the application.
/// This editor provides tools to manipulate a polygonal frustum in the workspace by moving and scaling it.
/// </summary>
public sealed class PolygonalFrustumEditor
    : Editor<PolygonalFrustum>
{
    /// <summary>
    /// Slot 0 holds the bottom side label, slot 1 the top side label and slot 2 the height label.
    /// Each is created on first use during a drag.
    /// </summary>
    private LabelHudElement[] _HudElements = new LabelHudElement[3];
    private Solid3DBoxAction _ScaleAction;

    /// <summary>
    /// This stays null until the first height change of a drag. It then records whether the start
    /// height was positive, and it is reset in _ScaleAction_Finished.
    /// </summary>
    private bool? _HeightDirection;
    private double _StartHeight;
    private double _StartBottomSideLength;
    private double _StartTopSideLength;
    private Pnt _StartPosition;

    /// <summary>
    /// While this is true, _UpdateActions keeps the start values frozen so every preview measures
    /// from the same baseline.
    /// </summary>
    private bool _IsScaling;

    protected override void OnStart()
    {
        this.CreatePanel<PolygonalFrustumPropertyPanel>(Entity);
    }

    protected override void OnToolsStart()
    {
        // When the body uses the model selection color, the editor returns without subscribing or
        // starting any action.
        if (WorkspaceController.UsesModelSelectionColor(Entity?.Body)) return;
        // ShapeChanged is a static event raised for every frustum, so _Shape_ShapeChanged filters
        // on Entity.
        PolygonalFrustum.ShapeChanged += _Shape_ShapeChanged;
        _ShowAction();
    }

    protected override void OnToolsStop()
    {
        // The HUD slots and the action reference are dropped, so the next OnToolsStart creates a
        // fresh action.
        _HudElements.Fill(null);
        _ScaleAction = null;

        PolygonalFrustum.ShapeChanged -= _Shape_ShapeChanged;
    }

    private void _Shape_ShapeChanged(Shape shape)
    {
        if (shape == Entity)
        {
            _UpdateActions();
        }
    }

    private void _ShowAction()
    {
        // Without a body there is nothing to fit a box to, so all actions stop.
        if (Entity?.Body == null)
        {
            StopAllActions();
            _ScaleAction = null;
            return;
        }

        // Create the scale action object only first time
        if (_ScaleAction == null)
        {
            _ScaleAction = new Solid3DBoxAction(false, Entity.Body, true);
            _ScaleAction.Preview += _ScaleAction_Preview;
            _ScaleAction.Finished += _ScaleAction_Finished;
            StartAction(_ScaleAction);
        }

        _UpdateActions();
    }

    private void _UpdateActions()
    {
        if (_ScaleAction == null) return;

        // Start values are refreshed only between drags; during a drag the box is refit while the
        // baseline is kept.
        if (!_IsScaling)
        {
            _StartHeight = Entity.Height;
            _StartBottomSideLength = Entity.BottomSideLength;
            _StartTopSideLength = Entity.TopSideLength;
            _StartPosition = Entity.Body.Position;
        }

        // Circumradius is R = s / (2·sin(π/n)), and fewer than 3 sides count as 3. A hexagon with
        // side 10 gives sin(π/6) = 0.5 and R = 10. The box spans the larger of the two radii
        // around the center and runs from Z = 0 to Height in body coordinates.
        var angle = Math.Sin(Math.PI / (Entity.SideCount >= 3 ? Entity.SideCount : 3));
        var bottomSur = Entity.BottomSideLength / (2 * angle);
        var topSur = Entity.TopSideLength / (2 * angle);
        var sur = Math.Max(bottomSur, topSur);

        var box = new Bnd_Box(
        new Pnt(-sur + Entity.CenterX, -sur + Entity.CenterY, 0),
        new Pnt(sur + Entity.CenterX, sur + Entity.CenterY, Entity.Height)
        );

        _ScaleAction.SetBoxGeometry(box, Entity.Body.GetTransformation());
    }

    private void _ScaleAction_Preview(
        Solid3DBoxAction sender,
        Solid3DBoxAction.EventArgs args)
    {
        _IsScaling = true;
        SetHintMessage("Scale using manipulators. Ctrl for grid snap, Shift for center scaling.");

        var height = 0.0;
        var bottomSideLength = 0.0;
        var topSideLength = 0.0;
        var position = _StartPosition;

        // Despite its name, this flag tests Shift, the center-scaling modifier named in the hint.
        // Under it, deltas are doubled and the anchoring moves are skipped or halved.
        bool isCtrlPressed = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);

        // Top part [Width].
        var deltaSideLengths = args.DeltaSum
            * 0.5
            * Math.Max(args.Direction.X.Abs(), args.Direction.Y.Abs());

        // The drag along X or Y is halved and weighted by the larger horizontal direction
        // component to give a change in circumradius.
        if (deltaSideLengths != 0)
        {
            if (isCtrlPressed)
                deltaSideLengths *= 2;

            // Side length is 2·R·sin(π/n), so the change is 2·ΔR·sin(π/n). For a hexagon, a
            // DeltaSum of 8 along X gives ΔR = 4 and a side change of 4.
            var angle = Math.Sin(Math.PI / (Entity.SideCount >= 3 ? Entity.SideCount : 3));
            var deltaSur = 2 * deltaSideLengths * angle;

            bottomSideLength = _StartBottomSideLength + deltaSur;

            // The top side scales in proportion to the bottom. With bottom 10 and top 5, a change
            // of 4 gives bottom 14 and top 7. Below 0.001 the ratio is not used and the top gets
            // the same change.
            if (_StartBottomSideLength > 0.001)
            {
                var bottomRatio = _StartTopSideLength / _StartBottomSideLength;
                topSideLength = _StartTopSideLength + (deltaSur * bottomRatio);
            }
            else
            {
                topSideLength = _StartTopSideLength + deltaSur;
            }

            // Snap to nearest step.
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                bottomSideLength = bottomSideLength.RoundToNearest(WorkspaceController.Workspace.GridStep);
                topSideLength = topSideLength.RoundToNearest(WorkspaceController.Workspace.GridStep);
            }

            // A non-positive bottom side, or a bottom change under 1e-5, ends the preview before
            // anything is written, so the height is also not applied in that event. A negative top
            // side is clamped to 0.
            if (bottomSideLength <= 0)
                return;
            if (topSideLength < 0)
                topSideLength = 0;
            if (Math.Abs(bottomSideLength - _StartBottomSideLength) < 1e-5)
                return;
        }

        // Height [Height].
        var deltaHeight = args.DeltaSum * args.Direction.Z;
        if (deltaHeight != 0)
        {
            // The sign of the start height is fixed once per drag, so which handle direction
            // counts as reversed cannot flip mid-drag.
            _HeightDirection ??= _StartHeight > 0;

            // Axis is reversed.
            if ((args.Direction.Z < 0) == _HeightDirection.Value)
            {
                // The height delta is negated when the handle's Z direction is downward for a
                // positive start height, or upward for a non-positive one.
                deltaHeight *= -1;
            }

            if (isCtrlPressed)
                deltaHeight *= 2;

            // Height is measured from the drag's start height, with the Shift factor already
            // applied, and then snapped to the grid if Ctrl is held.
            height = _StartHeight + deltaHeight;

            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                // Snap to nearest step.
                height = height.RoundToNearest(WorkspaceController.Workspace.GridStep);
            }

            // The delta is recomputed after snapping. A snapped height equal to the start ends the
            // preview.
            deltaHeight = height - _StartHeight;
            if (deltaHeight == 0)
                return;
        }

        // Set scale vector.
        if (height != 0)
        {
            if (isCtrlPressed)
            {
                // Under Shift the body moves down by half the growth along its own rotated Z axis,
                // so the frustum grows evenly about its middle.
                position.Translate(Dir.DZ.ToVec(deltaHeight * -0.5)
                            .Transformed(new Trsf(Entity.Body.Rotation)));
            }
            // Move body up to make it look like anchored at the base face.
            else if ((args.Direction.Z < 0) == _HeightDirection.Value)
            {
                // On the reversed handle the body moves by the full negative delta along its
                // rotated Z, so the opposite face stays where it was.
                position.Translate(Dir.DZ.ToVec(-deltaHeight)
                            .Transformed(new Trsf(Entity.Body.Rotation)));
            }

            Entity.Height = height;

            // Update hud.
            if (_HudElements[2] == null)
            {
                // Each HUD label is created and added once per drag, then only its text is
                // updated.
                _HudElements[2] = new LabelHudElement();
                Add(_HudElements[2]);
            }
            _HudElements[2]?.SetValue(
                "Height: " + Entity.Height.ToInvariantString("F2") + " mm");
        }

        if (bottomSideLength != 0)
        {
            Entity.BottomSideLength = bottomSideLength;
            Entity.TopSideLength = topSideLength;

            // This is the change in bottom circumradius: Δbottom / (2·sin(π/n)). For a hexagon, a
            // bottom change of 4 moves the body 4 along the signs of the handle direction in body
            // rotation, so the opposite side stays put. The move is skipped under Shift.
            var angle = Math.Sin(Math.PI / (Entity.SideCount >= 3 ? Entity.SideCount : 3));
            var sur = (bottomSideLength - _StartBottomSideLength) / (2 * angle);

            var vec = new Vec(
                Math.Sign(args.Direction.X),
                Math.Sign(args.Direction.Y),
                0);

            // Move body to make it look like anchored at the appropriate
            // base side.
            if (vec != Vec.Zero && !isCtrlPressed)
            {
                position.Translate(vec.Scaled(sur).Transformed(new Trsf(Entity.Body.Rotation)));
            }

            // Update hud.
            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0]?.SetValue(
                "Bottom Side: " + Entity.BottomSideLength.ToInvariantString("F2") + " mm");

            if (_HudElements[1] == null)
            {
                _HudElements[1] = new LabelHudElement();
                Add(_HudElements[1]);
            }
            _HudElements[1]?.SetValue(
                "Top Side: " + Entity.TopSideLength.ToInvariantString("F2") + " mm");
        }

        // The position is always rebuilt from _StartPosition, so repeated previews within one drag
        // do not add up.
        Entity.Body.Position = position;
    }

    private void _ScaleAction_Finished(
        Solid3DBoxAction sender,
        Solid3DBoxAction.EventArgs args)
    {
        // Clearing this first lets the _UpdateActions call below capture the committed shape as
        // the next baseline.
        _IsScaling = false;

        // Only a drag that actually moved is committed.
        if (!args.DeltaSum.IsEqual(0, double.Epsilon))
        {
            CommitChanges();
        }

        // Labels are removed from the view before their slots are cleared, so the next drag
        // creates new ones.
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);

        RemoveHintMessage();

        _UpdateActions();

        // Reset the height direction for next operation.
        _HeightDirection = null;
    }

    [AutoRegister]
    internal new static void Register()
    {
        RegisterEditor<PolygonalFrustumEditor>();
    }
}
