/*
 * Builds a cone in three steps: pick the base center, then set the base radius, then the height,
 * each by dragging or typing into the value HUD. Each step starts an action and hooks its Preview
 * and Finished events, and each Finished handler stops its action and starts the next one.
 * _CurrentPhase tells _ValueEntered which step a typed value belongs to. One preview Cone is
 * created on the first radius or height update and then edited in place, so the body added to the
 * document is the body that was previewed. Cleanup removes any visual still held when the tool
 * ends.
 */
using System;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    // Create cone tool.
    public class CreateConeTool : Tool
    {
        // Editor phase.
        enum Phase
        {
            PivotPoint,
            Radius,
            Height
        }

        /// <summary>
        /// Starts at PivotPoint, and _ValueEntered has no case for that phase, so a typed value is
        /// ignored until the radius step.
        /// </summary>
        Phase _CurrentPhase = Phase.PivotPoint;
        /// <summary>
        /// The base center. It is set once when the pivot is picked, then used as the origin of
        /// both axis actions and as the body position.
        /// </summary>
        Occt.Pnt _Position;
        double _Radius;
        double _Height;

        Cone _PreviewShape;
        TELVIBEX.Interaction.Visual.VisualObject _VisualShape;
        /// <summary>
        /// True when _VisualShape is a ghost this tool created because the body's layer is hidden.
        /// In that case the preview handlers refresh it themselves and Cleanup does not touch
        /// VisualObjects.
        /// </summary>
        bool _IsTemporaryVisual;

        Coord2DHudElement _Coord2DHudElement;
        ValueHudElement   _ValueHudElement;

        
        protected override bool OnStart()
        {
            // Clears the selection first. If the point action cannot start, the method returns
            // false before any handler, hint or HUD is set up.
            this.WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);
            
            PointAction action = new PointAction();
            if (!StartAction(action, true))
                return false;
            action.Preview += _PivotAction_Preview;
            action.Finished += _PivotAction_Finished;
            _CurrentPhase = Phase.PivotPoint;

            SetHintMessage(Tr.T("Hud_SelectConeBaseCenter"));

            _Coord2DHudElement = new Coord2DHudElement();
            Add(_Coord2DHudElement);

            SetCursor(Cursors.SetPoint);

            return true;
        }

        protected override void Cleanup()
        {
            // A visual still held here is an unfinished preview or a ghost, and is removed with
            // the tool. A ghost is not the workspace's visual of the body, so only a workspace
            // visual is dropped from VisualObjects.
            if (_VisualShape != null)
            {
                if (!_IsTemporaryVisual)
                    this.WorkspaceController.VisualObjects.Remove(_VisualShape.Entity);
                _VisualShape.Remove();
                _VisualShape = null;
            }

            base.Cleanup();
        }

        private void _PivotAction_Preview(PointAction sender, PointAction.EventArgs args)
        {
            _Coord2DHudElement?.SetValues(args.PointOnPlane.X, args.PointOnPlane.Y);
        }

        // Point action finished, continue with radius phase.
        private void _PivotAction_Finished(PointAction action, PointAction.EventArgs args)
        {
            // A snapped point is kept as given, and a free point is passed through Rounded.
            _Position = args.IsObjectSnap ? args.Point : args.Point.Rounded();
            
            StopAction(action);

            // Both the radius action and the height action measure along a Z-direction axis
            // through the base center.
            AxisValueAction newAction = new AxisValueAction(new Ax1(_Position, Dir.DZ));
            if (!StartAction(newAction, true))
                return;
            newAction.Preview += _RadiusAction_Preview;
            newAction.Finished += _RadiusAction_Finished;
            _CurrentPhase = Phase.Radius;

            SetHintMessage(Tr.T("Hud_SetBaseRadius"));

            Remove(_Coord2DHudElement);
            // The HUD element is created only once, so no second ValueEntered handler is ever
            // attached.
            if (_ValueHudElement == null)
            {
                _ValueHudElement = new ValueHudElement()
                {
                    Label = Tr.T("Frustum_BottomRadius") + ":",
                    Units = ValueUnits.Length
                };
                _ValueHudElement.ValueEntered += _ValueEntered;
                Add(_ValueHudElement);
            }

            SetCursor(Cursors.SetRadius);
        }

        // Radius action updated.
        private void _RadiusAction_Preview(AxisValueAction action, AxisValueAction.EventArgs args)
        {
            // The radius is kept at 0.001 or more, so a drag that rounds to 0 gives 0.001. Holding
            // Ctrl snaps the radius to the grid step and then clamps it again.
            _Radius = Math.Max(0.001, args.Distance.Round());

            if (args.MouseEventData.ModifierKeys.Has(ModifierKeys.Control))
                _Radius = Math.Max(0.001, _Radius.RoundToNearest(this.WorkspaceController.Workspace.GridStep));

            _EnsurePreviewShape();
            _PreviewShape.Radius = _Radius;
            // While the radius is being set, the height is pinned to 1 so the preview has some
            // size.
            if (_CurrentPhase == Phase.Radius)
                _PreviewShape.Height = 1;
            // Only the tool's own ghost is refreshed here.
            if (_IsTemporaryVisual) {
                _VisualShape?.Update();
            }
            _ValueHudElement?.SetValue(_Radius);
        }

        // Radius action finished, continue with height phase.
        private void _RadiusAction_Finished(AxisValueAction action, AxisValueAction.EventArgs args)
        {
            StopAction(action);

            // A new action is used for the height, on the same axis as the radius action.
            AxisValueAction newAction = new AxisValueAction(new Ax1(_Position, Dir.DZ));
            if (!StartAction(newAction, true))
                return;
            newAction.Preview += _HeightAction_Preview;
            newAction.Finished += _HeightAction_Finished;
            _CurrentPhase = Phase.Height;

            SetHintMessage(Tr.T("Hud_SetConeHeight"));

            if (_ValueHudElement != null)
            {
                _ValueHudElement.Label = Tr.T("Common_Height") + ":";
                // The same HUD element is reused with a new label and cleared to 0.
                _ValueHudElement.SetValue(0);
            }

            SetCursor(Cursors.SetHeight);
        }

        // Height action updated.
        private void _HeightAction_Preview(AxisValueAction action, AxisValueAction.EventArgs args)
        {
            // The height keeps its sign, but any value under 0.001 in size becomes +0.001. For
            // example, -0.0004 becomes 0.001. The Ctrl grid snap applies the same guard again.
            _Height = args.Value.Round();
            if (Math.Abs(_Height) < 0.001)
                _Height = 0.001;

            if (args.MouseEventData.ModifierKeys.Has(ModifierKeys.Control))
            {
                _Height = _Height.RoundToNearest(this.WorkspaceController.Workspace.GridStep);
                if (Math.Abs(_Height) < 0.001)
                    _Height = 0.001;
            }

            _EnsurePreviewShape();
            _PreviewShape.Height = _Height;
            if (_IsTemporaryVisual)
            {
                _VisualShape?.Update();
            }
            _ValueHudElement?.SetValue(_Height);
        }

        // Height action finished, create the shape.
        private void _HeightAction_Finished(AxisValueAction action, AxisValueAction.EventArgs args)
        {
            // Adds the preview body to the document as it stands.
            InteractiveContext.Current.Document.Add(_PreviewShape.Body, true);

            // A workspace visual becomes selectable and is released, so Cleanup will not remove
            // it. A ghost stays in _VisualShape, so Cleanup removes it.
            if (!_IsTemporaryVisual)
            {
                _VisualShape.IsSelectable = true;
                _VisualShape = null;
            }

            CommitChanges();
            Stop();
            // The new body is selected after the tool has stopped.
            this.WorkspaceController.Selection.SelectEntity(_PreviewShape.Body, SelectionManager.SelectionMode.Exclusive);
            this.WorkspaceController.Invalidate(false, false);
        }

        private void _ValueEntered(ValueHudElement hudElement, double newValue)
        {
            switch (_CurrentPhase)
            {
                case Phase.Radius:
                    _Radius = Math.Max(0.001, newValue);
                    _EnsurePreviewShape();
                    _PreviewShape.Radius = _Radius;
                    // A typed radius goes to the height phase through the same handler as a mouse
                    // finish.
                    _RadiusAction_Finished(null, null);
                    break;

                case Phase.Height:
                    // The same guard as in the height preview, so a typed 0 gives 0.001.
                    _Height = Math.Abs(newValue) < 0.001 ? 0.001 : newValue;
                    _EnsurePreviewShape();
                    _PreviewShape.Height = _Height;
                    // A typed height creates the cone at once.
                    _HeightAction_Finished(null, null);
                    break;
            }
        }

        /// <summary>
        /// Creates the preview only once. Radius and height fall back to 1 until values are set:
        /// for example, a typed radius of 5 with no height yet gives a 5 by 1 cone. The body is
        /// turned to match the working plane and placed at the base center. If the layer is
        /// visible, the workspace's own visual is used; if not, a ghost is created. The visual is
        /// not selectable while the cone is being edited.
        /// </summary>
        private void _EnsurePreviewShape()
        {
            if (_PreviewShape != null)
                return;
            _PreviewShape = new Cone()
            {
                Radius = _Radius > 0 ? _Radius : 1,
                Height = _Height != 0 ? _Height : 1
            };
            var body = Body.Create(_PreviewShape);
            _PreviewShape.Body.Rotation = this.WorkspaceController.Workspace.GetWorkingPlaneRotation();
            _PreviewShape.Body.Position = _Position;

            if (body.Layer.IsVisible)
            {
                _VisualShape = this.WorkspaceController.VisualObjects.Get(body, true);
                _IsTemporaryVisual = false;
            }
            else
            {
                _VisualShape = new VisualShape(this.WorkspaceController, body, VisualShape.Options.Ghosting);
                _IsTemporaryVisual = true;
            }

            _VisualShape.IsSelectable = false;
        }
    }
}
