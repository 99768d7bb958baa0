/*
 * Edits a freehand curve's points and body pose through one box gizmo that can scale, move, rotate
 * and skew it. Starting the tools subscribes to shape changes and builds the gizmo. _UpdateActions
 * then snapshots the curve's local and world points and boxes, and places the gizmo as a
 * world-axis box, an oriented frame or a rotate box. Each drag's preview handlers work from that
 * snapshot and write pending points or poses into preview fields, drawn as blue hint lines. The
 * finished handlers apply those values, store the frame corners, commit, and re-snapshot. The _Is*
 * flags make _UpdateActions a no-op mid-drag, so the snapshot stays the fixed reference while the
 * drag runs.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public sealed class FreehandCurveEditor : Editor<FreehandCurve>
    {
        #region Fields

        /// <summary>
        /// Two lazily created label slots: slot 0 shows the size, rotation or skew readout, and
        /// slot 1 is filled only by _UpdateHud for the OBB height. Whoever clears them removes the
        /// labels and nulls the slots, so the next readout creates fresh labels.
        /// </summary>
        LabelHudElement[] _HudElements = new LabelHudElement[2];

        // Action used to transform the freehand curve points.
        private BoxScaleLiveAction _ScaleAction;
        // Per-axis flip tracking: index 1 = X, 2 = Y, 8 = processed-this-drag flag.
        private BitVector32 _ScaleAxisReversed;

        // Start snapshot (Local Space)
        private Pnt[] _StartLocalPoints;
        /// <summary>
        /// Axis-aligned box of the curve points in body-local coordinates. It is the fallback
        /// source for frame corners and the outline used by rotate and skew. _ResetSnapshots
        /// replaces it with an empty box.
        /// </summary>
        private Bnd_Box _StartLocalBox;

        // Start snapshot (World Space)
        private Pnt[] _StartWorldPoints;
        /// <summary>
        /// World-space box of the transformed points; rotate mode hands it to the gizmo unchanged.
        /// </summary>
        private Bnd_Box _StartWorldBox;
        // AABB corners captured once at drag start (world-space screen-aligned box).
        private Pnt _StartAabbMin;
        /// <summary>
        /// Used as the fixed edge when a scale drag started in the negative direction on that axis.
        /// </summary>
        private Pnt _StartAabbMax;
        /// <summary>
        /// Width and height are measured along world X and Y only; Z extent is ignored throughout
        /// AABB scaling.
        /// </summary>
        private double _StartAabbW;
        private double _StartAabbH;

        // Start snapshot
        private Pnt _StartPosition;
        /// <summary>
        /// Body pose at snapshot time, the base for move and rotate previews and for mapping stored
        /// frame corners into world space during AABB scaling.
        /// </summary>
        private Quaternion _StartRotation;

        /// <summary>
        /// While any of these is true, _UpdateActions returns at once, so shape-change
        /// notifications during a drag cannot overwrite the start snapshot.
        /// </summary>
        private bool _IsScaling = false;
        private bool _IsMoving = false;
        private bool _IsRotating = false;
        private bool _IsSkewing = false;

        /// <summary>
        /// Last previewed skew angle in radians, already sign-flipped for handles 5 and 6; only
        /// _ApplySkewTransform reads it.
        /// </summary>
        private double _CurrentSkewAngle = 0;
        /// <summary>
        /// World box of the four skew start corners; its min and max edges are the fixed lines the
        /// skew formulas shear about.
        /// </summary>
        private Bnd_Box _StartSkewBox;
        private Pnt[] _StartSkewCorners; // World corners of the local bounding box

        // Hint lines (4 edges of the skewed outline)
        private HintLine[] _SkewObbLines;
        /// <summary>
        /// Frame corners in body-local coordinates, in order around the quad: edge 0→1 is the width
        /// axis and edge 0→3 the height axis. The scale and skew handlers update it, and their
        /// finished handlers store it on the entity.
        /// </summary>
        private Pnt[] _CurrentObbCorners;
        /// <summary>
        /// Frame corners at snapshot time; OBB scaling always scales from these, not from the
        /// previous preview step.
        /// </summary>
        private Pnt[] _StartObbCorners;

        // Preview outline (world space) computed during drags.
        private Pnt[] _PreviewCorners;
        /// <summary>
        /// Lazily created outline for scale, move and rotate previews; skew uses _SkewObbLines
        /// instead.
        /// </summary>
        private HintLine[] _PreviewObbLines;
        /// <summary>
        /// Pending pose, applied to Entity.Body only by the move and rotate finished handlers.
        /// </summary>
        private Pnt? _PreviewBodyPosition;
        private Quaternion? _PreviewBodyRotation;
        /// <summary>
        /// Pending curve points in body-local coordinates, assigned to Entity.Points only by the
        /// scale and skew finished handlers.
        /// </summary>
        private Pnt[] _PreviewLocalPoints;
        /// <summary>
        /// Creates the four outline lines on the first call only; later calls reuse them, so each
        /// preview step just moves their endpoints.
        /// </summary>
        private void _EnsurePreviewLines()
        {
            if (_PreviewObbLines != null) return;
            _PreviewObbLines = new HintLine[4];
            for (int i = 0; i < 4; i++)
            {
                _PreviewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid) { Color = Colors.ActionBlue };
                Add(_PreviewObbLines[i]);
            }
        }
        private void _UpdatePreviewLines(Pnt[] corners)
        {
            if (_PreviewObbLines == null || corners == null) return;
            // Draws a closed quad: (i + 1) % 4 wraps corner 3 back to corner 0, so corners must
            // hold at least four points.
            for (int i = 0; i < 4; i++) _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
        }
        /// <summary>
        /// Also drops _PreviewCorners, so the skew finished handler sees no stale outline after a
        /// scale or move.
        /// </summary>
        private void _RemovePreviewLines()
        {
            if (_PreviewObbLines != null)
            {
                foreach (var l in _PreviewObbLines) if (l != null) Remove(l);
                _PreviewObbLines = null;
            }
            _PreviewCorners = null;
        }



        #endregion

        #region Overrides

        /// <summary>
        /// No setup happens here; the gizmo and the shape subscription are created when the tools
        /// start.
        /// </summary>
        protected override void OnStart()
        {
        }

        protected override void OnToolsStart()
        {
            // The handler checks the shape against Entity and ignores other shapes; OnToolsStop
            // removes the same handler.
            Shape.ShapeChanged += _Shape_ShapeChanged;
            _ShowActions();
        }

        protected override void OnToolsStop()
        {
            // HUD labels are removed and their slots nulled so the lazy checks in the preview
            // handlers create new ones next time.
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null!);

            _RemovePreviewLines();
            // Clearing every flag keeps a drag interrupted by tool stop from blocking
            // _UpdateActions after the next start.
            _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
            if (_SkewObbLines != null)
            {
                foreach (var l in _SkewObbLines) if (l != null) Remove(l);
                _SkewObbLines = null;
            }

            // All ten handlers attached in _ShowActions are detached before Stop, so the stopped
            // action no longer calls into this editor.
            if (_ScaleAction is not null)
            {
                _ScaleAction.Preview -= _ScaleAction_Preview;
                _ScaleAction.Finished -= _ScaleAction_Finished;
                _ScaleAction.MovePreview -= _ScaleAction_MovePreview;
                _ScaleAction.MoveFinished -= _ScaleAction_MoveFinished;
                _ScaleAction.RotatePreview -= _ScaleAction_RotatePreview;
                _ScaleAction.RotateFinished -= _ScaleAction_RotateFinished;
                _ScaleAction.SkewPreview -= _ScaleAction_SkewPreview;
                _ScaleAction.SkewFinished -= _ScaleAction_SkewFinished;
                _ScaleAction.ModeChanged -= _ScaleAction_ModeChanged;
                _ScaleAction.BoxTypeChanged -= _ScaleAction_BoxTypeChanged;
                _ScaleAction.Stop();
            }
            _ScaleAction = null;
            
            Shape.ShapeChanged -= _Shape_ShapeChanged;
        }

        /// <summary>
        /// With no gizmo yet (for instance the curve had fewer than two points), this tries to
        /// build one; otherwise it re-snapshots, which _UpdateActions skips mid-drag.
        /// </summary>
        private void _Shape_ShapeChanged(Shape shape)
        {
            if (shape == Entity)
            {
                if (_ScaleAction == null) _ShowActions();
                else _UpdateActions();
            }
        }

        #endregion

        #region Actions Management

        void _ShowActions()
        {
            // A curve needs a body and at least two points to get a gizmo. Otherwise actions stop
            // and the reference is dropped, so a later change with enough points builds a new one.
            if (Entity?.Body is null || Entity.Points is null || Entity.Points.Length < 2)
            {
                StopAllActions();
                _ScaleAction = null;
                return;
            }

            // The action is built and wired only once; repeat calls just re-snapshot through
            // _UpdateActions.
            if (_ScaleAction is null)
            {
                _ScaleAction = new BoxScaleLiveAction(true, Entity.Body);
                _ScaleAction.Preview += _ScaleAction_Preview;
                _ScaleAction.Finished += _ScaleAction_Finished;
                _ScaleAction.MovePreview += _ScaleAction_MovePreview;
                _ScaleAction.MoveFinished += _ScaleAction_MoveFinished;
                _ScaleAction.RotatePreview += _ScaleAction_RotatePreview;
                _ScaleAction.RotateFinished += _ScaleAction_RotateFinished;
                _ScaleAction.SkewPreview += _ScaleAction_SkewPreview;
                _ScaleAction.SkewFinished += _ScaleAction_SkewFinished;
                _ScaleAction.ModeChanged += _ScaleAction_ModeChanged;
                _ScaleAction.BoxTypeChanged += _ScaleAction_BoxTypeChanged;
                StartAction(_ScaleAction);
            }

            _UpdateActions();
        }

        private void _UpdateActions()
        {
            if (_ScaleAction is null || Entity.Points == null || Entity.Points.Length == 0) return;
            // Mid-drag the snapshot must stay fixed, because every preview computes from the start
            // state, not from the previous step.
            if (_IsScaling || _IsMoving || _IsRotating || _IsSkewing) return;

            _StartPosition = Entity.Body.Position;
            _StartRotation = Entity.Body.Rotation;
            // Lets the next scale drag capture its own direction signs.
            _ScaleAxisReversed[8] = false;

            // 1. Snapshot Local
            _StartLocalPoints = Entity.Points.ToArray();
            _StartLocalBox = new Bnd_Box();
            foreach (var p in _StartLocalPoints) _StartLocalBox.Add(p);
            // Frame corners are chosen in this order: the four stored on the entity, then the ones
            // kept from an earlier edit, then the local bounding rectangle. A new curve with
            // neither stored nor earlier corners gets its bounding rectangle.
            var framework = _ReadFrameworkCorners();
            if (framework != null) _CurrentObbCorners = framework;
            _StartObbCorners = _CurrentObbCorners ?? _GetObbCornersFromBox(_StartLocalBox);
            if (_CurrentObbCorners == null) _CurrentObbCorners = _StartObbCorners;

            // 2. Snapshot World
            var trsf = Entity.Body.GetTransformation();
            _StartWorldPoints = new Pnt[_StartLocalPoints.Length];
            _StartWorldBox = new Bnd_Box();
            for (int i = 0; i < _StartLocalPoints.Length; i++)
            {
                var wp = _StartLocalPoints[i].Transformed(trsf);
                _StartWorldPoints[i] = wp;
                _StartWorldBox.Add(wp);
            }

            var min = _StartWorldBox.CornerMin();
            var max = _StartWorldBox.CornerMax();
            _StartAabbMin = min;
            _StartAabbMax = max;
            _StartAabbW = max.X - min.X;
            _StartAabbH = max.Y - min.Y;

            // Rotate mode ignores the box type: the gizmo gets the world box with identity
            // placement, no skew, and a pivot at its XY centre. A box from (0,0) to (10,4) pivots
            // at (5,2,0).
            if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
            {
                _ScaleAction.Box = _StartWorldBox;
                _ScaleAction.Transformation = new Trsf();
                _ScaleAction.SkewX = 0;
                _ScaleAction.SkewY = 0;
                _ScaleAction.RotationCenter = new Pnt((min.X + max.X) / 2.0, (min.Y + max.Y) / 2.0, 0);
                return;
            }

            if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                _UpdateActionsForAABB();
            }
            else
            {
                _UpdateActionsForOBB();
            }
        }

        private void _UpdateActionsForOBB()
        {
            _UpdateActionsForOBB(_CurrentObbCorners ?? _GetObbCornersFromBox(_StartLocalBox), false);
        }

        /// <summary>
        /// Decomposes the frame parallelogram into angle, size and shear. Edge 0→1 sets the angle
        /// via Atan2; rotating both edges by minus that angle puts 0→1 on +X. The rotated 0→3 then
        /// yields the height and the horizontal shear offset. Corners (0,0), (4,0) and (1,2) give
        /// angle 0, width 4, height 2 and SkewX atan(1/2) ≈ 26.57°.
        /// </summary>
        private void _UpdateActionsForOBB(Pnt[] corners, bool usePreviewTransform)
        {
            var p0 = corners[0];
            var p1 = corners[1];
            var p3 = corners[3];

            var v01 = new Vec(p0, p1);
            var v03 = new Vec(p0, p3);

            double angle = Math.Atan2(v01.Y, v01.X);
            var v01Local = v01.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
            var v03Local = v03.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);

            double localW = v01Local.X;
            double localH = v03Local.Y;
            double localSkewX = v03Local.X;

            // A negative height means corner 3 lies clockwise from edge 0→1. The height is made
            // positive and a mirror is added to the gizmo transform.
            bool reflected = localH < 0;
            if (reflected) localH = -localH;

            // Sizes are floored at 0.001 so the gizmo box never collapses to a line or point.
            double w = Math.Max(Math.Abs(localW), 0.001);
            double h = Math.Max(localH, 0.001);

            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(w, h, 0));
            _ScaleAction.SkewX = Math.Atan(localSkewX / h);
            _ScaleAction.SkewY = 0;

            // Multiplied applies its argument first, so the gizmo frame is mirrored (in the ZOX
            // plane, negating Y) first, then rotated about Z by the edge angle, then moved to
            // corner 0.
            var gizmoTrsf = new Trsf();
            if (reflected) gizmoTrsf.SetMirror(Ax2.ZOX);
            var rot = new Trsf();
            rot.SetRotation(Ax1.OZ, angle);
            gizmoTrsf = rot.Multiplied(gizmoTrsf);
            var off = new Trsf();
            off.SetTranslation(p0.ToVec());
            gizmoTrsf = off.Multiplied(gizmoTrsf);

            Trsf bodyTrsf;
            // During a move preview the gizmo uses the body's rotation with the pending position,
            // so it follows a move not yet applied.
            if (usePreviewTransform && _PreviewBodyPosition != null)
            {
                bodyTrsf = new Trsf(Entity.Body.Rotation);
                bodyTrsf.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());
            }
            else
            {
                bodyTrsf = Entity.Body.GetTransformation();
            }

            // Only the move preview passes true and goes through SetBoxStateDuringDrag; the other
            // callers set Transformation directly.
            if (usePreviewTransform)
            {
                _ScaleAction.SetBoxStateDuringDrag(_ScaleAction.Box, bodyTrsf.Multiplied(gizmoTrsf), _ScaleAction.SkewX, _ScaleAction.SkewY);
            }
            else
            {
                _ScaleAction.Transformation = bodyTrsf.Multiplied(gizmoTrsf);
            }
        }

        /// <summary>
        /// World-axis mode: an unrotated, unskewed box sized to the snapshot's world extent,
        /// floored at 0.001, with its origin on the world minimum corner.
        /// </summary>
        private void _UpdateActionsForAABB()
        {
            double absW = Math.Max(Math.Abs(_StartAabbW), 0.001);
            double absH = Math.Max(Math.Abs(_StartAabbH), 0.001);

            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(absW, absH, 0));
            // Placement at the AABB min-corner.
            _ScaleAction.Transformation = new Trsf(_StartAabbMin.ToVec());
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;
        }

        /// <summary>
        /// Picks the hint by mode first, so rotate mode shows its hint whatever the box type.
        /// </summary>
        private void _UpdateHintMessage()
        {
            if (_ScaleAction is null) return;
            if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
            {
                SetHintMessage(Strings.Hint_Rotate_BasicCorners);
                return;
            }
            if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                SetHintMessage(Strings.Hint_AABB_Scale_Basic);
                return;
            }
            SetHintMessage(Strings.Hint_OBB_Scale_LocalSkew);
        }

        private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            // Set on every preview event; it is cleared only in _ScaleAction_Finished.
            _IsScaling = true;
            if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                _ProcessAABBScale(args);
            }
            else
            {
                _ProcessOBBScale(args);
            }
        }

        /// <summary>
        /// Start frame corners, or the local bounding rectangle when none were captured.
        /// </summary>
        private Pnt[] _GetStartLocalCorners()
        {
            return _StartObbCorners ?? _GetObbCornersFromBox(_StartLocalBox);
        }

        /// <summary>
        /// Scales the frame in body-local coordinates. It sizes the start edges, builds a signed
        /// size change from the drag, applies Shift and Ctrl, and picks an anchor. It then rescales
        /// the four corners about the anchor and maps the curve points by the same affine change.
        /// Nothing is written to the entity here; only the preview fields, the outline, the gizmo
        /// and the HUD change.
        /// </summary>
        private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
        {
            SetHintMessage(Strings.Hint_OBB_Mode_Snap);
            
            if (_StartLocalPoints == null) return;

            var startCorners = _GetStartLocalCorners();
            var p0 = startCorners[0];
            var p1 = startCorners[1];
            var p3 = startCorners[3];

            var u_edge = new Vec(p0, p1);
            var v_edge = new Vec(p0, p3);
            double w = u_edge.Magnitude();
            double h = v_edge.Magnitude();

            // Sign captured once per drag from the first drag direction.
            if (!_ScaleAxisReversed[8])
            {
                _ScaleAxisReversed[1] = args.Direction.X < 0;
                _ScaleAxisReversed[2] = args.Direction.Y < 0;
                _ScaleAxisReversed[8] = true;
            }
            var delta = new XY(
                args.DeltaSum * args.Direction.X * (_ScaleAxisReversed[1] ? -1 : 1),
                args.DeltaSum * args.Direction.Y * (_ScaleAxisReversed[2] ? -1 : 1));

            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
            {
                // Shift anchors at the centre below, so the delta is doubled to move each side by
                // the drag amount.
                delta.Multiply(2.0);
            }

            // Ctrl snaps the resulting edge length to the grid, not the delta: width 7.3, delta
            // 2.1 and grid 1 give 9.4, which rounds to 9, so delta becomes 1.7.
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                if (delta.X != 0) { double t = w + delta.X; t = Maths.RoundToNearest(t, WorkspaceController.Workspace.GridStep); delta.X = t - w; }
                if (delta.Y != 0) { double t = h + delta.Y; t = Maths.RoundToNearest(t, WorkspaceController.Workspace.GridStep); delta.Y = t - h; }
            }

            // Avoid zero sizes; negative sizes mirror the shape.
            double newW = w + delta.X;
            double newH = h + delta.Y;

            // Near-zero sizes keep their sign but grow to 0.001 (-0.0004 becomes -0.001).
            // Math.Sign(0) is 0, so an exact zero is caught by the next two lines and set to
            // 0.001.
            if (Math.Abs(newW) < 0.001) newW = 0.001 * Math.Sign(newW);
            if (Math.Abs(newH) < 0.001) newH = 0.001 * Math.Sign(newH);
            if (newW == 0) newW = 0.001;
            if (newH == 0) newH = 0.001;

            // A negative factor mirrors the frame across the anchor; an edge of length 1e-9 or
            // less keeps factor 1.
            var sx = w > 1e-9 ? newW / w : 1.0;
            var sy = h > 1e-9 ? newH / h : 1.0;

            // Default: anchor on the opposite edge.
            double anchorU, anchorV;

            // Anchors are in edge units: 0 is the edge through corner 0 and 1 the opposite edge.
            // Dragging toward +X fixes the u = 0 edge. An axis with zero direction anchors at 0.5,
            // but its delta is zero, so its factor stays 1.
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
            {
                anchorU = 0.5;
                anchorV = 0.5;
            }
            else
            {
                if (args.Direction.X > 0) anchorU = 0.0; else if (args.Direction.X < 0) anchorU = 1.0; else anchorU = 0.5;
                if (args.Direction.Y > 0) anchorV = 0.0; else if (args.Direction.Y < 0) anchorV = 1.0; else anchorV = 0.5;
            }

            Vec u = new Vec(p0, p1);
            Vec v = new Vec(p0, p3);
            // 2D determinant of the edge vectors; near zero means the frame has collapsed to a
            // line and the oblique coordinates below cannot be solved.
            double cross = u.X * v.Y - u.Y * v.X;

            Pnt pAnchor = p0.Translated(u.Multiplied(anchorU).Added(v.Multiplied(anchorV)));

            Pnt[] newCorners = new Pnt[4];
            // Degenerate case: scales along the normalised 0→1 direction and its perpendicular
            // instead of the collapsed edge pair.
            if (Math.Abs(cross) < 1e-10)
            {
                var uDir = u.Magnitude() > 1e-10 ? u.Normalized() : new Vec(1, 0, 0);
                var vDir = new Vec(-uDir.Y, uDir.X, 0);
                for (int i = 0; i < 4; i++)
                {
                    var rel = new Vec(pAnchor, startCorners[i]);
                    double localU = rel.Dot(uDir) * sx;
                    double localV = rel.Dot(vDir) * sy;
                    newCorners[i] = pAnchor.Translated(uDir.Multiplied(localU).Added(vDir.Multiplied(localV)));
                }
            }
            else
            {
                // Cramer's rule writes each corner as a·u + b·v from the anchor, then rebuilds it
                // with a·sx and b·sy. With u = (4,0) and v = (1,2), cross is 8, and offset (5,2)
                // gives a = (10 - 2)/8 = 1 and b = 8/8 = 1.
                for (int i = 0; i < 4; i++)
                {
                    var rel = new Vec(pAnchor, startCorners[i]);
                    double analyzedU = (rel.X * v.Y - rel.Y * v.X) / cross;
                    double analyzedV = (u.X * rel.Y - u.Y * rel.X) / cross;
                    Vec newLocal = u.Multiplied(analyzedU * sx).Added(v.Multiplied(analyzedV * sy));
                    newCorners[i] = pAnchor.Translated(newLocal);
                }
            }

            // Curve points follow the same affine change as the frame, computed from the start
            // points so repeated previews do not compound.
            var sourcePoints = _TransformPointsByCorners(startCorners, newCorners, _StartLocalPoints);
            _PreviewLocalPoints = sourcePoints;
            var worldTrsf = Entity.Body.GetTransformation();
            var worldCorners = new Pnt[4];
            for (int i = 0; i < 4; i++) worldCorners[i] = newCorners[i].Transformed(worldTrsf);

            _PreviewCorners = worldCorners;

            _EnsurePreviewLines();
            _UpdatePreviewLines(worldCorners);

            // Kept each step so the finished handler stores the last previewed frame.
            _CurrentObbCorners = newCorners;

            _UpdateActionsForOBB(newCorners, false);

            // The HUD shows the new edge lengths 0→1 and 0→3, which are always positive even when
            // the frame is mirrored.
            var uV = new Vec(newCorners[0], newCorners[1]);
            var vV = new Vec(newCorners[0], newCorners[3]);
            _UpdateHud(uV.Magnitude(), vV.Magnitude());
        }

        /// <summary>
        /// Maps points by the affine map that carries corner 0 and edges 0→1 and 0→3 of one quad
        /// onto those of another; corner 2 is not used. Null or empty input gives an empty array.
        /// </summary>
        private static Pnt[] _TransformPointsByCorners(Pnt[] fromCorners, Pnt[] toCorners, Pnt[] points)
        {
            if (points == null || points.Length == 0) return Array.Empty<Pnt>();

            var p0 = fromCorners[0];
            var p1 = fromCorners[1];
            var p3 = fromCorners[3];
            var q0 = toCorners[0];
            var q1 = toCorners[1];
            var q3 = toCorners[3];

            var u0 = new Vec(p0, p1);
            var v0 = new Vec(p0, p3);
            var u1 = new Vec(q0, q1);
            var v1 = new Vec(q0, q3);

            double det = u0.X * v0.Y - u0.Y * v0.X;
            var result = new Pnt[points.Length];

            // For a collapsed source frame the oblique coordinates are undefined. Points are
            // instead scaled along the normalised source edge and its perpendicular, by the ratio
            // of target to source edge components. A zero denominator is replaced by 1.
            if (Math.Abs(det) < 1e-12)
            {
                var uDir = u0.Magnitude() > 1e-12 ? u0.Normalized() : new Vec(1, 0, 0);
                var vDir = new Vec(-uDir.Y, uDir.X, 0);
                double su = u0.Dot(uDir);
                double sv = v0.Dot(vDir);
                if (Math.Abs(su) < 1e-12) su = 1.0;
                if (Math.Abs(sv) < 1e-12) sv = 1.0;
                double du = u1.Dot(uDir) / su;
                double dv = v1.Dot(vDir) / sv;

                for (int i = 0; i < points.Length; i++)
                {
                    var rel = new Vec(p0, points[i]);
                    double localU = rel.Dot(uDir) * du;
                    double localV = rel.Dot(vDir) * dv;
                    result[i] = q0.Translated(uDir.Multiplied(localU).Added(vDir.Multiplied(localV)));
                }
                return result;
            }

            for (int i = 0; i < points.Length; i++)
            {
                var rel = new Vec(p0, points[i]);
                // Cramer's rule gives the point's coordinates (a, b) on the source edges; the
                // point is rebuilt on the target edges from corner q0. For example, a = 0.5, b = 0
                // lands halfway along the target's 0→1 edge.
                double a = (rel.X * v0.Y - rel.Y * v0.X) / det;
                double b = (u0.X * rel.Y - u0.Y * rel.X) / det;
                Vec mapped = u1.Multiplied(a).Added(v1.Multiplied(b));
                result[i] = q0.Translated(mapped);
            }

            return result;
        }

        /// <summary>
        /// Scales in world XY about a fixed edge or the centre. It updates the gizmo box, the
        /// pending local points, the frame corners and the outline. The sign capture and Shift
        /// doubling match the OBB path, but there is no grid snapping.
        /// </summary>
        private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
        {
            SetHintMessage(Strings.Hint_AABB_Mode_Flip);
            // Sign captured once per drag from the first drag direction.
            if (!_ScaleAxisReversed[8])
            {
                _ScaleAxisReversed[1] = args.Direction.X < 0;
                _ScaleAxisReversed[2] = args.Direction.Y < 0;
                _ScaleAxisReversed[8] = true;
            }
            var delta = new XY(
                args.DeltaSum * args.Direction.X * (_ScaleAxisReversed[1] ? -1 : 1),
                args.DeltaSum * args.Direction.Y * (_ScaleAxisReversed[2] ? -1 : 1));

            bool isShift = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
            if (isShift)
            {
                delta.Multiply(2.0);
            }

            // These divisors keep their sign despite the names; only near-zero sizes are replaced,
            // to avoid dividing by zero.
            double absW = Math.Abs(_StartAabbW) < 1e-9 ? 1e-9 : _StartAabbW;
            double absH = Math.Abs(_StartAabbH) < 1e-9 ? 1e-9 : _StartAabbH;

            double newW = _StartAabbW + delta.X;
            double newH = _StartAabbH + delta.Y;

            // The box origin is the min corner. If the axis started negative, it moves back by
            // delta so the max edge stays put; with Shift it moves half that, keeping the centre.
            // For example, width 10 with a raw delta of 4 under Shift gives delta 8, width 18 and
            // a shift of -4: from 0..10 to -4..14.
            var translation = new Vec();
            if (delta.X != 0.0 && (_ScaleAxisReversed[1] || isShift)) translation.X -= delta.X;
            if (delta.Y != 0.0 && (_ScaleAxisReversed[2] || isShift)) translation.Y -= delta.Y;
            if (isShift) translation.Scale(0.5);

            // A negative size means the drag passed the fixed edge. The box keeps a positive size
            // of at least 0.001, and its origin shifts by the negative size. Width 10 dragged by
            // -14 gives newW -4, so the box spans -4 to 0.
            bool flippedX = newW < 0.0;
            bool flippedY = newH < 0.0;
            double magX = Math.Max(Math.Abs(newW), 0.001);
            double magY = Math.Max(Math.Abs(newH), 0.001);

            var startSize = _StartAabbMin.Translated(translation);
            if (flippedX) startSize = new Pnt(startSize.X + newW, startSize.Y, startSize.Z);
            if (flippedY) startSize = new Pnt(startSize.X, startSize.Y + newH, startSize.Z);

            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(magX, magY, 0));
            _ScaleAction.Transformation = new Trsf(startSize.ToVec());
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;

            // Local scale factors (relative to AABB size).
            double sx = newW / absW;
            double sy = newH / absH;

            // The pivot matches the fixed edge chosen above: max edge for a reversed axis, min
            // edge otherwise, centre with Shift.
            double originX = _ScaleAxisReversed[1] ? _StartAabbMax.X : _StartAabbMin.X;
            double originY = _ScaleAxisReversed[2] ? _StartAabbMax.Y : _StartAabbMin.Y;
            if (isShift)
            {
                originX = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
                originY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
            }

            // World points are scaled about the pivot with Z set to 0, then mapped back through
            // the inverse body transform so they are stored in local coordinates.
            Pnt[] worldPoints = new Pnt[_StartWorldPoints.Length];
            for (int i = 0; i < _StartWorldPoints.Length; i++)
            {
                var p0 = _StartWorldPoints[i];
                double px = originX + (p0.X - originX) * sx;
                double py = originY + (p0.Y - originY) * sy;
                worldPoints[i] = new Pnt(px, py, 0);
            }

            var invTrsf = Entity.Body.GetTransformation().Inverted();
            var newLocalPts = new Pnt[worldPoints.Length];
            for (int i = 0; i < worldPoints.Length; i++)
            {
                newLocalPts[i] = worldPoints[i].Transformed(invTrsf);
            }
            _PreviewLocalPoints = newLocalPts;

            // --- Update _CurrentObbCorners (AABB axis-aligned scale) ---
            var newCorners = new Pnt[4];
            // Stored frame corners go to world space with the start pose and are scaled like the
            // points. They are brought back with the current body transform; Z is kept here,
            // unlike the curve points.
            if (_StartObbCorners != null && _StartObbCorners.Length == 4)
            {
                var startTrsf = new Trsf(_StartRotation, _StartPosition.ToVec());
                for (int i = 0; i < 4; i++)
                {
                    var w = _StartObbCorners[i].Transformed(startTrsf);
                    double px = originX + (w.X - originX) * sx;
                    double py = originY + (w.Y - originY) * sy;
                    newCorners[i] = new Pnt(px, py, w.Z);
                }
                _CurrentObbCorners = new Pnt[4];
                for (int i = 0; i < 4; i++) _CurrentObbCorners[i] = newCorners[i].Transformed(invTrsf);
            }

            // AABB corners are already world-space screen-aligned; overlay via VO lines.
            _PreviewCorners = newCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(newCorners);

            // Localised suffix noting which axes are mirrored.
            string mirror = "";
            if (flippedX && flippedY)
                mirror = $" {Tr.T("Common_FlipXY")}";
            else if (flippedX)
                mirror = $" {Tr.T("Common_FlipX")}";
            else if (flippedY)
                mirror = $" {Tr.T("Common_FlipY")}";

            if (_HudElements[0] is null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }

            _HudElements[0].SetValue($"AABB: {magX:F2} x {magY:F2} mm{mirror}");
        }

        /// <summary>
        /// Applies the pending points and frame corners, then clears the flag before
        /// re-snapshotting. Otherwise _UpdateActions would return without rebuilding the gizmo. The
        /// points are written even for a zero drag; only the commit is skipped.
        /// </summary>
        private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            if (_PreviewLocalPoints != null)
                Entity.Points = _PreviewLocalPoints;
            _WriteFrameworkCorners(_CurrentObbCorners);

            _IsScaling = false;

            _RemovePreviewLines();
            _PreviewLocalPoints = null;

            if (!args.DeltaSum.IsEqual(0.0, 1e-6))
            {
                CommitChanges();
            }

            _ResetSnapshots();
            _UpdateActions();
        }

        /// <summary>
        /// The first event records the pose, so the angle is applied to the start pose, never
        /// accumulated. Shift snaps to 15° steps: 0.3 rad is 1.146 steps, which rounds to 1 step,
        /// 0.2618 rad.
        /// </summary>
        private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            if (!_IsRotating)
            {
                _IsRotating = true;
                _StartPosition = Entity.Body.Position;
                _StartRotation = Entity.Body.Rotation;
                if (_StartLocalPoints == null)
                    _StartLocalPoints = Entity.Points.ToArray();
            }

            SetHintMessage(Strings.Hint_DragCorners_Rotate15);
            double angle = args.DeltaSum;

            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
            {
                double snapStep = Math.PI / 12.0;
                angle = Math.Round(angle / snapStep) * snapStep;
            }

            var center = args.RotationCenter;
            _ScaleAction!.RotationCenter = center;
            var axis = new Ax1(center, Dir.DZ);

            var rotTrsf = new Trsf();
            rotTrsf.SetRotation(axis, angle);

            // The body rotates about the Z axis through the pivot: its position turns around the
            // pivot and its orientation is pre-multiplied by the same Z rotation.
            var newPos = _StartPosition.Transformed(rotTrsf);
            var deltaRot = new Quaternion(Dir.DZ.ToVec(), angle);
            var newRot = deltaRot.Multiplied(_StartRotation);

            _PreviewBodyPosition = newPos;
            _PreviewBodyRotation = newRot;

            var bodyTrsf = Entity.Body.GetTransformation();
            // The outline is the local bounding rectangle carried to world space by the current
            // body transform, then turned by the preview rotation; the body itself is unchanged
            // until the drag finishes.
            var lmin = _StartLocalBox.CornerMin();
            var lmax = _StartLocalBox.CornerMax();
            var localCorners = new Pnt[4];
            localCorners[0] = new Pnt(lmin.X, lmin.Y, 0);
            localCorners[1] = new Pnt(lmax.X, lmin.Y, 0);
            localCorners[2] = new Pnt(lmax.X, lmax.Y, 0);
            localCorners[3] = new Pnt(lmin.X, lmax.Y, 0);

            var rotCorners = new Pnt[4];
            var rotBox = new Bnd_Box();

            for (int i = 0; i < 4; i++)
            {
                var worldC = localCorners[i].Transformed(bodyTrsf);
                rotCorners[i] = worldC.Transformed(rotTrsf);
                rotBox.Add(rotCorners[i]);
            }

            _PreviewCorners = rotCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(rotCorners);

            double angleDeg = angle * 180.0 / Math.PI;
            if (_HudElements[0] is null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue("Rotation: " + angleDeg.ToInvariantString("F1") + "°");
        }

        /// <summary>
        /// Applies the pending pose, then commits only if the total angle is above 1e-6 rad before
        /// re-snapshotting.
        /// </summary>
        private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _IsRotating = false;
            if (_PreviewBodyPosition != null) Entity.Body.Position = _PreviewBodyPosition.Value;
            if (_PreviewBodyRotation != null) Entity.Body.Rotation = _PreviewBodyRotation.Value;
            _RemovePreviewLines();
            _PreviewBodyPosition = null;
            _PreviewBodyRotation = null;

            if (Math.Abs(args.DeltaSum) > 1e-6)
            {
                CommitChanges();
            }
            _ResetSnapshots();
            _UpdateActions();
        }

        /// <summary>
        /// Shears the curve in world space about an edge of the start box. The first event captures
        /// the world corners of the local bounding rectangle, their box, and four dedicated outline
        /// lines. Each event then shears those corners and every start world point, stores the
        /// points back in local form as pending, and resizes the gizmo to the sheared outline. It
        /// relies on the world points and local box from the last snapshot.
        /// </summary>
        private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            if (!_IsSkewing)
            {
                _IsSkewing = true;
                // Capture snapshots for shape skew
                // World space corners of the local bounding box
                var mouthBodyTrsf = Entity.Body.GetTransformation();
                var mlmin = _StartLocalBox.CornerMin();
                var mlmax = _StartLocalBox.CornerMax();
                _StartSkewCorners = new Pnt[4];
                _StartSkewCorners[0] = new Pnt(mlmin.X, mlmin.Y, 0).Transformed(mouthBodyTrsf);
                _StartSkewCorners[1] = new Pnt(mlmax.X, mlmin.Y, 0).Transformed(mouthBodyTrsf);
                _StartSkewCorners[2] = new Pnt(mlmax.X, mlmax.Y, 0).Transformed(mouthBodyTrsf);
                _StartSkewCorners[3] = new Pnt(mlmin.X, mlmax.Y, 0).Transformed(mouthBodyTrsf);
                _StartSkewBox = new Bnd_Box();
                for (int i = 0; i < 4; i++) _StartSkewBox.Add(_StartSkewCorners[i]);

                _SkewObbLines = new HintLine[4];
                for (int i = 0; i < 4; i++)
                {
                    _SkewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid) { Color = Colors.ActionBlue };
                    Add(_SkewObbLines[i]);
                }
            }

            SetHintMessage(Strings.Hint_DragMidpoints_Skew);
            double angle = args.DeltaSum;

            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
            {
                // Shift snaps the angle to 5° steps.
                double snapStep = 5.0 * (Math.PI / 180.0);
                angle = Math.Round(angle / snapStep) * snapStep;
            }
            
            // Handles 5 and 6 negate the angle so a drag in the same screen direction shears the
            // same way on opposite edges.
            if (args.HandleIndex == 5 || args.HandleIndex == 6) angle = -angle;

            _CurrentSkewAngle = angle;

            // Compute preview world corners analytically for Hint Lines
            var min = _StartSkewBox.CornerMin();
            var max = _StartSkewBox.CornerMax();
            double tanAngle = Math.Tan(angle);
            var skewedWorldCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                var p = _StartSkewCorners[i];
                double x = p.X, y = p.Y;
                // Each handle keeps one box edge fixed. Handle 4 fixes the top (y = max.Y), 5 the
                // right, 6 the bottom and 7 the left; other indices leave the corner as is. With
                // handle 4 at 45°, min.Y 0 and max.Y 10, (3,0) moves to (13,0) and (3,10) stays.
                switch (args.HandleIndex) {
                    case 4: x = p.X + (max.Y - p.Y) * tanAngle; break;
                    case 5: y = p.Y + (max.X - p.X) * tanAngle; break;
                    case 6: x = p.X + (p.Y - min.Y) * tanAngle; break;
                    case 7: y = p.Y + (p.X - min.X) * tanAngle; break;
                }
                skewedWorldCorners[i] = new Pnt(x, y, 0);
            }

            // Compute local points for the entire shape skew
            var bodyTrsfShape = Entity.Body.GetTransformation();
            var invBodyTrsfShape = bodyTrsfShape.Inverted();
            var skewedWorldPts = new Pnt[_StartWorldPoints.Length];
            for (int i = 0; i < _StartWorldPoints.Length; i++)
            {
                var wp = _StartWorldPoints[i];
                double x = wp.X, y = wp.Y;
                // Same shear as the outline above, applied to every start point; Z is dropped to 0
                // before mapping back to body-local coordinates.
                switch (args.HandleIndex) {
                    case 4: x = wp.X + (max.Y - wp.Y) * tanAngle; break;
                    case 5: y = wp.Y + (max.X - wp.X) * tanAngle; break;
                    case 6: x = wp.X + (wp.Y - min.Y) * tanAngle; break;
                    case 7: y = wp.Y + (wp.X - min.X) * tanAngle; break;
                }
                skewedWorldPts[i] = new Pnt(x, y, 0);
            }
            var skewedLocalPts = new Pnt[skewedWorldPts.Length];
            for (int i = 0; i < skewedWorldPts.Length; i++)
            {
                skewedLocalPts[i] = skewedWorldPts[i].Transformed(invBodyTrsfShape);
            }
            _PreviewLocalPoints = skewedLocalPts;

            _PreviewCorners = skewedWorldCorners;
            for (int i = 0; i < 4; i++)
            {
                _SkewObbLines[i].Set(skewedWorldCorners[i], skewedWorldCorners[(i + 1) % 4]);
            }

            // Update ScaleAction box bounding box to match AABB of the skewed shape
            var shapeBbox = new Bnd_Box();
            foreach (var p in skewedWorldCorners) shapeBbox.Add(p);

            // The gizmo shows the world box of the sheared outline with identity placement, so it
            // does not carry the shear itself.
            _ScaleAction!.Box = shapeBbox;
            _ScaleAction.Transformation = new Trsf();
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;

            if (_HudElements[0] is null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue($"Skew: {angle * 180.0 / Math.PI:F1}°");
        }

        /// <summary>
        /// If a preview produced points, it applies them, turns the sheared world outline into new
        /// local frame corners, stores them and always commits, even for a zero angle. It then
        /// removes both outlines, the HUD and the hint, and re-snapshots with the flag already
        /// cleared.
        /// </summary>
        private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _IsSkewing = false;
            if (_PreviewLocalPoints != null)
            {
                Entity.Points = _PreviewLocalPoints;
                if (_PreviewCorners != null)
                {
                    var inv = Entity.Body.GetTransformation().Inverted();
                    _CurrentObbCorners = new Pnt[4];
                    for (int i = 0; i < 4; i++) _CurrentObbCorners[i] = _PreviewCorners[i].Transformed(inv);
                }
                _WriteFrameworkCorners(_CurrentObbCorners);
                CommitChanges();
            }

            _RemovePreviewLines();
            _PreviewLocalPoints = null;
            _PreviewCorners = null;
            _StartSkewCorners = null;
            if (_SkewObbLines != null)
            {
                foreach (var l in _SkewObbLines) if (l != null) Remove(l);
                _SkewObbLines = null;
            }

            _HudElements.ForEach(Remove);
            _HudElements.Fill(null!);
            RemoveHintMessage();
            _UpdateActions();
        }

        /// <summary>
        /// Applies the last previewed angle straight to Entity.Points with the same edge formulas
        /// as the preview. It needs the skew box and start world points from a skew drag.
        /// </summary>
        private void _ApplySkewTransform(int handleIndex)
        {
            var min = _StartSkewBox.CornerMin();
            var max = _StartSkewBox.CornerMax();

            double tanAngle = Math.Tan(_CurrentSkewAngle);
            var skewedWorldPts = new Pnt[_StartWorldPoints.Length];
            for (int i = 0; i < _StartWorldPoints.Length; i++)
            {
                var p = _StartWorldPoints[i];
                double x = p.X, y = p.Y;
                switch (handleIndex) {
                    case 4: x = p.X + (max.Y - p.Y) * tanAngle; break;
                    case 5: y = p.Y + (max.X - p.X) * tanAngle; break;
                    case 6: x = p.X + (p.Y - min.Y) * tanAngle; break;
                    case 7: y = p.Y + (p.X - min.X) * tanAngle; break;
                }
                skewedWorldPts[i] = new Pnt(x, y, 0);
            }

            var bodyTrsf = Entity.Body.GetTransformation();
            var invTrsf = bodyTrsf.Inverted();
            var newLocalPts = new Pnt[skewedWorldPts.Length];
            for (int i = 0; i < skewedWorldPts.Length; i++)
            {
                newLocalPts[i] = skewedWorldPts[i].Transformed(invTrsf);
            }

            Entity.Points = newLocalPts;
        }

        /// <summary>
        /// Grid snapping rounds the resulting world position in AABB and OBB mode alike. Example:
        /// start 3.2, delta 4.5, grid 1 gives 7.7→8, so delta 4.8.
        /// </summary>
        private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            // _StartPosition comes from the snapshot taken before the drag, since _UpdateActions
            // is blocked while moving.
            _IsMoving = true;
            SetHintMessage(Strings.Hint_DragMoveSimple);
            var deltaSum = args.DeltaSum;

            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                double newX = _StartPosition.X + deltaSum.X;
                double newY = _StartPosition.Y + deltaSum.Y;
                newX = Maths.RoundToNearest(newX, WorkspaceController.Workspace.GridStep);
                newY = Maths.RoundToNearest(newY, WorkspaceController.Workspace.GridStep);

                deltaSum = new Vec(newX - _StartPosition.X, newY - _StartPosition.Y, 0);
            }

            // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
            var finalDelta = deltaSum;

            _PreviewBodyPosition = _StartPosition.Translated(finalDelta);
            // The preview pose keeps the current rotation and replaces only the translation.
            var trsf = new Trsf(Entity.Body.Rotation);
            trsf.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());

            // The outline uses the local bounding rectangle in AABB mode and the start frame
            // corners in OBB mode.
            var localUnitCorners = _ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB
                ? _GetObbCornersFromBox(_StartLocalBox)
                : _GetStartLocalCorners();

            var unitPreviewCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                unitPreviewCorners[i] = localUnitCorners[i].Transformed(trsf);
            }

            _PreviewCorners = unitPreviewCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(unitPreviewCorners);

            if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                // The world-axis gizmo only needs its min corner moved by the same delta.
                var previewAabbMin = _StartAabbMin.Translated(finalDelta);
                _ScaleAction.SetTransformationDuringDrag(new Trsf(previewAabbMin.ToVec()));
            }
            else
            {
                // Force gizmo rebuild so rotate handles stay aligned with preview position without being committed to shape.
                _UpdateActionsForOBB(_GetStartLocalCorners(), true);
            }
        }

        /// <summary>
        /// Applies the pending position and commits only for a non-zero delta, then re-snapshots
        /// with the flag cleared.
        /// </summary>
        private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            _IsMoving = false;
            if (_PreviewBodyPosition != null) Entity.Body.Position = _PreviewBodyPosition.Value;
            _RemovePreviewLines();
            _PreviewBodyPosition = null;

            if (!args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
            {
                CommitChanges();
            }
            _ResetSnapshots();
            _UpdateActions();
        }

        /// <summary>
        /// Clears the start points and boxes so the next _UpdateActions recaptures them. Frame
        /// corners are kept, so the oriented frame survives between drags.
        /// </summary>
        private void _ResetSnapshots()
        {
            _StartLocalPoints = null;
            _StartWorldPoints = null;
            _StartLocalBox = new Bnd_Box();
            _StartWorldBox = new Bnd_Box();
            
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null!);
            RemoveHintMessage();
        }

        /// <summary>
        /// Returns a copy only when exactly four corners are stored; any other count counts as
        /// none.
        /// </summary>
        private TELVIBEX.Occt.Pnt[] _ReadFrameworkCorners()
        {
            if (Entity?.FrameworkCorners == null || Entity.FrameworkCorners.Count != 4)
                return null;
            return Entity.FrameworkCorners.ToArray();
        }

        /// <summary>
        /// Null or wrong-length input clears the stored corners; otherwise a new collection is
        /// built from the array.
        /// </summary>
        private void _WriteFrameworkCorners(TELVIBEX.Occt.Pnt[] corners)
        {
            if (corners == null || corners.Length != 4)
            {
                Entity.FrameworkCorners = null;
                return;
            }
            Entity.FrameworkCorners = new System.Collections.ObjectModel.ObservableCollection<TELVIBEX.Occt.Pnt>(corners);
        }

        /// <summary>
        /// Rectangle in the box's XY range, counter-clockwise from the min corner, so edge 0→1 runs
        /// along +X and 0→3 along +Y. An empty box gives a fixed 10 by 10 square at the origin.
        /// </summary>
        private static TELVIBEX.Occt.Pnt[] _GetObbCornersFromBox(TELVIBEX.Occt.Bnd_Box box)
        {
            if (box.IsVoid())
                return new[] { new TELVIBEX.Occt.Pnt(0,0,0), new TELVIBEX.Occt.Pnt(10,0,0), new TELVIBEX.Occt.Pnt(10,10,0), new TELVIBEX.Occt.Pnt(0,10,0) };
            var a = box.CornerMin();
            var b = box.CornerMax();
            return new[]
            {
                new TELVIBEX.Occt.Pnt(a.X, a.Y, 0),
                new TELVIBEX.Occt.Pnt(b.X, a.Y, 0),
                new TELVIBEX.Occt.Pnt(b.X, b.Y, 0),
                new TELVIBEX.Occt.Pnt(a.X, b.Y, 0),
            };
        }


        /// <summary>
        /// The gizmo is re-placed for the new mode, because rotate mode uses the world box with a
        /// centred pivot instead of the AABB or OBB layout.
        /// </summary>
        private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode)
        {
            if (mode == BoxScaleLiveAction.OperationMode.Rotate)
                SetHintMessage(Strings.Hint_Rotate_Full);
            else
                RemoveHintMessage();
            _UpdateActions();
        }

        /// <summary>
        /// Switching between AABB and OBB re-places the gizmo from a fresh snapshot.
        /// </summary>
        private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType args)
        {
            _UpdateActions();
        }

        /// <summary>
        /// Creates both labels on demand; width and length use invariant two-decimal formatting.
        /// </summary>
        private void _UpdateHud(double w, double h)
        {
            if (_HudElements[0] is null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            if (_HudElements[1] is null)
            {
                _HudElements[1] = new LabelHudElement();
                Add(_HudElements[1]);
            }

            _HudElements[0].SetValue(Tr.T("Hud_W") + ": " + w.ToInvariantString("F2") + " mm");
            _HudElements[1].SetValue(Tr.T("Hud_L") + ": " + h.ToInvariantString("F2") + " mm");
        }

        /// <summary>
        /// Registers this editor type for freehand curves through RegisterEditor.
        /// </summary>
        [AutoRegister]
        internal static void Register()
        {
            RegisterEditor<FreehandCurveEditor>();
        }
        #endregion
    }
}
