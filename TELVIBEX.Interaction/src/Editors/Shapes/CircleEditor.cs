/*
 * Lets the user resize, move and rotate a Circle shape (Entity) in the viewport through one
 * BoxScaleLiveAction. When tools start, the editor subscribes to shape changes, creates the action
 * and wires eight of its events. Each preview handler works out new values from a baseline
 * captured before the drag, stores them in preview fields and draws a blue rectangle of four hint
 * lines, without touching the entity. Each finished handler writes those values to the entity or
 * its body, removes the lines, commits if the drag moved, and calls _UpdateActions to capture a
 * fresh baseline. The _IsScaling, _IsMoving and _IsRotating flags stop that recapture while a drag
 * is running.
 */
using System;
using System.Collections.Specialized;
using System.Windows.Input;

using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public sealed class CircleEditor : Editor<Circle>
    {

        /// <summary>
        /// Slot 0 holds the value label that the scale and rotate previews create lazily;
        /// OnToolsStop removes and nulls the slots so the next preview creates new labels.
        /// </summary>
        private LabelHudElement[] _HudElements = new LabelHudElement[2];
        private BoxScaleLiveAction _ScaleAction = null;
        /// <summary>
        /// Used with bit masks: 1 marks X as reversed, 2 marks Y as reversed, and 8 marks that the
        /// direction of the current scale drag is already captured. _UpdateActions clears 8 between
        /// drags.
        /// </summary>
        private BitVector32 _ScaleAxisReversed = new BitVector32();

        // Start state captured when entering action
        private Pnt2d _StartCenter;
        /// <summary>
        /// Baseline values read by _UpdateActions only while no drag flag is set, so every preview
        /// event measures its DeltaSum from the same start.
        /// </summary>
        private double _StartRadius;
        private double _StartRadiusY;
        private Pnt _StartPosition;
        private Quaternion _StartRotation;

        // Preview state flags
        private bool _IsScaling = false;
        /// <summary>
        /// Set by the matching preview handler and cleared at the start of its finished handler,
        /// before _UpdateActions runs, so the baseline is recaptured only after the drag ends.
        /// </summary>
        private bool _IsMoving = false;
        private bool _IsRotating = false;

        // Cached OBB corners for the preview rectangle (world space, ring 0-3)
        private Pnt[] _PreviewCorners = null;

        // Preview OBB lines (4 lines forming a rectangle)
        private HintLine[] _PreviewObbLines = null;

        // Cached preview state for committing changes
        private Pnt? _PreviewBodyPosition = null;
        /// <summary>
        /// Null means no move or rotate preview is pending; the finished handlers write to the body
        /// only when a value is present.
        /// </summary>
        private Quaternion? _PreviewBodyRotation = null;

        // Preview center and radius for scale operations
        private Pnt2d _PreviewCenter;
        /// <summary>
        /// A _PreviewRadius of 0 means no scale preview is pending; _ScaleAction_Finished applies
        /// the preview only when it is above 0, then resets it to 0.
        /// </summary>
        private double _PreviewRadius;
        private double _PreviewRadiusY;

        #region Preview Line Helpers

        /// <summary>
        /// Ensures the 4 preview OBB lines exist, creating them if needed.
        /// </summary>
        private void _EnsurePreviewLines()
        {
            // The lines are created once and reused, so every preview event can call this without
            // adding duplicates.
            if (_PreviewObbLines == null)
            {
                _PreviewObbLines = new HintLine[4];
                for (int i = 0; i < 4; i++)
                {
                    _PreviewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
                    {
                        Color = TELVIBEX.Core.Colors.ActionBlue,
                    };
                    // Each line is added to the editor's visuals; _RemovePreviewLines is the
                    // matching step that takes them out.
                    Add(_PreviewObbLines[i]);
                }
            }
        }

        /// <summary>
        /// Updates the 4 preview OBB lines to form a rectangle between the given corners.
        /// </summary>
        /// <param name="corners">Array of at least 4 world-space corners forming a rectangle.</param>
        private void _UpdatePreviewLines(Pnt[] corners)
        {
            // Returns without drawing when the lines were never created or no corners were given.
            if (_PreviewObbLines == null || corners == null) return;

            for (int i = 0; i < 4; i++)
            {
                // Line i runs from corner i to corner i+1, and the modulo joins corner 3 back to
                // corner 0, which closes the rectangle.
                _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
            }
        }

        /// <summary>
        /// Removes all preview OBB lines from the visual and clears the preview corners.
        /// </summary>
        private void _RemovePreviewLines()
        {
            if (_PreviewObbLines != null)
            {
                foreach (var line in _PreviewObbLines)
                {
                    if (line != null)
                    {
                        Remove(line);
                    }
                }
                // Nulling the array makes _EnsurePreviewLines build new lines on the next drag.
                _PreviewObbLines = null;
            }
            _PreviewCorners = null;
        }

        /// <summary>
        /// Computes 4 corners of the circle/ellipse body-local rect in the XY plane.
        /// </summary>
        private static Pnt[] _GetCircleCorners(Pnt2d center, double radius, double radiusY)
        {
            // Only the X radius is clamped to at least 1e-6; radiusY is used as given. Corners go
            // bottom-left, bottom-right, top-right, top-left: center (10,5), radius 4, radiusY 2
            // gives (6,3), (14,3), (14,7), (6,7) at Z 0.
            double r = Math.Max(radius, 1e-6);
            return new[]
            {
                new Pnt(center.X - r, center.Y - radiusY, 0),
                new Pnt(center.X + r, center.Y - radiusY, 0),
                new Pnt(center.X + r, center.Y + radiusY, 0),
                new Pnt(center.X - r, center.Y + radiusY, 0),
            };
        }

        #endregion

        protected override void OnStart()
        {
            // Creates the property panel for this circle, sorted under the Shapes key.
            CreatePanel<CirclePropertyPanel>(Entity, Panels.PropertyPanelSortingKey.Shapes);
        }

        protected override void OnToolsStart()
        {
            Shape.ShapeChanged += _Shape_ShapeChanged;
            _ShowActions();
        }

        protected override void OnToolsStop()
        {
            // The labels are removed and the slots set to null so a later tools start creates
            // fresh ones.
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);

            // Remove preview lines before tearing down the action
            _RemovePreviewLines();
            _IsScaling = _IsMoving = _IsRotating = false;

            // All eight handlers are detached so the discarded action can no longer call into this
            // editor.
            if (_ScaleAction != null)
            {
                _ScaleAction.Preview -= _ScaleAction_Preview;
                _ScaleAction.MovePreview -= _ScaleAction_MovePreview;
                _ScaleAction.RotatePreview -= _ScaleAction_RotatePreview;
                _ScaleAction.Finished -= _ScaleAction_Finished;
                _ScaleAction.MoveFinished -= _ScaleAction_MoveFinished;
                _ScaleAction.RotateFinished -= _ScaleAction_RotateFinished;
                _ScaleAction.ModeChanged -= _ScaleAction_ModeChanged;
                _ScaleAction.BoxTypeChanged -= _ScaleAction_BoxTypeChanged;
            }
            _ScaleAction = null;

            // Detached here because OnToolsStart attaches it on every tools start.
            Shape.ShapeChanged -= _Shape_ShapeChanged;
        }

        private void _Shape_ShapeChanged(Shape shape)
        {
            // The event passes a shape, so changes to other shapes are ignored.
            if (shape == Entity)
            {
                _UpdateActions();
            }
        }

        private void _ShowActions()
        {
            // Without a body there is nothing to transform, so all actions stop and the action
            // reference is dropped.
            if (Entity?.Body == null)
            {
                StopAllActions();
                _ScaleAction = null;
                return;
            }

            // The action is created and wired only once; later calls only sync it through
            // _UpdateActions.
            if (_ScaleAction == null)
            {
                _ScaleAction = new BoxScaleLiveAction(true, Entity.Body);
                _ScaleAction.ForceKeepAspectRatio = Entity.KeepAspectRatio;
                _ScaleAction.SkewEnabled = false;
                _ScaleAction.Preview += _ScaleAction_Preview;
                _ScaleAction.MovePreview += _ScaleAction_MovePreview;
                _ScaleAction.RotatePreview += _ScaleAction_RotatePreview;
                _ScaleAction.Finished += _ScaleAction_Finished;
                _ScaleAction.MoveFinished += _ScaleAction_MoveFinished;
                _ScaleAction.RotateFinished += _ScaleAction_RotateFinished;
                _ScaleAction.ModeChanged += _ScaleAction_ModeChanged;
                _ScaleAction.BoxTypeChanged += _ScaleAction_BoxTypeChanged;

                _UpdateHintMessage();
                // The events are attached before the action starts, so no early preview is missed.
                StartAction(_ScaleAction);
            }

            _UpdateActions();
        }

        private void _UpdateActions()
        {
            if (_ScaleAction == null)
            {
                return;
            }

            // Settings follow the entity on every call, so a change to KeepAspectRatio reaches the
            // action at once.
            _ScaleAction.ForceKeepAspectRatio = Entity.KeepAspectRatio;
            _ScaleAction.SkewEnabled = false;

            // While a drag is running the baseline and box stay fixed, even when ShapeChanged
            // fires in the middle of it.
            if (!_IsScaling && !_IsMoving && !_IsRotating)
            {
                _StartCenter = Entity.CenterPoint;
                _StartRadius = Entity.Radius;
                _StartRadiusY = Entity.RadiusY;
                _StartPosition = Entity.Body.Position;
                _StartRotation = Entity.Body.Rotation;
                // Clearing the captured flag makes the next scale preview read its handle
                // direction again.
                _ScaleAxisReversed[8] = false;

                _ConfigureBox(_StartCenter, _StartRadius, _StartRadiusY);

                // In rotate mode the pivot is the circle center: the body-local point (cx, cy, 0)
                // is taken to world space through the body transformation.
                if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
                {
                    Pnt center = new Pnt(_StartCenter.X, _StartCenter.Y, 0);
                    Trsf worldTrsf = Entity.Body.GetTransformation();
                    Pnt worldCenter = center.Transformed(worldTrsf);
                    _ScaleAction.RotationCenter = worldCenter;
                }
            }
        }

        /// <summary>
        /// Configures the BoxScaleLiveAction's box and transformation to align with the circle/ellipse.
        /// Uses body-local 2D center and body transformation so the action works in the correct coordinate space.
        /// </summary>
        private void _ConfigureBox(Pnt2d center, double radius, double radiusY)
        {
            // The box has size (2r, 2·radiusY) from the local origin and is shifted by (cx − r, cy
            // − radiusY). For center (10,5), r 4, radiusY 2 the shift is (6,3) and the box spans
            // (6..14, 3..7), the same rectangle as _GetCircleCorners.
            double r = Math.Max(radius, 1e-6);

            // Create a body-local box that encompasses the circle/ellipse.
            _ScaleAction.Box = new Bnd_Box(
                Pnt.Origin,
                new Pnt(r * 2, radiusY * 2, 0));

            // Local offset from body origin to circle center (body-local frame)
            Trsf localOffset = new Trsf();
            localOffset.SetTranslationPart(new Vec(
                center.X - r,
                center.Y - radiusY,
                0));

            // The shift is applied first, in body-local space, and the body transformation after
            // it, so the box lands on the circle in world space.
            _ScaleAction.Transformation = Entity.Body.GetTransformation().Multiplied(localOffset);

            // Skew is reset on each configure because SkewEnabled is off for this editor.
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;
        }

        private void _UpdateHintMessage()
        {
            if (_ScaleAction == null)
            {
                return;
            }
            // Rotate mode has its own hint; every other mode gets the scale hint.
            if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
            {
                SetHintMessage(Strings.Hint_Rotate_Black_Tilt);
            }
            else
            {
                SetHintMessage(Strings.Hint_OBB_Scale_Red);
            }
        }
        #region BoxScaleLiveAction Events

        #region Preview Events

        private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            _IsScaling = true;
            SetHintMessage(Strings.Hint_OBB_Mode_Snap);

            // The handle direction signs are read on the first event of a drag only, so the sign
            // stays the same even if the reported direction flips during that drag.
            if (!_ScaleAxisReversed[8])
            {
                _ScaleAxisReversed[1] = args.Direction.X < 0;
                _ScaleAxisReversed[2] = args.Direction.Y < 0;
                _ScaleAxisReversed[8] = true;
            }

            // Each axis is multiplied by its direction and negated when reversed, so a drag away
            // from the circle is positive on both axes.
            XY Delta = new(args.DeltaSum * args.Direction.X * (_ScaleAxisReversed[1] ? -1 : 1),
                          args.DeltaSum * args.Direction.Y * (_ScaleAxisReversed[2] ? -1 : 1));

            // The uniform change averages both axes. For direction (1,0), DeltaSum 4 and start
            // radius 5, Delta is (4,0), the average is 2, the diameter is 12 and the radius is 6.
            double AvgDelta = (Delta.X + Delta.Y) / 2;
            double newDiameter = 2 * _StartRadius + AvgDelta;

            // CTRL = snap to grid
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                // With Control held, the diameter, not the radius, is rounded to the workspace
                // grid step.
                newDiameter = Maths.RoundToNearest(newDiameter, WorkspaceController.Workspace.GridStep);
            }

            // Uniform scaling (maintain aspect ratio)
            double newRadius = Math.Max(0.001, newDiameter / 2);
            // The radius is floored at 0.001, so the shape can never collapse or turn over.
            double newRadiusY = newRadius;

            // Non-uniform scaling (aspect ratio locked OFF)
            if (!Entity.KeepAspectRatio)
            {
                // With the ratio unlocked, width and height take their own axis delta and are
                // snapped and floored separately.
                double newFullWidth = 2 * _StartRadius + Delta.X;
                double newFullHeight = 2 * _StartRadiusY + Delta.Y;

                if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
                {
                    newFullWidth = Maths.RoundToNearest(newFullWidth, WorkspaceController.Workspace.GridStep);
                    newFullHeight = Maths.RoundToNearest(newFullHeight, WorkspaceController.Workspace.GridStep);
                }

                newRadius = Math.Max(0.001, newFullWidth / 2);
                newRadiusY = Math.Max(0.001, newFullHeight / 2);
            }

            // ALT = center scaling (keep center fixed)
            double deltaRadiusX = newRadius - _StartRadius;
            // Alt keeps the center, so both sides grow. Otherwise the center moves by the radius
            // change in the dragged direction, which holds the opposite edge still: start center X
            // 10, radius 4 and new radius 6 give center X 12, and the left edge stays at 6.
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Alt))
            {
                _PreviewCenter = _StartCenter;
            }
            else
            {
                double signX = _ScaleAxisReversed[1] ? -1 : 1;
                double signY = _ScaleAxisReversed[2] ? -1 : 1;
                _PreviewCenter = new Pnt2d(
                    _StartCenter.X + signX * deltaRadiusX,
                    _StartCenter.Y + signY * (newRadiusY - _StartRadiusY));
            }

            _PreviewRadius = newRadius;
            _PreviewRadiusY = newRadiusY;

            // Update preview OBB to reflect the new size.
            // Use the OLD body transform with the NEW body-local corners (tracks center scaling).
            Trsf bodyTrsf = Entity.Body.GetTransformation();
            Pnt[] localCorners = _GetCircleCorners(_PreviewCenter, newRadius, newRadiusY);
            Pnt[] newWorldCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                newWorldCorners[i] = localCorners[i].Transformed(bodyTrsf);
            }

            _PreviewCorners = newWorldCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(newWorldCorners);

            // The action box is reconfigured from the preview values so its handles follow the
            // rectangle.
            _ConfigureBox(_PreviewCenter, newRadius, newRadiusY);

            // HUD value display
            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            // The label shows one radius when the aspect ratio is kept and both radii otherwise,
            // with two decimals.
            if (Entity.KeepAspectRatio)
            {
                _HudElements[0].SetValue($"R: {newRadius:F2}");
            }
            else
            {
                _HudElements[0].SetValue($"X: {newRadius:F2}  Y: {newRadiusY:F2}");
            }
        }

        #endregion

        #region Finished Events

        private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            _IsScaling = false;

            // Use the preview center and radius that were computed during the drag
            if (_PreviewRadius > 0)
            {
                // IndependentRadiusY is written only when the aspect ratio is unlocked; otherwise
                // only Radius is set.
                Entity.CenterPoint = _PreviewCenter;
                Entity.Radius = _PreviewRadius;
                if (!Entity.KeepAspectRatio)
                {
                    Entity.IndependentRadiusY = _PreviewRadiusY;
                }
            }

            _RemovePreviewLines();

            _PreviewRadius = 0;
            _PreviewCenter = default;

            // The entity may already hold the preview values, but CommitChanges runs only when the
            // drag moved by more than double.Epsilon.
            if (!args.DeltaSum.IsEqual(0, double.Epsilon))
            {
                CommitChanges();
            }

            _UpdateHintMessage();
            // _IsScaling is already false at this point, so this captures the new center and radii
            // as the baseline and reconfigures the box.
            _UpdateActions();
        }

        #region Body Move Events

        private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            _IsMoving = true;

            SetHintMessage(Strings.Hint_DragInsideBBox_Move);

            Vec delta = args.DeltaSum;

            // CTRL = snap to grid
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                // Control snaps the resulting absolute X and Y to the grid and turns them back
                // into a delta; the delta's Z becomes 0. Start X 3.2, delta 1.5 and grid step 1
                // give 4.7, snapped to 5, so the delta is 1.8.
                double newX = Maths.RoundToNearest(_StartPosition.X + delta.X, WorkspaceController.Workspace.GridStep);
                double newY = Maths.RoundToNearest(_StartPosition.Y + delta.Y, WorkspaceController.Workspace.GridStep);
                delta = new Vec(newX - _StartPosition.X, newY - _StartPosition.Y, 0);
            }

            // Compute preview: keep rotation, translate position
            _PreviewBodyPosition = _StartPosition.Translated(delta);

            // Compute preview OBB corners in body-local space then transform with preview position
            Trsf previewTrsf = new Trsf(Entity.Body.Rotation);
            previewTrsf.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());

            Pnt[] localCorners = _GetCircleCorners(_StartCenter, _StartRadius, _StartRadiusY);
            Pnt[] newWorldCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                newWorldCorners[i] = localCorners[i].Transformed(previewTrsf);
            }

            _PreviewCorners = newWorldCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(newWorldCorners);

            // Temporarily set the box action's transformation to the preview world transform.
            double r = Math.Max(_StartRadius, 1e-6);
            Trsf boxTrsf = new Trsf();
            // This is the same body-local offset as _ConfigureBox, so the action box moves with
            // the preview rectangle.
            boxTrsf.SetTranslationPart(new Vec(
                _StartCenter.X - r,
                _StartCenter.Y - _StartRadiusY,
                0));
            _ScaleAction.SetTransformationDuringDrag(previewTrsf.Multiplied(boxTrsf));
        }

        private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            _IsMoving = false;

            if (_PreviewBodyPosition.HasValue)
            {
                // Only the position changes; the rotation is left as it was.
                Entity.Body.Position = _PreviewBodyPosition.Value;
            }

            _RemovePreviewLines();

            _PreviewBodyPosition = null;

            // Committed only when the move is not zero in every component, within 1e-10.
            if (!args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
            {
                CommitChanges();
            }

            _UpdateActions();
        }

        #endregion


        #endregion Finished Events

        #region Body Rotate Events

        private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _IsRotating = true;

            double deltaAngle = args.DeltaSum;

            // ALT = snap to 15° multiples
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Alt))
            {
                // Alt snaps to multiples of π/12 radians: 0.3 rad divided by about 0.2618 rounds
                // to 1, so the snapped angle is 15°.
                double angleStep = (15.0 * Math.PI) / 180.0;
                deltaAngle = Math.Round(deltaAngle / angleStep) * angleStep;
            }

            Pnt rotationCenter = args.RotationCenter;

            // Compute rotation transform around the rotation center
            Trsf rotationTrsf = new Trsf();
            // The rotation turns about a Z-parallel axis through the pivot supplied by the action,
            // so the body origin orbits the pivot.
            rotationTrsf.SetRotation(new Ax1(rotationCenter, Dir.DZ), deltaAngle);

            // Apply rotation to body position
            Pnt newPosition = _StartPosition.Transformed(rotationTrsf);

            // Apply rotation to body rotation: delta_quaternion * start_rotation
            Quaternion deltaRotation = new Quaternion(Dir.DZ.ToVec(), deltaAngle);
            // The delta is multiplied on the left, so it acts after the start rotation, about the
            // world Z axis.
            Quaternion newRotation = deltaRotation.Multiplied(_StartRotation);

            // Cache for commit
            _PreviewBodyPosition = newPosition;
            _PreviewBodyRotation = newRotation;

            // Compute new OBB corners: original body-local corners → body transform → then apply rotation
            Trsf bodyTrsf = Entity.Body.GetTransformation();
            // The start corners pass through the current body transformation, still unchanged
            // during the drag, and then through the pivot rotation.
            Pnt[] localCorners = _GetCircleCorners(_StartCenter, _StartRadius, _StartRadiusY);

            Pnt[] newWorldCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                Pnt baseWorld = localCorners[i].Transformed(bodyTrsf);
                newWorldCorners[i] = baseWorld.Transformed(rotationTrsf);
            }

            // Store and update preview for drawing
            _PreviewCorners = newWorldCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(newWorldCorners);

            // HUD: show rotation angle as overlay text
            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            // The label shows the angle in degrees with one decimal, after any snapping.
            _HudElements[0].SetValue($"Rotation: {deltaAngle * 180.0 / Math.PI:F1}°");
        }

        private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _IsRotating = false;

            // Position and rotation are both applied, because rotating about a pivot other than
            // the body origin moves the body as well.
            if (_PreviewBodyPosition.HasValue)
            {
                Entity.Body.Position = _PreviewBodyPosition.Value;
            }
            if (_PreviewBodyRotation.HasValue)
            {
                Entity.Body.Rotation = _PreviewBodyRotation.Value;
            }

            _RemovePreviewLines();

            _PreviewBodyPosition = null;
            _PreviewBodyRotation = null;

            // Committed only when the rotation angle is not zero, within 1e-10.
            if (!args.DeltaSum.IsEqual(0, 1e-10))
            {
                CommitChanges();
            }

            _UpdateActions();
        }

        #endregion

        #endregion

        #region BoxScaleLiveAction Mode/Type Events

        private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode)
        {
            _UpdateHintMessage();
            // Re-syncing here sets the rotation pivot when the mode becomes Rotate, and
            // reconfigures the box when no drag is running.
            _UpdateActions();
        }

        private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType boxType)
        {
            _UpdateHintMessage();
            _UpdateActions();
        }

        #endregion

        #region Editor Registration
        [AutoRegister]
        internal static void Register()
        {
            // Passes this editor type to RegisterEditor.
            RegisterEditor<CircleEditor>();
        }
        #endregion

    }
}
