/*
 * Gives a spiral entity interactive handles: one box-handle action drives scaling, moving,
 * rotating and shearing, and each drag shows a live preview before anything is written to the
 * entity. When tools start, the editor subscribes to shape changes and creates the action.
 * _UpdateActions then seeds the action's box and transformation from the body's placement and
 * radii, either as an oriented box around the local ellipse or as a world-space axis-aligned box.
 * Preview handlers write new radii, position and rotation into the preview fields and blue outline
 * lines; the matching finished handlers apply them, commit and reseed the action. The Start*
 * fields are the baseline of every drag, so they are refreshed only while no operation flag is
 * set.
 */
using System;
using System.Collections.Specialized;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using static TELVIBEX.Resources.Localization.Tr;
using Colors = TELVIBEX.Core.Colors;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// All geometry here treats the spiral through its two radii, as a rectangle spanning ±RadiusX
    /// by ±RadiusY in the body's local XY plane with the body transformation placing it in the
    /// world.
    /// </summary>
    public sealed class SpiralEditor : Editor<Spiral>
    {
        // === Scale Action ===
        private BoxScaleLiveAction _ScaleAction;

        // === Axis Reversal (locked once per drag) ===
        private BitVector32 _ScaleAxisReversed;

        // === Move Start ===
        private Pnt _StartPosition;

        // === Rotation Start ===
        private Quaternion _StartRotation;

        // === Scale Start ===
        private double _StartRadiusX;
        /// <summary>
        /// The start radii are captured together with the start position between drags; the OBB
        /// scale, the AABB scale and the skew fit all divide by them to get ScaleAll factors.
        /// </summary>
        private double _StartRadiusY;

        // === AABB Scale Start ===
        private double _StartAabbW;
        /// <summary>
        /// _UpdateActionsForAABB fills these world-space axis-aligned bounds. AABB scaling anchors
        /// on them, and AABB moving translates their minimum.
        /// </summary>
        private double _StartAabbH;
        private Pnt _StartAabbMin;
        private Pnt _StartAabbMax;

        // === Skew (shear) state ===
        private Bnd_Box _StartBox;
        /// <summary>
        /// The first skew event of a drag sets the world-space corners of the local rectangle and
        /// their axis-aligned box. The box edges are the shear reference for both the preview and
        /// _ApplySkewToSpiral.
        /// </summary>
        private Pnt[] _StartCorners;
        /// <summary>
        /// Holds the last previewed shear angle in radians, after snapping and the sign change for
        /// handles 5 and 6. Finishing reuses it instead of the finished event's raw delta.
        /// </summary>
        private double _CurrentSkewAngle;
        private int _SkewHandleIndex;
        private HintLine[] _SkewObbLines;

        // === Current Operation State ===
        private bool _IsScaling;
        /// <summary>
        /// Preview handlers set these flags and finished handlers clear them. While any flag is
        /// true, _UpdateActions leaves the action and the start values untouched.
        /// </summary>
        private bool _IsMoving;
        private bool _IsRotating;
        private bool _IsSkewing;

        // === Preview OBB Lines ===
        private HintLine[] _PreviewObbLines;

        // === Preview Values ===
        private Pnt? _PreviewBodyPosition;
        /// <summary>
        /// Null when the running operation does not change that part of the placement; the finished
        /// handlers apply only values that hold one.
        /// </summary>
        private Quaternion? _PreviewBodyRotation;
        private double _PreviewRadiusX;
        private double _PreviewRadiusY;
        /// <summary>
        /// Neutral factors of 1 let _ScaleAction_Finished skip ScaleAll when no scale preview
        /// changed them.
        /// </summary>
        private double _PreviewScaleX = 1.0;
        private double _PreviewScaleY = 1.0;
        /// <summary>
        /// Only slot 0 is written by the handlers. Whichever preview runs first creates and adds
        /// the label, and OnToolsStop removes it.
        /// </summary>
        private LabelHudElement[] _HudElements = new LabelHudElement[2];

        // =====================================================================
        // Preview OBB Lines
        // =====================================================================
        private void _EnsurePreviewLines()
        {
            // The four outline segments are created once per drag and reused until
            // _RemovePreviewLines nulls the array.
            if (_PreviewObbLines != null)
                return;

            _PreviewObbLines = new HintLine[4];
            for(int i = 0; i < 4; i++)
            {
                _PreviewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
                {
                    Color = Colors.ActionBlue
                };
                Add(_PreviewObbLines[i]);
            }
        }

        /// <summary>
        /// Draws a closed quadrilateral by joining corner i to corner i+1, with index 3 wrapping to
        /// 0. The corners must be at least four points in perimeter order; a null array or missing
        /// lines skip the update.
        /// </summary>
        private void _UpdatePreviewLines(Pnt[] corners)
        {
            if(_PreviewObbLines == null || corners == null)
                return;

            for(int i = 0; i < 4; i++)
                _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
        }

        /// <summary>
        /// Removes the outline from the editor and nulls the array, so the next _EnsurePreviewLines
        /// call builds fresh lines.
        /// </summary>
        private void _RemovePreviewLines()
        {
            if(_PreviewObbLines != null)
            {
                foreach(var line in _PreviewObbLines)
                    if(line != null)
                        Remove(line);
                _PreviewObbLines = null;
            }
        }

        // =====================================================================
        // Box corner helpers
        // =====================================================================

        private static Pnt[] _GetLocalCorners(double rx, double ry)
        {
            // Corners run counter-clockwise from (-rx,-ry). Corners 0 and 2 form a diagonal, and
            // 0→1 and 0→3 are the local X and Y edges; the scale and skew code depends on this
            // order.
            return new Pnt[]
            {
                new Pnt(-rx, -ry, 0),
                new Pnt(rx, -ry, 0),
                new Pnt(rx, ry, 0),
                new Pnt(-rx, ry, 0)
            };
        }

        /// <summary>
        /// Gets world-space corners of an ellipse with given radii,
        /// using the current body placement (position + rotation).
        /// </summary>
        private Pnt[] _GetWorldCorners(double rx, double ry)
        {
            var trsf = Entity.Body.GetTransformation();
            var local = _GetLocalCorners(rx, ry);
            var world = new Pnt[4];
            for(int i = 0; i < 4; i++)
                world[i] = local[i].Transformed(trsf);
            return world;
        }

        /// <summary>
        /// Solves for ellipse semi-axes and rotation angle from two conjugate diameters.
        /// </summary>
        private static void _SolveEllipseFromConjugateDiameters(Vec2d v1, Vec2d v2,
            out double majorR, out double minorR, out double angle)
        {
            // v1 and v2 are conjugate semi-diameters, such as the half-edges of a parallelogram
            // around the ellipse. a and b are their squared lengths and c is their dot product.
            var a = v1.SquareMagnitude();
            var b = v2.SquareMagnitude();
            var c = v1.Dot(v2);

            // Perpendicular semi-diameters are already the principal axes, so the longer one
            // becomes the major radius and its direction gives the angle.
            if(Math.Abs(c) < 1e-9)
            {
                var m1 = v1.Magnitude();
                var m2 = v2.Magnitude();
                if(m1 >= m2)
                {
                    majorR = m1;
                    minorR = m2;
                    angle = Math.Atan2(v1.Y, v1.X);
                }
                else
                {
                    majorR = m2;
                    minorR = m1;
                    angle = Math.Atan2(v2.Y, v2.X);
                }
                return;
            }

            // For conjugate semi-diameters the squared semi-axes sum to a + b and their product is
            // |v1 × v2|, so they are the roots of t² − sum·t + cross² = 0; Max absorbs small
            // negative rounding. Example: v1 = (2,0) and v2 = (1,1) give a = 4, b = 2, cross = 2
            // and disc = √20 ≈ 4.47. The major radius is ≈ 2.29 and the minor ≈ 0.87.
            var sum = a + b;
            var cross = Math.Abs(v1.Crossed(v2));
            var discriminant = Math.Sqrt(Math.Max(0, sum * sum - 4 * cross * cross));

            majorR = Math.Sqrt((sum + discriminant) / 2);
            minorR = Math.Sqrt(Math.Max(0, (sum - discriminant) / 2));

            // The squared length of v1·cosθ + v2·sinθ peaks at θ = ½·atan2(2c, a − b), so that
            // point lies on the major axis. In the example above, θ ≈ 0.55 rad, the point is ≈
            // (2.23, 0.53) and the angle is ≈ 0.23 rad.
            var theta = 0.5 * Math.Atan2(2 * c, a - b);
            var majorDir = v1.Multiplied(Math.Cos(theta)).Added(v2.Multiplied(Math.Sin(theta)));
            angle = Math.Atan2(majorDir.Y, majorDir.X);
        }

        private static bool _BodyHasNonZeroZRotation(Quaternion rot)
        {
            var angle = 2.0 * Math.Atan2(rot.Z, rot.W);
            while(angle > Math.PI) angle -= 2 * Math.PI;
            while(angle < -Math.PI) angle += 2 * Math.PI;

            const double tol = 0.5 * Math.PI / 180.0; // 0.5°
            var absAngle = Math.Abs(angle);
            return !(absAngle < tol ||
                     Math.Abs(absAngle - Math.PI / 2) < tol ||
                     Math.Abs(absAngle - Math.PI) < tol);
        }

        /// <summary>
        /// The property panel belongs to the editor's lifetime, while the handle tools are created
        /// and torn down by OnToolsStart and OnToolsStop.
        /// </summary>
        protected override void OnStart()
        {
            CreatePanel<SpiralPropertyPanel>(Entity, Panels.PropertyPanelSortingKey.Shapes);
        }

        protected override void OnToolsStart()
        {
            // ShapeChanged reports any shape, so the handler filters for this editor's entity.
            // OnToolsStop removes the subscription.
            Shape.ShapeChanged += _Shape_ShapeChanged;
            _ShowActions();
        }

        protected override void OnToolsStop()
        {
            // Clears every transient visual and operation flag, so stopping tools in the middle of
            // a drag leaves no outline or stale flag. Fill(null) lets the next preview create the
            // HUD label again.
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);

            _RemovePreviewLines();
            _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
            _CleanupSkewLines();

            // Detaches each handler attached in _ShowActions, so the dropped action no longer
            // calls back into this editor.
            if(_ScaleAction != null)
            {
                _ScaleAction.Preview -= _ScaleAction_Preview;
                _ScaleAction.MovePreview -= _ScaleAction_MovePreview;
                _ScaleAction.RotatePreview -= _ScaleAction_RotatePreview;
                _ScaleAction.SkewPreview -= _ScaleAction_SkewPreview;
                _ScaleAction.Finished -= _ScaleAction_Finished;
                _ScaleAction.MoveFinished -= _ScaleAction_MoveFinished;
                _ScaleAction.RotateFinished -= _ScaleAction_RotateFinished;
                _ScaleAction.SkewFinished -= _ScaleAction_SkewFinished;
                _ScaleAction.ModeChanged -= _ScaleAction_ModeChanged;
                _ScaleAction.BoxTypeChanged -= _ScaleAction_BoxTypeChanged;
            }

            _ScaleAction = null;
            Shape.ShapeChanged -= _Shape_ShapeChanged;
        }

        /// <summary>
        /// Reseeds the action whenever this entity changes between drags. During a drag,
        /// _UpdateActions returns early.
        /// </summary>
        private void _Shape_ShapeChanged(Shape shape)
        {
            if(shape == Entity)
                _UpdateActions();
        }

        /// <summary>
        /// Removes the shear outline and nulls the array; the next skew drag creates new lines.
        /// </summary>
        private void _CleanupSkewLines()
        {
            if(_SkewObbLines != null)
            {
                foreach(var line in _SkewObbLines)
                    if(line != null)
                        Remove(line);
                _SkewObbLines = null;
            }
        }

        /// <summary>
        /// Without a body there is nothing to measure, so any running action is stopped and the
        /// reference is dropped.
        /// </summary>
        private void _ShowActions()
        {
            // Only show actions if shape has valid geometry
            if(Entity?.Body == null)
            {
                StopAllActions();
                _ScaleAction = null;
                return;
            }

            // The action is built, wired and started only once. Later calls only reseed it through
            // _UpdateActions.
            if(_ScaleAction == null)
            {
                _ScaleAction = new BoxScaleLiveAction(true, Entity.Body);
                // Enables the edge-midpoint handles, whose drags arrive through SkewPreview and
                // SkewFinished.
                _ScaleAction.SkewEnabled = true;

                _ScaleAction.Preview += _ScaleAction_Preview;
                _ScaleAction.MovePreview += _ScaleAction_MovePreview;
                _ScaleAction.RotatePreview += _ScaleAction_RotatePreview;
                _ScaleAction.SkewPreview += _ScaleAction_SkewPreview;
                _ScaleAction.Finished += _ScaleAction_Finished;
                _ScaleAction.MoveFinished += _ScaleAction_MoveFinished;
                _ScaleAction.RotateFinished += _ScaleAction_RotateFinished;
                _ScaleAction.SkewFinished += _ScaleAction_SkewFinished;
                _ScaleAction.ModeChanged += _ScaleAction_ModeChanged;
                _ScaleAction.BoxTypeChanged += _ScaleAction_BoxTypeChanged;

                // The hint reads the new action's mode and box type, so it has to follow
                // construction.
                _UpdateHintMessage();
                StartAction(_ScaleAction);
            }

            _UpdateActions();
        }

        private void _UpdateActions()
        {
            // With no action, for example when there is no body, there is nothing to seed.
            if(_ScaleAction == null)
                return;

            // Don't update during active operations
            if(_IsScaling || _IsMoving || _IsRotating || _IsSkewing)
                return;

            // Start values are re-read here only between drags. Overwriting them during a drag
            // would move the baseline that every DeltaSum is measured from.
            _StartPosition = Entity.Body.Position;
            _StartRotation = Entity.Body.Rotation;
            _StartRadiusX = Entity.RadiusX;
            _StartRadiusY = Entity.RadiusY;
            // Clearing mask 8 lets the first scale event of the next drag lock in a new axis
            // reversal.
            _ScaleAxisReversed[8] = false; // reset axis reversal for new drag

            // Rotate mode uses the world bounds of the transformed shape with an identity
            // transformation and rotates about their XY center at Z = 0. With no usable BRep or an
            // empty box, the action keeps its previous box.
            if(_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
            {
                // Rotate mode: compute world-space box for rotation
                var trBrepRot = Entity.Body.GetTransformedBRep(false);
                if(trBrepRot != null && !trBrepRot.IsNull())
                {
                    var trBox = new Bnd_Box();
                    BRepBndLib.Add(trBrepRot, trBox);
                    if(!trBox.IsVoid())
                    {
                        _ScaleAction.Box = trBox;
                        _ScaleAction.Transformation = new Trsf();
                        _ScaleAction.SkewX = 0;
                        _ScaleAction.SkewY = 0;

                        var min = trBox.CornerMin();
                        var max = trBox.CornerMax();
                        _ScaleAction.RotationCenter = new Pnt((min.X + max.X) / 2, (min.Y + max.Y) / 2, 0);
                    }
                }
                return;
            }

            // === AABB MODE ===
            if(_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                // AABB and OBB differ in the frame of the box. AABB uses a world-aligned box
                // translated to the bounds minimum; OBB uses local ±radii carried by the body
                // transformation.
                _UpdateActionsForAABB();
                return;
            }

            // === OBB MODE ===
            _UpdateActionsForOBB();
        }

        /// <summary>
        /// OBB mode: box follows the shape's rotation.
        /// </summary>
        private void _UpdateActionsForOBB()
        {
            // Radii below 1e-9 leave the action as it is; the OBB scale preview returns for the
            // same case before dividing by them.
            double rx = _StartRadiusX, ry = _StartRadiusY;
            if(rx < 1e-9 || ry < 1e-9)
                return;

            // The box is symmetric about the local origin, so the body transformation centers it
            // on the spiral and turns it with the body. Radii 10 and 5 give a box from (−10,−5,0)
            // to (10,5,0).
            _ScaleAction.Box = new Bnd_Box(new Pnt(-rx, -ry, 0), new Pnt(rx, ry, 0));
            _ScaleAction.Transformation = Entity.Body.GetTransformation();
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;
        }

        /// <summary>
        /// AABB mode: uses Bnd_Box for interaction but applies axis-aligned result.
        /// </summary>
        private void _UpdateActionsForAABB()
        {
            // The bounds come from the transformed BRep, so they enclose the actual geometry
            // rather than the radius rectangle.
            var trBrep = Entity.Body.GetTransformedBRep(false);
            if(trBrep == null || trBrep.IsNull())
            {
                // No valid geometry → fall back to OBB
                _ScaleAction.BoxType = BoxScaleLiveAction.BoundingBoxType.OBB;
                // With no geometry the action's box type is switched to OBB and the OBB box is
                // used instead.
                _UpdateActionsForOBB();
                return;
            }

            // Compute TRUE AABB of transformed shape in world space
            var trBox = new Bnd_Box();
            BRepBndLib.Add(trBrep, trBox);
            // An empty box leaves the previous AABB start values and the action box in place.
            if(trBox.IsVoid())
                return;

            // Get fills the six bounds by reference, so the locals need initial values.
            double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
            trBox.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);

            _StartAabbMin = new Pnt(xmin, ymin, zmin);
            _StartAabbMax = new Pnt(xmax, ymax, zmax);
            // Only the X and Y extents are kept; the scale code ignores the Z span.
            _StartAabbW = xmax - xmin;
            _StartAabbH = ymax - ymin;

            // Box spans [0,0]-[W,H]; the transformation moves it to the world-space AABB minimum.
            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(_StartAabbW, _StartAabbH, 0));
            // Example: bounds from (2,3) to (12,8) give a 10 by 5 box at the origin, translated by
            // (2,3,zmin).
            _ScaleAction.Transformation = new Trsf(_StartAabbMin.ToVec());
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;
        }

        // =====================================================================
        // Mode/Type Change
        // =====================================================================
        private void _UpdateHintMessage()
        {
            // Picks the idle hint from the same mode and box type that _UpdateActions branches on;
            // rotate mode takes precedence over box type.
            if(_ScaleAction == null)
                return;

            if(_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
            {
                SetHintMessage(Strings.Hint_Rotate_BasicSkew);
            }
            else if(_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                // AABB scale mode: emphasise axis flip behaviour
                SetHintMessage(Strings.Hint_AABB_Scale_FlipShift2);
            }
            else
            {
                SetHintMessage(Strings.Hint_OBB_Scale_Shift);
            }
        }

        // =====================================================================
        // SCALE with AABB/OBB support
        // =====================================================================
        private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            // The flag is set before any work, so any _UpdateActions call during the drag returns
            // early and keeps the start values.
            _IsScaling = true;

            // --- AABB/OBB DISPATCH ---
            if(_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                _ProcessAABBScale(args);
                return;
            }

            // --- OBB mode ---
            _ProcessOBBScale(args);
        }

        /// <summary>
        /// OBB mode: scale behavior that preserves shape rotation.
        /// </summary>
        private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
        {
            SetHintMessage(Strings.Hint_OBB_Mode_Snap);

            // Radii below 1e-9 end the preview unchanged, because the scale factors below divide
            // by them.
            double rx = _StartRadiusX, ry = _StartRadiusY;
            if(rx < 1e-9 || ry < 1e-9)
                return;

            // Lock the axis reversal once per drag, from the arrow direction
            // of the first handle dragged.
            if(!_ScaleAxisReversed[8])
            {
                // Bit mask 1 marks the X axis as reversed, mask 2 the Y axis, and mask 8 records
                // that the choice is made for this drag. Later events reuse these bits even if
                // their direction differs.
                _ScaleAxisReversed[1] = args.Direction.X < 0;
                _ScaleAxisReversed[2] = args.Direction.Y < 0;
                // Z unchanged (1D spiral doesn't have a meaningful depth)
                _ScaleAxisReversed[8] = true; // mark as determined
            }

            // The reversal factor cancels a negative direction, so an outward drag from either
            // side gives a positive delta. Example: direction X = −1 with DeltaSum 4 sets bit 1
            // and gives actualDelta.X = 4·(−1)·(−1) = 4.
            var actualDelta = new XY(
                args.DeltaSum * args.Direction.X * ( _ScaleAxisReversed[1] ? -1 : 1),
                args.DeltaSum * args.Direction.Y * ( _ScaleAxisReversed[2] ? -1 : 1));

            var centerMode = args.MouseEventData.ModifierKeys.HasFlag(
                System.Windows.Input.ModifierKeys.Shift);

            // With Shift both sides move and the center stays, so the extent change is doubled:
            // DeltaSum 2 widens the box by 4.
            if(centerMode)
                actualDelta.Multiply(2);

            // --- Hard Snap: round total extent to grid step (Ctrl) ---
            if(args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Control))
            {
                // Snaps the total width or height to the grid, not the delta. Example: rx 10,
                // delta 4 and grid step 5 give a target of 24, which rounds to 25, so the delta
                // becomes 5. An axis with zero delta is not snapped.
                if(actualDelta.X != 0)
                {
                    var targetW = 2 * rx + actualDelta.X;
                    var snappedW = Maths.RoundToNearest(targetW, WorkspaceController.Workspace.GridStep);
                    actualDelta.X = snappedW - 2 * rx;
                }
                if(actualDelta.Y != 0)
                {
                    var targetH = 2 * ry + actualDelta.Y;
                    var snappedH = Maths.RoundToNearest(targetH, WorkspaceController.Workspace.GridStep);
                    actualDelta.Y = snappedH - 2 * ry;
                }
            }

            // The new semi-axis adds half of the extent change to the old radius: rx 10 with delta
            // 4 gives 12.
            double a1 = rx + actualDelta.X / 2.0;
            double b1 = ry + actualDelta.Y / 2.0;

            // Values smaller than 0.1 in size become ±0.1 with their sign kept, so crossing zero
            // still reads as a flip. Exactly zero has sign 0, so the next lines force it to 0.1.
            if(Math.Abs(a1) < 0.1) a1 = 0.1 * Math.Sign(a1);
            if(Math.Abs(b1) < 0.1) b1 = 0.1 * Math.Sign(b1);
            if(a1 == 0) a1 = 0.1;
            if(b1 == 0) b1 = 0.1;

            // The stored radii are magnitudes; the signs of a1 and b1 feed only the HUD flip text.
            var finalRx = Math.Abs(a1);
            var finalRy = Math.Abs(b1);

            // Without Shift the opposite edge stays fixed, so the center moves by half the delta
            // toward the dragged side, and the reversal bit restores the side. Direction X = −1
            // with delta 4 moves the center −2 along local X.
            double newCenterCompX = centerMode ? 0 :
                ( _ScaleAxisReversed[1] ? -actualDelta.X : actualDelta.X ) / 2.0;
            double newCenterCompY = centerMode ? 0 :
                ( _ScaleAxisReversed[2] ? -actualDelta.Y : actualDelta.Y ) / 2.0;

            // The offset is computed in the body's local axes and rotated into world space, so it
            // follows a turned spiral.
            var entityTrsf = new Trsf(Entity.Body.Rotation);
            var newCenterOffset = new Vec(newCenterCompX, newCenterCompY, 0).Transformed(entityTrsf);

            _PreviewRadiusX = finalRx;
            _PreviewRadiusY = finalRy;
            // Factors are relative to the drag's start radii and go to ScaleAll on finish; 12 over
            // 10 gives 1.2.
            _PreviewScaleX = finalRx / rx;
            _PreviewScaleY = finalRy / ry;
            _PreviewBodyPosition = _StartPosition.Translated(newCenterOffset);

            // The preview placement keeps the body's rotation and moves only the center. Both the
            // outline and the action box use it, so the handles follow the preview.
            var previewTrsf = new Trsf(Entity.Body.Rotation);
            previewTrsf.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());

            var localCorners = _GetLocalCorners(finalRx, finalRy);
            var worldCorners = new Pnt[4];
            for(int i = 0; i < 4; i++)
                worldCorners[i] = localCorners[i].Transformed(previewTrsf);

            _EnsurePreviewLines();
            _UpdatePreviewLines(worldCorners);

            // The action box is replaced on every event around the preview radii, so its handles
            // track the outline.
            _ScaleAction.Box = new Bnd_Box(new Pnt(-finalRx, -finalRy, 0), new Pnt(finalRx, finalRy, 0));
            _ScaleAction.Transformation = previewTrsf;
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;

            // --- HUD indicator: flag branching ---
            bool flipX = a1 < 0;
            bool flipY = b1 < 0;
            string flipIndicator = "";
            if(flipX && flipY)
                flipIndicator = " " + T("Common_FlipXY");
            else if(flipX)
                flipIndicator = " " + T("Common_FlipX");
            else if(flipY)
                flipIndicator = " " + T("Common_FlipY");

            // The HUD label is created on first use and kept until OnToolsStop; later previews
            // only change its text.
            if(_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue($"X: {finalRx:F2}  Y: {finalRy:F2}{flipIndicator}");
        }

        /// <summary>
        /// AABB mode scaling: scales the world-space corners about an anchor and
        /// solves the resulting ellipse; the box stays axis-aligned and may flip.
        /// </summary>
        private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
        {
            // Works in world space. The start rectangle becomes world corners, each corner is
            // scaled along world X and Y about an anchor, and an ellipse is fitted to the sheared
            // result. Scaling a rotated spiral this way can change its rotation as well as its
            // radii.
            SetHintMessage(Strings.Hint_AABB_Mode_FlipBasic);

            // --- Deferred Axis Reversal Binding (AABB mode) ---
            // Same lock-once-per-drag logic as OBB mode.
            if(!_ScaleAxisReversed[8])
            {
                // Uses the same once-per-drag lock and mask-8 flag as OBB scaling.
                _ScaleAxisReversed[1] = args.Direction.X < 0;
                _ScaleAxisReversed[2] = args.Direction.Y < 0;
                _ScaleAxisReversed[8] = true;
            }

            // --- Actual Delta (after axis reversal) ---
            var actualDelta = new XY(
                args.DeltaSum * args.Direction.X * ( _ScaleAxisReversed[1] ? -1 : 1),
                args.DeltaSum * args.Direction.Y * ( _ScaleAxisReversed[2] ? -1 : 1));

            // Center mode (Shift): scale equally on both sides from center
            bool centerMode = args.MouseEventData.ModifierKeys.HasFlag(
                System.Windows.Input.ModifierKeys.Shift);
            // Shift doubles the extent change, so each side moves by the raw delta.
            if(centerMode)
                actualDelta.Multiply(2);

            // --- New AABB Dimensions ---
            double newW = _StartAabbW + actualDelta.X;
            // A world extent goes negative when a side is dragged past the opposite side, and that
            // sign marks a flip below.
            double newH = _StartAabbH + actualDelta.Y;

            // --- Scale Factors ---
            double scaleX = Math.Abs(_StartAabbW) > 1e-9 ? newW / _StartAabbW : 1.0;
            // Zero-width bounds give a factor of 1 instead of dividing by zero. Example: width 20
            // dragged by −30 gives newW = −10 and scaleX = −0.5.
            double scaleY = Math.Abs(_StartAabbH) > 1e-9 ? newH / _StartAabbH : 1.0;

            // Factors smaller than 0.001 in size are raised to ±0.001 with their sign kept, and
            // exactly zero becomes 0.001. This stops the corners from collapsing onto the anchor.
            if(Math.Abs(scaleX) < 0.001)
                scaleX = 0.001 * Math.Sign(scaleX);

            if(Math.Abs(scaleY) < 0.001)
                scaleY = 0.001 * Math.Sign(scaleY);

            if(scaleX == 0) scaleX = 0.001;
            if(scaleY == 0) scaleY = 0.001;

            // --- Anchor ---
            double anchorX = centerMode ? ( _StartAabbMin.X + _StartAabbMax.X ) / 2.0 :
                             ( _ScaleAxisReversed[1] ? _StartAabbMax.X : _StartAabbMin.X );
            // The anchor is the line that stays fixed on each axis: the start minimum when
            // dragging forward, the maximum when reversed, and the center with Shift.
            double anchorY = centerMode ? ( _StartAabbMin.Y + _StartAabbMax.Y ) / 2.0 :
                             ( _ScaleAxisReversed[2] ? _StartAabbMax.Y : _StartAabbMin.Y );

            // === GET ACTUAL WORLD CORNERS ===
            var bodyTrsf = new Trsf(_StartRotation);
            // Built from the start rotation and position rather than the live body, so every event
            // scales the same baseline corners.
            bodyTrsf.SetTranslationPart(_StartPosition.ToVec());

            var localCorners = _GetLocalCorners(_StartRadiusX, _StartRadiusY);
            var worldCorners = new Pnt[4];
            for(int i = 0; i < 4; i++)
                worldCorners[i] = localCorners[i].Transformed(bodyTrsf);

            // === APPLY SCALE DIRECTLY ===
            var newCorners = new Pnt[4];
            for(int i = 0; i < 4; i++)
            {
                var corner = worldCorners[i];
                // Each corner moves away from the anchor by the factor. With anchor X 0, corner X
                // 10 and scaleX −0.5 the corner lands at −5, mirrored to the other side.
                double newCornerX = anchorX + ( corner.X - anchorX ) * scaleX;
                double newCornerY = anchorY + ( corner.Y - anchorY ) * scaleY;
                newCorners[i] = new Pnt(newCornerX, newCornerY, corner.Z);
            }

            // Corners 0 and 2 are diagonal, so their midpoint is the new center; Z keeps the start
            // height.
            var newCenter = new Pnt(
                ( newCorners[0].X + newCorners[2].X ) / 2.0,
                ( newCorners[0].Y + newCorners[2].Y ) / 2.0,
                _StartPosition.Z);

            // --- Solve Ellipse from Scaled Corners ---
            var vecAxis1 = new Vec2d(
                ( newCorners[1].X - newCorners[0].X ) / 2.0,
                ( newCorners[1].Y - newCorners[0].Y ) / 2.0);

            // Halves of edges 0→1 and 0→3 are conjugate semi-diameters of the ellipse inscribed in
            // the scaled parallelogram, which is the input the solver expects.
            var vecAxis2 = new Vec2d(
                ( newCorners[3].X - newCorners[0].X ) / 2.0,
                ( newCorners[3].Y - newCorners[0].Y ) / 2.0);

            _SolveEllipseFromConjugateDiameters(vecAxis1, vecAxis2,
                out var previewRx, out var previewRy, out var previewAngle);

            // Solved radii below 0.1 are raised to 0.1.
            if(previewRx < 0.1) previewRx = 0.1;
            if(previewRy < 0.1) previewRy = 0.1;

            // --- Store preview ---
            _PreviewRadiusX = previewRx;
            _PreviewRadiusY = previewRy;
            // ScaleAll gets ratios of solved to start radii. With start radii below 1e-9 the
            // factor is 1.
            _PreviewScaleX = _StartRadiusX > 1e-9 ? previewRx / _StartRadiusX : 1.0;
            _PreviewScaleY = _StartRadiusY > 1e-9 ? previewRy / _StartRadiusY : 1.0;
            // The angle is absolute about Z, so on finish it replaces the start rotation instead
            // of adding to it.
            _PreviewBodyRotation = new Quaternion(Dir.DZ.ToVec(), previewAngle);
            _PreviewBodyPosition = newCenter;

            _EnsurePreviewLines();
            _UpdatePreviewLines(newCorners);

            // A negative new AABB size indicates reflection on that axis.
            bool doFlipX = newW < 0;
            bool doFlipY = newH < 0;

            // ---- Box offset ----
            Vec boxOffset = new Vec();

            // The box minimum moves left by the delta when the min side is dragged (reversed) or
            // with Shift. Shift then halves that move: raw delta 2 becomes 4, the minimum moves −2
            // and the width grows by 4.
            if(_ScaleAxisReversed[1] || centerMode) boxOffset.X -= actualDelta.X;
            if(_ScaleAxisReversed[2] || centerMode) boxOffset.Y -= actualDelta.Y;

            if(centerMode)
                boxOffset.Scale(0.5);

            // Use absolute values to express the box size; flipping is expressed by the box location.
            var finalAabbWidth = Math.Max(Math.Abs(newW), 0.001);
            // The box size is kept positive and at least 0.001.
            var finalAabbHeight = Math.Max(Math.Abs(newH), 0.001);

            // On a flip the minimum moves by the negative extent so that a positive size can
            // describe the box. Min X 0 with newW −10 gives a box from −10 to 0.
            var finalAabbMin = _StartAabbMin.Translated(boxOffset);

            // ---- Flip offset: only move the Transformation, do not modify Width/Height ----
            if(doFlipX) finalAabbMin.X += newW;
            if(doFlipY) finalAabbMin.Y += newH;

            // The box stays world-aligned at the origin and is placed by pure translation, the
            // same form _UpdateActionsForAABB builds.
            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(finalAabbWidth, finalAabbHeight, 0));
            _ScaleAction.Transformation = new Trsf(finalAabbMin.ToVec());

            // --- HUD: flag branching ---
            string flipIndicator = "";
            if(doFlipX && doFlipY)
                flipIndicator = " " + T("Common_FlipXY");
            else if(doFlipX)
                flipIndicator = " " + T("Common_FlipX");
            else if(doFlipY)
                flipIndicator = " " + T("Common_FlipY");

            if(_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            // Shows the ellipse scale factors rather than the box factors. After a flip the
            // numbers stay positive, and the suffix reports the mirroring.
            _HudElements[0].SetValue($"Scale: {_PreviewScaleX:F2} x {_PreviewScaleY:F2}{flipIndicator}");
        }

        private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            // Cleared first so that the _UpdateActions call at the end is not skipped.
            _IsScaling = false;

            // ScaleAll is skipped when both factors are within 1e-9 of 1. OBB scaling leaves the
            // preview rotation null, so only AABB scaling rotates the body here.
            if(Math.Abs(_PreviewScaleX - 1.0) > 1e-9 || Math.Abs(_PreviewScaleY - 1.0) > 1e-9)
                Entity.ScaleAll(_PreviewScaleX, _PreviewScaleY);

            if(_PreviewBodyRotation.HasValue)
                Entity.Body.Rotation = _PreviewBodyRotation.Value;

            if(_PreviewBodyPosition.HasValue)
                Entity.Body.Position = _PreviewBodyPosition.Value;

            // All preview state goes back to neutral before reseeding, so a later finish cannot
            // apply a stale rotation or position.
            _PreviewBodyRotation = null;
            _RemovePreviewLines();
            _PreviewRadiusX = _PreviewRadiusY = 0;
            _PreviewScaleX = _PreviewScaleY = 1.0;
            _PreviewBodyPosition = null;

            // Commits only when the drag moved; the values above are written to the entity either
            // way.
            if(!args.DeltaSum.IsEqual(0, double.Epsilon))
                CommitChanges();

            _UpdateHintMessage();
            // Reseeds the box from the new radii and placement, which also clears the
            // axis-reversal lock for the next drag.
            _UpdateActions();
        }

        // =====================================================================
        // MOVE PREVIEW — AABB/OBB translation support
        // =====================================================================
        private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            // A move keeps the radii and rotation, and only the center is previewed.
            _IsMoving = true;

            SetHintMessage(Strings.Hint_DragInsideBBox_MoveSpiral);

            var deltaSum = args.DeltaSum;

            // Ctrl snaps the resulting center to the grid, not the delta. Example: grid step 10,
            // start X 3 and delta 14 give 17, which rounds to 20, so the delta becomes 17.
            if(args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Control))
            {
                var newCenterX = Maths.RoundToNearest(_StartPosition.X + deltaSum.X, WorkspaceController.Workspace.GridStep);
                var newCenterY = Maths.RoundToNearest(_StartPosition.Y + deltaSum.Y, WorkspaceController.Workspace.GridStep);
                deltaSum = new Vec(newCenterX - _StartPosition.X, newCenterY - _StartPosition.Y, 0);
            }

            // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
            var appliedDelta = deltaSum;
            _PreviewBodyPosition = _StartPosition.Translated(appliedDelta);

            var previewTrsf = new Trsf(Entity.Body.Rotation);
            previewTrsf.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());

            // The outline uses the start radii with the body's current rotation, which the move
            // does not change.
            var localCorners = _GetLocalCorners(_StartRadiusX, _StartRadiusY);
            var worldCorners = new Pnt[4];
            for(int i = 0; i < 4; i++)
                worldCorners[i] = localCorners[i].Transformed(previewTrsf);

            _EnsurePreviewLines();
            _UpdatePreviewLines(worldCorners);

            // --- AABB vs OBB: different Transformation semantics ---
            // OBB: Transformation = body transform (translation + rotation)
            // AABB: Transformation = translation to the moved world-space AABB minimum
            if(_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                // In AABB mode the world minimum captured at rest moves by the same delta, and the
                // box size is untouched.
                _ScaleAction.Transformation = new Trsf(_StartAabbMin.Translated(appliedDelta).ToVec());
            }
            else
            {
                // In OBB mode the box stays in local coordinates, and the whole body transform
                // carries it to the preview center.
                var previewTrsf2 = new Trsf(Entity.Body.Rotation);
                previewTrsf2.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());
                _ScaleAction.Transformation = previewTrsf2;
            }
        }

        private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            _IsMoving = false;

            if(_PreviewBodyPosition.HasValue)
                Entity.Body.Position = _PreviewBodyPosition.Value;

            _RemovePreviewLines();
            _PreviewBodyPosition = null;

            // Commits only when the delta differs from zero beyond 1e-10; the position is written
            // before this check.
            if(!args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
                CommitChanges();

            _UpdateActions();
        }

        // =====================================================================
        // ROTATE (works for both OBB and AABB)
        // =====================================================================
        private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            // Both the position and the rotation turn about the action's rotation center, so the
            // spiral orbits that point when it is off center.
            _IsRotating = true;

            var angle = args.DeltaSum;

            // Shift snaps to 15° steps. For example, 0.30 rad (≈17.2°) is 1.15 steps, which rounds
            // to one step, 15°.
            if(args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift))
            {
                var snapStep = 15.0 * ( Math.PI / 180.0 );
                angle = Math.Round(angle / snapStep) * snapStep;
            }

            var deltaTrsf = new Trsf();
            deltaTrsf.SetRotation(new Ax1(args.RotationCenter, Dir.DZ), angle);
            _PreviewBodyPosition = _StartPosition.Transformed(deltaTrsf);
            // The Z rotation is multiplied on the left of the start rotation, so the body turns
            // about the world Z axis.
            _PreviewBodyRotation = new Quaternion(Dir.DZ.ToVec(), angle).Multiplied(_StartRotation);

            // Rotated corners and their axis-aligned box for the preview
            var bodyTrsf = Entity.Body.GetTransformation();
            // Corners take the body transform and then the preview rotation. The action gets their
            // axis-aligned box with an identity transformation, the same form the rotate-mode
            // setup in _UpdateActions uses.
            var localCorners = _GetLocalCorners(_StartRadiusX, _StartRadiusY);
            var rotatedBox = new Bnd_Box();
            var rotatedCorners = new Pnt[4];
            for(int i = 0; i < 4; i++)
            {
                rotatedCorners[i] = localCorners[i].Transformed(bodyTrsf).Transformed(deltaTrsf);
                rotatedBox.Add(rotatedCorners[i]);
            }

            _EnsurePreviewLines();
            _UpdatePreviewLines(rotatedCorners);

            _ScaleAction.Box = rotatedBox;
            _ScaleAction.Transformation = new Trsf();

            if(_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            // The angle is shown in degrees with one decimal.
            _HudElements[0].SetValue($"{T("Common_Rotation")}: {angle * 180.0 / Math.PI:F1}°");
        }

        private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _IsRotating = false;

            if(_PreviewBodyPosition.HasValue)
                Entity.Body.Position = _PreviewBodyPosition.Value;

            if(_PreviewBodyRotation.HasValue)
                Entity.Body.Rotation = _PreviewBodyRotation.Value;

            _RemovePreviewLines();
            _PreviewBodyPosition = null;
            _PreviewBodyRotation = null;

            // Commits only for an angle beyond 1e-10; the position and rotation are written before
            // this check.
            if(!args.DeltaSum.IsEqual(0, 1e-10))
                CommitChanges();

            _UpdateActions();
        }

        // =====================================================================
        // SKEW / SHEAR (handles 4-7: edge midpoints)
        // =====================================================================
        private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            // Only the first event of a drag captures the baseline and creates the outline.
            // _ScaleAction_SkewFinished clears the flag, so the next drag captures again.
            if(!_IsSkewing)
            {
                _IsSkewing = true;
                _SkewHandleIndex = args.HandleIndex;

                // Store start corners in world space (with body transform applied)
                var bodyTrsf = Entity.Body.GetTransformation();
                var localCorners = _GetLocalCorners(_StartRadiusX, _StartRadiusY);
                _StartCorners = new Pnt[4];
                _StartBox = new Bnd_Box();
                for(int i = 0; i < 4; i++)
                {
                    // The corners are in world space and the box is their world bounds, so the
                    // shear runs along world X or Y.
                    _StartCorners[i] = localCorners[i].Transformed(bodyTrsf);
                    _StartBox.Add(_StartCorners[i]);
                }

                // Create OBB preview lines
                _SkewObbLines = new HintLine[4];
                for(int i = 0; i < 4; i++)
                {
                    _SkewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
                    {
                        Color = Colors.ActionBlue
                    };
                    Add(_SkewObbLines[i]);
                }
            }

            SetHintMessage(Strings.Hint_SkewSpiral);

            var angle = args.DeltaSum; // skew angle in radians

            // Shift: snap to 5° increments
            if(args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift))
            {
                // Shift snaps to 5° steps.
                var snapStep = 5.0 * (System.Math.PI / 180.0);
                angle = Math.Round(angle / snapStep) * snapStep;
            }

            // Negate drag angle for CCW-visual screen matching
            if(args.HandleIndex == 5 || args.HandleIndex == 6)
                angle = -angle;

            // Stored after snapping and the sign change, so the finish reproduces exactly the last
            // preview.
            _CurrentSkewAngle = angle;

            // Compute skewed corners for visual preview;
            // shear offset grows with distance from the anchored edge.
            var min = _StartBox.CornerMin();
            var max = _StartBox.CornerMax();
            // The shear offset is the distance from the reference edge times tan(angle). Example:
            // handle 4 with box Y from −5 to 5 at 45° leaves the corners at Y = 5 in place and
            // shifts the corners at Y = −5 by 10 along X.
            double tan = System.Math.Tan(angle);
            var skewedCorners = new Pnt[4];

            for(int i = 0; i < 4; i++)
            {
                var corner = _StartCorners[i];
                double newX = corner.X;
                double newY = corner.Y;

                // Handles 4 and 6 shear along X in proportion to height, and 5 and 7 along Y in
                // proportion to width. Any other index leaves the corners unchanged.
                switch(args.HandleIndex)
                {
                    case 4: // Top-Center; vary along dY = max.Y - corner.Y
                        newX = corner.X + (max.Y - corner.Y) * tan;
                        break;
                    case 5: // Right-Center; vary along dX = max.X - corner.X
                        newY = corner.Y + (max.X - corner.X) * tan;
                        break;
                    case 6: // Bottom-Center; vary along dY = corner.Y - min.Y
                        newX = corner.X + (corner.Y - min.Y) * tan;
                        break;
                    case 7: // Left-Center; vary along dX = corner.X - min.X
                        newY = corner.Y + (corner.X - min.X) * tan;
                        break;
                }

                // The preview corners are placed at Z = 0.
                skewedCorners[i] = new Pnt(newX, newY, 0);
            }

            // Update OBB preview lines
            for(int i = 0; i < 4; i++)
                _SkewObbLines[i].Set(skewedCorners[i], skewedCorners[(i + 1) % 4]);

            // Update BoxScaleLiveAction box to match skewed corners
            var modBox = new Bnd_Box();
            foreach(var c in skewedCorners)
                modBox.Add(c);
            // The action box becomes the world bounds of the sheared corners with an identity
            // transformation, so its handles enclose the sheared outline.
            _ScaleAction.Box = modBox;
            _ScaleAction.Transformation = new Trsf();
            _ScaleAction.SkewX = 0.0;
            _ScaleAction.SkewY = 0.0;

            if(_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue($"{T("Common_Shear")}: {angle * 180.0 / System.Math.PI:F1}°");
        }

        private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _IsSkewing = false;

            // Applies only when the drag moved and a preview captured start corners. The shear
            // itself uses the stored angle, not this delta.
            if(!args.DeltaSum.IsEqual(0, 1e-10) && _StartCorners != null)
            {
                _ApplySkewToSpiral(args.HandleIndex);
                CommitChanges();
            }

            // Start corners are dropped and the outline is removed, so the next skew preview
            // captures a new baseline.
            _StartCorners = null;
            _CleanupSkewLines();
            _UpdateActions();
        }

        /// <summary>
        /// Applies the shear: T2 shifts by (TopEdge - corner.Y) * tanθ,
        /// T3 by (RightEdge - corner.X) * tanθ, T4 by (corner.Y - BottomEdge) * tanθ,
        /// T1 by (corner.X - LeftEdge) * tanθ.
        /// </summary>
        private void _ApplySkewToSpiral(int handleIndex)
        {
            // Get skewed corners (same as _ScaleAction_SkewPreview).
            var min = _StartBox.CornerMin();
            // Rebuilds the sheared corners from the stored start corners, box and angle with the
            // same formulas as the preview, using the finished event's handle index.
            var max = _StartBox.CornerMax();
            double tan = System.Math.Tan(_CurrentSkewAngle);
            var skewedCorners = new Pnt[4];
            for(int i = 0; i < 4; i++)
            {
                var corner = _StartCorners[i];
                double newX = corner.X;
                double newY = corner.Y;

                switch(handleIndex)
                {
                    case 4: // Top-Center: dY = max.Y - corner.Y → vary X
                        newX = corner.X + (max.Y - corner.Y) * tan;
                        break;
                    case 5: // Right-Center: dX = max.X - corner.X → vary Y
                        newY = corner.Y + (max.X - corner.X) * tan;
                        break;
                    case 6: // Bottom-Center: dY = corner.Y - min.Y → vary X
                        newX = corner.X + (corner.Y - min.Y) * tan;
                        break;
                    case 7: // Left-Center: dX = corner.X - min.X → vary Y
                        newY = corner.Y + (corner.X - min.X) * tan;
                        break;
                }

                skewedCorners[i] = new Pnt(newX, newY, 0);
            }

            // Transform corners back to entity-local space
            var inversedBodyTrsf = Entity.Body.GetTransformation().Inverted();
            var localCorners = new Pnt[4];
            for(int i = 0; i < 4; i++)
                localCorners[i] = skewedCorners[i].Transformed(inversedBodyTrsf);

            // Compute new semi-axes from skewed corner midpoints
            var vecAxis1 = new Vec2d(
                (localCorners[1].X - localCorners[0].X) / 2.0,
                (localCorners[1].Y - localCorners[0].Y) / 2.0);

            // Halves of edges 0→1 and 0→3, as in the AABB scale, are the conjugate semi-diameters
            // of the sheared rectangle.
            var vecAxis2 = new Vec2d(
                (localCorners[3].X - localCorners[0].X) / 2.0,
                (localCorners[3].Y - localCorners[0].Y) / 2.0);

            // Solve for ellipse parameters from two conjugate diameters
            {
                var a = vecAxis1.SquareMagnitude();
                var b = vecAxis2.SquareMagnitude();
                var c = vecAxis1.Dot(vecAxis2);
                double maj, min2;
                double skewAngle;
                // The same conjugate-diameter solution as _SolveEllipseFromConjugateDiameters,
                // written inline. In the perpendicular branch the length of vecAxis1 becomes the X
                // radius and the length of vecAxis2 the Y radius, without comparing them.
                if(Math.Abs(c) < 1e-9)
                {
                    maj = vecAxis1.Magnitude();
                    min2 = vecAxis2.Magnitude();
                    skewAngle = Math.Atan2(vecAxis1.Y, vecAxis1.X);
                }
                else
                {
                    var sum = a + b;
                    var cross = Math.Abs(vecAxis1.Crossed(vecAxis2));
                    var disc = Math.Sqrt(Math.Max(0, sum * sum - 4 * cross * cross));
                    maj = Math.Sqrt((sum + disc) / 2);
                    min2 = Math.Sqrt(Math.Max(0, (sum - disc) / 2));
                    var theta = 0.5 * Math.Atan2(2 * c, a - b);
                    var majorDir = vecAxis1.Multiplied(Math.Cos(theta)).Added(vecAxis2.Multiplied(Math.Sin(theta)));
                    skewAngle = Math.Atan2(majorDir.Y, majorDir.X);
                }

                // Both fitted radii are raised to at least 0.1.
                if(maj < 0.1) maj = 0.1;
                if(min2 < 0.1) min2 = 0.1;

                var currentRot = Entity.Body.Rotation;
                var skewRot = new Quaternion(Dir.DZ.ToVec(), skewAngle);
                // The fitted angle is relative to the body frame, so it is composed with the
                // current rotation rather than replacing it.
                Entity.Body.Rotation = skewRot.Multiplied(currentRot);

                // The new center is the world midpoint of diagonal corners 0 and 2, at the start
                // Z.
                Entity.Body.Position = new Pnt((skewedCorners[0].X + skewedCorners[2].X) / 2.0,
                                                (skewedCorners[0].Y + skewedCorners[2].Y) / 2.0,
                                                _StartPosition.Z);

                // Scales by the ratio of fitted to start radii, after rotation and position are
                // set; start radii below 1e-9 give a factor of 1.
                double scaleX = _StartRadiusX > 1e-9 ? maj / _StartRadiusX : 1.0;
                double scaleY = _StartRadiusY > 1e-9 ? min2 / _StartRadiusY : 1.0;
                Entity.ScaleAll(scaleX, scaleY);
            }
        }

        /// <summary>
        /// A mode change refreshes the hint and reseeds the box in the new frame. The reseed is
        /// skipped while a drag is active.
        /// </summary>
        private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode)
        {
            _UpdateHintMessage();
            _UpdateActions();
        }

        /// <summary>
        /// A box-type change gets the same refresh as a mode change.
        /// </summary>
        private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType boxType)
        {
            _UpdateHintMessage();
            _UpdateActions();
        }

        /// <summary>
        /// Registers SpiralEditor through RegisterEditor; the new modifier hides an inherited
        /// Register member.
        /// </summary>
        [AutoRegister]
        internal static new void Register() => RegisterEditor<SpiralEditor>();
    }
}
