/*
 * Builds a bowl in three steps: the user picks a centre point, drags a radius, then drags a wall
 * thickness. Each step starts an action whose Preview handler updates the shared _Position,
 * _Radius and _Thickness, the preview bowl and the HUD, and whose Finished handler stops that
 * action and starts the next. A number typed into the HUD sets the current value and calls that
 * step's Finished handler directly. The last step adds the bowl's body to the document, commits,
 * stops the tool and selects the new body.
 */
using System;
using System.Windows.Input;
using System.Diagnostics;
using Tr = TELVIBEX.Resources.Localization.Tr;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using SelectionMode = TELVIBEX.Interaction.SelectionManager.SelectionMode;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// Logique d'interaction pour la création d'un bol
    /// </summary>
    public class CreateBowlTool : Tool
    {
        #region Private Types
        /// <summary>
        /// Tells _ValueEntered which value a typed number sets.
        /// </summary>
        private enum Phase
        {
            PivotPoint,
            Radius,
            Thickness
        }
        #endregion

        #region Private Methods

        private Phase _CurrentPhase;
        private Pnt _Position;
        private double _Radius;
        private double _Thickness;

        private Bowl _PreviewShape;
        private VisualObject _VisualShape;
        /// <summary>
        /// True when the preview uses a ghost VisualShape built by this tool. False when it uses
        /// the workspace's own visual object for the body. This decides who refreshes the preview
        /// and how Cleanup removes it.
        /// </summary>
        private bool _IsTemporaryVisual;
        private readonly Stopwatch _ThrottleSw = new Stopwatch();
        private const long _ThrottleMs = 60;

        /// <summary>
        /// Refreshes only when the stopwatch is idle or at least 60 ms have passed since the last
        /// refresh. For example, previews at 0, 30 and 70 ms refresh at 0 and 70. The stopwatch
        /// restarts even when there is no ghost to update.
        /// </summary>
        private void _ThrottledUpdatePreview()
        {
            if (!_ThrottleSw.IsRunning || _ThrottleSw.ElapsedMilliseconds >= _ThrottleMs)
            {
                if (_IsTemporaryVisual)
                {
                    _VisualShape?.Update();
                }
                _ThrottleSw.Restart();
            }
        }

        #endregion

        #region Private Fields

        private Coord2DHudElement _Coord2DHudElement;
        private ValueHudElement _ValueHudElement;

        #endregion

        #region Overriden Methods

        protected override bool OnStart()
        {
            // Clears the current selection before the new shape is started.
            this.WorkspaceController.Selection.SelectEntity(null, SelectionMode.Exclusive);

            // Spécifier le point central
            var _PivotAction = new PointAction();
            if (!StartAction(_PivotAction))
            {
                return false;
            }

            _PivotAction.Preview += _PivotAction_Preview;
            _PivotAction.Finished += _PivotAction_Finished;

            _CurrentPhase = Phase.PivotPoint;
            SetHintMessage(Tr.T("Hud_SelectBowlCenter"));
            _Coord2DHudElement = new Coord2DHudElement();
            Add(_Coord2DHudElement);

            SetCursor(Cursors.SetPoint);

            return true;
        }

        /// <summary>
        /// After a successful finish with a workspace visual, _VisualShape is already null here, so
        /// the new body's visual is kept.
        /// </summary>
        protected override void Cleanup()
        {
            // Still set when the tool is cancelled or the preview used a ghost; a visual taken
            // from the workspace also has its entity removed along with it.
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

        private void _PivotAction_Finished(PointAction action, PointAction.EventArgs args)
        {
            // Snapped points keep their exact coordinates; free points are rounded.
            _Position = args.IsObjectSnap ? args.Point : args.Point.Rounded();

            StopAction(action);

            // Rayon
            var _RadiusAction = new AxisValueAction(new Ax1(_Position, Dir.DZ));
            if (!StartAction(_RadiusAction))
            {
                return;
            }
            _RadiusAction.Preview += _RadiusAction_Preview;
            _RadiusAction.Finished += _RadiusAction_Finished;

            _CurrentPhase = Phase.Radius;
            SetHintMessage(Tr.T("Hud_SelectOuterRadiusSnap"));
            Remove(_Coord2DHudElement);

            // The value HUD is created only once; the thickness step relabels and reuses it.
            if (_ValueHudElement == null)
            {
                _ValueHudElement = new ValueHudElement
                {
                    Label = Tr.T("Common_Radius") + ":",
                    Units = ValueUnits.Length
                };
                _ValueHudElement.ValueEntered += _ValueEntered;
                Add(_ValueHudElement);
            }

            SetCursor(Cursors.SetRadius);
        }

        private void _RadiusAction_Preview(AxisValueAction action, AxisValueAction.EventArgs args)
        {
            _Radius = args.Distance.Round();
            // The 1e-3 floor is applied again after grid rounding, which can drop to zero. For
            // example, a radius of 0.4 with a grid step of 1 rounds to 0 and becomes 1e-3.
            if (_Radius < 1e-3) _Radius = 1e-3;
            
            if (args.MouseEventData.ModifierKeys.Has(ModifierKeys.Control))
            {
                _Radius = Maths.RoundToNearest(_Radius, this.WorkspaceController.Workspace.GridStep);
            }
            if (_Radius < 1e-3) _Radius = 1e-3;

            _EnsurePreviewShape();
            _PreviewShape.Radius = _Radius;
            // Each radius preview resets the thickness to 5% of the radius, so a radius of 20
            // shows a wall 1 thick.
            _PreviewShape.Thickness = _Radius * 0.05; // initial visible thickness
            
            _ThrottledUpdatePreview();
            _ValueHudElement?.SetValue(_Radius);
        }

        private void _RadiusAction_Finished(AxisValueAction action, AxisValueAction.EventArgs args)
        {
            StopAction(action);

            // Thickness
            var _ThicknessAction = new AxisValueAction(new Ax1(_Position, Dir.DZ));
            if (!StartAction(_ThicknessAction))
            {
                return;
            }
            _ThicknessAction.Preview += _ThicknessAction_Preview;
            _ThicknessAction.Finished += _ThicknessAction_Finished;

            _CurrentPhase = Phase.Thickness;
            SetHintMessage(Tr.T("Hud_DefineBowlThickness"));
            if (_ValueHudElement != null)
            {
                _ValueHudElement.Label = Tr.T("Common_Thickness") + ":";
                _ValueHudElement.SetValue(0);
            }

            SetCursor(Cursors.SetRadius);
        }

        private void _ThicknessAction_Preview(AxisValueAction action, AxisValueAction.EventArgs args)
        {
            double th = args.Distance.Round();
            if (args.MouseEventData.ModifierKeys.Has(ModifierKeys.Control))
            {
                th = Maths.RoundToNearest(th, this.WorkspaceController.Workspace.GridStep);
            }
            // Keeps the wall between 1e-3 and the radius minus 1e-3. With a radius of 10, a drag
            // of 12 gives 9.999. With a radius of 2e-3 or less, both bounds are 1e-3.
            _Thickness = th.Clamp(1e-3, Math.Max(1e-3, _Radius - 1e-3));

            _EnsurePreviewShape();
            _PreviewShape.Thickness = _Thickness;

            _ThrottledUpdatePreview();
            _ValueHudElement?.SetValue(_Thickness);
        }

        private void _ThicknessAction_Finished(AxisValueAction action, AxisValueAction.EventArgs args)
        {
            // Reapplies the final values and refreshes a ghost directly, bypassing the throttle so
            // the last value is shown.
            if (_PreviewShape != null)
            {
                _PreviewShape.Radius = _Radius;
                _PreviewShape.Thickness = _Thickness;
                if (_IsTemporaryVisual)
                {
                    _VisualShape?.Update();
                }
            }

            // Reset stops the stopwatch, so the next first preview refreshes at once.
            _ThrottleSw.Reset();

            InteractiveContext.Current.Document.Add(_PreviewShape.Body, addHistory: true);

            // A workspace visual now belongs to the added body, so it is made pickable and
            // detached so Cleanup won't remove it. A ghost stays referenced and is removed in
            // Cleanup.
            if (!_IsTemporaryVisual)
            {
                _VisualShape.IsSelectable = true;
                _VisualShape = null;
            }

            CommitChanges();
            Stop();

            // Selection happens after Stop, so it is not cleared by the tool's own teardown.
            this.WorkspaceController.Selection.SelectEntity(_PreviewShape.Body, SelectionMode.Exclusive);
            this.WorkspaceController.Invalidate(false, false);
        }

        private void _ValueEntered(ValueHudElement hudElement, double newValue)
        {
            if (_CurrentPhase == Phase.Radius)
            {
                // A typed radius uses its absolute value with a 1e-3 floor, so -5 gives 5.
                _Radius = Math.Abs(newValue) >= 1e-3 ? Math.Abs(newValue) : 1e-3;
                _EnsurePreviewShape();
                _PreviewShape.Radius = _Radius;
                // Advances exactly as a finished drag would. The handler uses its action argument
                // only to pass it to StopAction.
                _RadiusAction_Finished(null, null);
            }
            else if (_CurrentPhase == Phase.Thickness)
            {
                // Same bounds as the drag preview, applied to the absolute typed value.
                double maxTh = _Radius - 1e-3;
                if (maxTh < 1e-3) maxTh = 1e-3;
                _Thickness = Math.Abs(newValue).Clamp(1e-3, maxTh);
                
                _EnsurePreviewShape();
                _PreviewShape.Thickness = _Thickness;
                _ThicknessAction_Finished(null, null);
            }
        }

        private void _EnsurePreviewShape()
        {
            if (_PreviewShape != null) return;

            // The bowl is created lazily on the first preview or typed value. It starts at radius
            // 1.0 if none is set yet and a thickness of 0.1, then the caller overwrites these. It
            // takes the working plane's rotation and the pivot position.
            _PreviewShape = new Bowl { Radius = _Radius > 0 ? _Radius : 1.0, Thickness = 0.1 };
            var shapeBody = Body.Create(_PreviewShape);
            _PreviewShape.Body.Rotation = this.WorkspaceController.Workspace.GetWorkingPlaneRotation();
            _PreviewShape.Body.Position = _Position;

            // A body on a visible layer gets the workspace's visual object. A hidden layer gets a
            // ghost, so the preview still shows.
            if (shapeBody.Layer.IsVisible)
            {
                _VisualShape = this.WorkspaceController.VisualObjects.Get(shapeBody, create: true);
                _IsTemporaryVisual = false;
            }
            else
            {
                _VisualShape = new VisualShape(this.WorkspaceController, shapeBody, VisualShape.Options.Ghosting);
                _IsTemporaryVisual = true;
            }
            // Kept unpickable while the bowl is being defined.
            _VisualShape.IsSelectable = false;
        }

        #endregion
    }
}
