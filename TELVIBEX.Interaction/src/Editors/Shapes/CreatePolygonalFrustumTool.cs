/*
 * Creates a polygonal frustum in four steps on the working plane: center point, bottom radius, top
 * radius and height. Each step runs its own point or axis-value action, whose Finished handler
 * stops it and starts the next one. _CurrentPhase records the current step so that typed HUD
 * values land in the right place. A preview frustum body is created lazily and resized from the
 * radii and height on each preview. The last step adds that same body to the document, commits and
 * selects it.
 */
using System;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Interaction.Visual;

namespace TELVIBEX.Interaction.Editors.Shapes;

public class CreatePolygonalFrustumTool: Tool
{
    #region Fields

    /// <summary>
    /// Step whose action is running; _ValueEntered uses it to decide which value a typed entry
    /// sets.
    /// </summary>
    private Phase _CurrentPhase;
    private Pln _Plane;
    /// <summary>
    /// 3D center picked in the first step; the preview body is positioned at its rounded value.
    /// </summary>
    private Pnt _PivotPoint;
    /// <summary>
    /// Center and radius points in plane coordinates. _PointPlane2 also anchors the height axis.
    /// </summary>
    private Pnt2d _PointPlane1;
    private Pnt2d _PointPlane2;
    private double _BottomRadius;
    private double _TopRadius;
    private double _Height;
    private PolygonalFrustum _PreviewShape;
    private VisualObject _VisualShape;
    /// <summary>
    /// True when _VisualShape is a standalone ghost because the body's layer is hidden.
    /// </summary>
    private bool _IsTemporaryVisual;
    private Coord2DHudElement _Coord2DHudElement;
    private ValueHudElement _ValueHudElement;

    #endregion

    #region Protected

    protected override bool OnStart()
    {
        WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);

        PointAction action = new PointAction();
        if (!StartAction(action))
        {
            return false;
        }

        action.Preview += _PivotAction_Preview;
        action.Finished += _PivotAction_Finished;

        _CurrentPhase = Phase.PivotPoint;

        SetHintMessage("Select center point.");

        _Coord2DHudElement = new Coord2DHudElement();
        Add(_Coord2DHudElement);

        SetCursor(Cursors.SetPoint);

        return true;
    }

    protected override void Cleanup()
    {
        if (_VisualShape != null)
        {
            // A ghost is not the workspace's visual of the body, which a committed body keeps.
            if (!_IsTemporaryVisual)
                WorkspaceController.VisualObjects.Remove(_VisualShape.Entity);
            _VisualShape.Remove();
            _VisualShape = null;
        }
        base.Cleanup();
    }

    #endregion

    #region Private

    private void _PivotAction_Preview(PointAction sender, PointAction.EventArgs args)
    {
        _Coord2DHudElement?.SetValues(args.PointOnPlane.X, args.PointOnPlane.Y);
    }

    private void _PivotAction_Finished(PointAction action, PointAction.EventArgs args)
    {
        // The working plane is captured once here and used for every later step.
        _Plane = WorkspaceController.Workspace.WorkingPlane;
        _PointPlane1 = args.PointOnPlane;
        _PivotPoint = args.Point;

        StopAction(action);

        PointAction nextAction = new PointAction();
        if (!StartAction(nextAction))
        {
            return;
        }

        nextAction.Preview += _BottomRadiusAction_Preview;
        nextAction.Finished += _BottomRadiusAction_Finished;

        _CurrentPhase = Phase.BottomRadius;

        SetHintMessage("Select bottom size (radius). Ctrl for grid snap.");

        // The value HUD is created only once and reused with new labels for later steps. Typed
        // values go to _ValueEntered.
        if (_ValueHudElement == null)
        {
            _ValueHudElement = new ValueHudElement() { Label = "Radius:", Units = Presentation.ValueUnits.Length };
            _ValueHudElement.ValueEntered += _ValueEntered;
            Add(_ValueHudElement);
        }

        SetCursor(Cursors.SetRadius);
    }

    private void _BottomRadiusAction_Preview(PointAction sender, PointAction.EventArgs args)
    {
        _PointPlane2 = args.PointOnPlane;

        // With the cursor exactly on the center there is no direction to normalise, so the preview
        // is left unchanged.
        if (_PointPlane1.IsEqual(_PointPlane2, double.Epsilon))
        {
            return;
        }

        _BottomRadius = new Vec2d(_PointPlane1, _PointPlane2).Magnitude().Round();

        if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Control))
        {
            _BottomRadius = Maths.RoundToNearest(_BottomRadius, WorkspaceController.Workspace.GridStep);
        }

        // Only an exactly zero radius is replaced, by 0.001.
        if (Math.Abs(_BottomRadius) <= 0)
        {
            _BottomRadius = 0.001; // Default minimum radius
        }

        // Moves the second point along the cursor direction to the rounded radius, so the marker
        // sits at that distance rather than under the cursor.
        _PointPlane2 = _PointPlane1.Translated(new Vec2d(_PointPlane1, _PointPlane2).Normalized().Scaled(_BottomRadius));

        args.MarkerPosition = ElSLib.Value(_PointPlane2.X, _PointPlane2.Y, _Plane).Rounded();

        _EnsurePreviewShape();
        _UpdateShapeDimensions();

        // Only the ghost is refreshed explicitly here.
        if (_IsTemporaryVisual)
        {
            _VisualShape?.Update();
        }

        _ValueHudElement?.SetValue(_BottomRadius);
        _Coord2DHudElement?.SetValues(args.PointOnPlane.X, args.PointOnPlane.Y);
    }

    private void _BottomRadiusAction_Finished(PointAction action, PointAction.EventArgs args)
    {
        StopAction(action);

        PointAction nextAction = new PointAction();
        if (!StartAction(nextAction))
        {
            return;
        }

        nextAction.Preview += _TopRadiusAction_Preview;
        nextAction.Finished += _TopRadiusAction_Finished;

        _CurrentPhase = Phase.TopRadius;

        SetHintMessage("Select top size (radius). Ctrl for grid snap.");

        if (_ValueHudElement != null)
        {
            _ValueHudElement.Label = "Top Radius:";
            // The top radius starts at half the bottom one, e.g. 20 gives 10, until the cursor or
            // a typed value changes it.
            _ValueHudElement.Value = _BottomRadius * 0.5;
        }

        _TopRadius = _BottomRadius * 0.5;

        SetCursor(Cursors.SetRadius);
    }

    private void _TopRadiusAction_Preview(PointAction sender, PointAction.EventArgs args)
    {
        Pnt2d currentPoint = args.PointOnPlane;
        if (_PointPlane1.IsEqual(currentPoint, double.Epsilon))
        {
            return;
        }

        _TopRadius = new Vec2d(_PointPlane1, currentPoint).Magnitude().Round();

        if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Control))
        {
            _TopRadius = Maths.RoundToNearest(_TopRadius, WorkspaceController.Workspace.GridStep);
        }

        // Zero is allowed for the top radius, giving a zero top side length.
        if (_TopRadius < 0)
        {
            _TopRadius = 0;
        }

        _EnsurePreviewShape();
        _UpdateShapeDimensions();

        if (_IsTemporaryVisual)
        {
            _VisualShape?.Update();
        }

        _ValueHudElement?.SetValue(_TopRadius);
        _Coord2DHudElement?.SetValues(args.PointOnPlane.X, args.PointOnPlane.Y);
    }

    private void _TopRadiusAction_Finished(PointAction action, PointAction.EventArgs args)
    {
        StopAction(action);

        // Height is measured along the plane normal through the bottom-radius point in 3D.
        AxisValueAction nextAction = new AxisValueAction(new Ax1(ElSLib.Value(_PointPlane2.X, _PointPlane2.Y, _Plane), _Plane.Axis.Direction));
        if (!StartAction(nextAction))
        {
            return;
        }

        nextAction.Preview += _HeightAction_Preview;
        nextAction.Finished += _HeightAction_Finished;

        _CurrentPhase = Phase.Height;

        SetHintMessage("Select height. Ctrl for grid snap.");

        if (_ValueHudElement != null)
        {
            _ValueHudElement.Label = "Height:";
            _ValueHudElement.Value = 0;
        }

        // The planar coordinate HUD is removed because height is read along the axis.
        Remove(_Coord2DHudElement);

        SetCursor(Cursors.SetHeight);

        _EnsurePreviewShape();
    }

    private void _HeightAction_Preview(AxisValueAction action, AxisValueAction.EventArgs args)
    {
        // Args are null when the height was typed, so _Height keeps the typed value.
        if (args != null)
        {
            _Height = args.Value.Round();

            if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Control))
            {
                _Height = Maths.RoundToNearest(_Height, WorkspaceController.Workspace.GridStep);
            }
        }

        // Magnitudes under 0.001 become 0.001, so -0.0004 gives 0.001 while -5 stays -5.
        if (Math.Abs(_Height) < 0.001)
        {
            _Height = 0.001; // Default minimum height
        }

        _EnsurePreviewShape();
        _UpdateShapeDimensions();

        if (_IsTemporaryVisual)
        {
            _VisualShape?.Update();
        }

        _ValueHudElement?.SetValue(_Height);
    }

    private void _HeightAction_Finished(AxisValueAction action, AxisValueAction.EventArgs args)
    {
        // The preview body itself becomes the document's body.
        InteractiveContext.Current.Document.Add(_PreviewShape.Body);

        // A workspace visual is made selectable and released, so Cleanup leaves it to the
        // committed body. A ghost stays referenced and Cleanup removes it.
        if (_IsTemporaryVisual == false)
        {
            _VisualShape.IsSelectable = true;
            _VisualShape = null;
        }

        CommitChanges();
        Stop();

        WorkspaceController.Selection.SelectEntity(_PreviewShape.Body, SelectionManager.SelectionMode.Exclusive);
    }

    private void _ValueEntered(ValueHudElement hudElement, double newValue)
    {
        // Each branch clamps the value, resizes the preview and then runs that step's Finished
        // handler with null arguments to advance.
        if (_CurrentPhase == Phase.BottomRadius)
        {
            _BottomRadius = newValue < 0.001 ? 0.001 : newValue;

            _EnsurePreviewShape();
            _UpdateShapeDimensions();

            _BottomRadiusAction_Finished(null, null);
        }
        else if (_CurrentPhase == Phase.TopRadius)
        {
            _TopRadius = newValue < 0 ? 0 : newValue;

            _EnsurePreviewShape();
            _UpdateShapeDimensions();

            _TopRadiusAction_Finished(null, null);
        }
        else if (_CurrentPhase == Phase.Height)
        {
            _Height = newValue;

            _EnsurePreviewShape();
            _UpdateShapeDimensions();

            // The preview call applies the 0.001 floor to the typed height before finishing.
            _HeightAction_Preview(null, null);
            _HeightAction_Finished(null, null);
        }
    }

    private void _EnsurePreviewShape()
    {
        if (_PreviewShape != null)
        {
            return;
        }

        // Placeholder dimensions that _UpdateShapeDimensions replaces. The side count of 6 is also
        // what the radius conversion uses.
        _PreviewShape = new PolygonalFrustum()
        {
            Height = 0.01,
            SideCount = 6,
            TopSideLength = 1,
            BottomSideLength = 1
        };

        Body tempBody = Body.Create(_PreviewShape);

        // A hidden layer gets a ghosted standalone shape so the preview still shows; otherwise the
        // workspace's own visual is used.
        if (tempBody.Layer.IsVisible == false)
        {
            _VisualShape = new VisualShape(WorkspaceController, tempBody, Visual.VisualShape.Options.Ghosting);
            _IsTemporaryVisual = true;
        }
        else
        {
            _VisualShape = WorkspaceController.VisualObjects.Get(tempBody, create: true);
            _IsTemporaryVisual = false;
        }

        _VisualShape.IsSelectable = false;
        // The body sits at the picked center with the working plane's orientation.
        _PreviewShape.Body.Position = _PivotPoint.Rounded();
        _PreviewShape.Body.Rotation = WorkspaceController.Workspace.GetWorkingPlaneRotation(); // Use the workspace plane as the model's orientation
    }

    private void _UpdateShapeDimensions()
    {
        if (_PreviewShape == null)
        {
            return;
        }

        // Side length from circumradius: 2 * Radius * Sin(PI / SideCount)
        double sinAngle = Math.Sin(Math.PI / _PreviewShape.SideCount);
        // With 6 sides, Sin(PI/6) is 0.5, so each side equals the radius: radius 10 gives side 10.
        _PreviewShape.BottomSideLength = 2 * _BottomRadius * sinAngle;
        _PreviewShape.TopSideLength = 2 * _TopRadius * sinAngle;

        _PreviewShape.Height = _Height;
    }

    #endregion

    /// <summary>
    /// Steps in the order the tool walks them. PivotPoint has no typed-value branch.
    /// </summary>
    private enum Phase
    {
        PivotPoint,
        BottomRadius,
        TopRadius,
        Height
    }
}
