/*
 * Lets the user edit an EllipticArc interactively through a single BoxScaleLiveAction handle box,
 * which offers scale (in OBB or AABB box mode), move, rotate and skew drags. When tools start, the
 * editor subscribes to the action's preview and finish events and to shape changes. Whenever no
 * drag is running, _UpdateActions snapshots the arc's geometry and body placement and lays the
 * handle box over the arc. During a drag the preview handlers draw blue outline lines and refit
 * the handle box; scale and move previews leave the entity alone, while rotate changes the body
 * live. Scale and skew finishes turn the resulting parallelogram into centre, radii and rotation
 * with a Rytz construction, then commit. The framework parallelogram, kept in body-local
 * coordinates as _CurrentObbCorners, is shared by the scale, move and skew paths.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using Input_Key = System.Windows.Input.Key;
using Input_ModifierKeys = System.Windows.Input.ModifierKeys;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public sealed class EllipticArcEditor : Editor<EllipticArc>
    {
        /// <summary>
        /// Up to two HUD labels, created lazily by the preview handlers on first use. Both are
        /// removed and nulled together when a drag finishes or tools stop, so a null slot means the
        /// label is not shown.
        /// </summary>
        private readonly LabelHudElement[] _HudElements = new LabelHudElement[2];

        /// <summary>
        /// The handle-box action of the tool session. It is created in _ShowActions, and its ten
        /// event subscriptions are undone in OnToolsStop before the reference is dropped.
        /// </summary>
        private BoxScaleLiveAction _ScaleAction = null;
        /// <summary>
        /// Framework parallelogram of the arc in body-local coordinates, taken from
        /// Entity.FrameworkCorners when that holds four points and otherwise derived by
        /// _GetDefaultObbCorners. Corners are ordered around the parallelogram, and the edges 0→1
        /// and 0→3 span it.
        /// </summary>
        private Pnt[] _CurrentObbCorners = null;
        /// <summary>
        /// Copy of the framework corners frozen at the first preview of a scale drag, so every
        /// preview of that drag scales from the same start instead of compounding.
        /// </summary>
        private Pnt[] _StartObbCorners = null;
        /// <summary>
        /// Four outline lines showing the previewed parallelogram during scale and move drags.
        /// </summary>
        private HintLine[] _PreviewObbLines = null;
        /// <summary>
        /// Result of the latest scale preview in body-local coordinates; _ScaleAction_Finished
        /// turns it into geometry and then clears it.
        /// </summary>
        private Pnt[] _PreviewObbCorners = null;
        /// <summary>
        /// Body position proposed by the move preview; it reaches the body only when the move
        /// finishes.
        /// </summary>
        private Pnt? _PreviewBodyPosition = null;
        private double _PreviewAabbNewW = 0;
        private double _PreviewAabbNewH = 0;
        private bool _PreviewAabbFlipX = false;
        private bool _PreviewAabbFlipY = false;

        /// <summary>
        /// Snapshot of the entity taken by _UpdateActions while no drag runs; rotate and skew drags
        /// re-take parts of it on their first event.
        /// </summary>
        private Pnt2d _StartCenter;
        private double _StartRadiusX;
        private double _StartRadiusY;
        private double _StartRotation;
        private double _StartStartAngle;
        private double _StartEndAngle;
        private double _StartSkewAngle;
        private double _StartSkewAngleY;
        private double _StartGeoWidth;
        private double _StartGeoHeight;
        /// <summary>
        /// Body placement at snapshot time; move and rotate previews work from it, so repeated
        /// preview events do not accumulate.
        /// </summary>
        private Pnt _StartBodyPosition;
        private Quaternion _StartBodyRotation;
        private double _StartMinX, _StartMaxX, _StartMinY, _StartMaxY, _StartWidth, _StartHeight;
        private double _StartCenterX, _StartCenterY;
        private double _CenterU, _CenterV;
        private double _StartAabbW, _StartAabbH;
        private Pnt _StartAabbMin, _StartAabbMax, _StartAabbCenter;

        /// <summary>
        /// Drag flags. While any of them is set, _UpdateActions leaves the snapshot and handle box
        /// alone, so shape changes raised in mid-drag cannot reset the drag's start state. Each
        /// finish handler clears its flag before it calls _UpdateActions.
        /// </summary>
        private bool _IsScaling = false;
        private bool _IsMoving = false;
        private bool _IsRotating = false;
        private bool _IsSkewing = false;
        /// <summary>
        /// Direction of the grabbed handle, captured from the first preview of a scale drag and
        /// reset to zero by _UpdateActions. Its signs make a positive DeltaSum grow the box
        /// whichever side is dragged.
        /// </summary>
        private double _DirX;
        private double _DirY;
        private double _AnchorX;
        private double _AnchorY;

        /// <summary>
        /// World-space parallelogram and its bounding box, captured at the start of a skew drag;
        /// both the skew preview and _ApplySkewTransform shear these same start corners.
        /// </summary>
        private Bnd_Box _StartBox = null;
        private Pnt[] _StartCorners = null;
        /// <summary>
        /// Last skew angle shown in preview, already snapped and sign-adjusted; it is reused when
        /// the skew is committed.
        /// </summary>
        private double _CurrentSkewAngle = 0;
        /// <summary>
        /// Handle that began the skew drag: 4 to 7 select the shear rule, and it is set to -1 after
        /// the drag ends.
        /// </summary>
        private int _SkewHandleIndex;
        /// <summary>
        /// Outline lines of the sheared parallelogram while a skew drag runs.
        /// </summary>
        private HintLine[] _SkewObbLines = null;

        /// <summary>
        /// Turns a start/end parameter pair into an increasing range for a trimmed curve. An end
        /// below the start gains one full turn, and equal values become a full ellipse; for
        /// example, start 5.5 and end 1.0 give 5.5 to about 7.28. It returns false when either
        /// input is NaN or infinite, leaving the outputs equal to the inputs.
        /// </summary>
        internal static bool TryNormalizeBoundsParameterRange(double start, double end, out double normalizedStart, out double normalizedEnd)
        {
            normalizedStart = start;
            normalizedEnd = end;

            if (!double.IsFinite(start) || !double.IsFinite(end))
                return false;

            if (normalizedEnd < normalizedStart)
                normalizedEnd += Math.PI * 2;

            if (normalizedEnd == normalizedStart)
                normalizedEnd += Math.PI * 2;

            // With very large values, adding 2π can be lost to rounding and leave the end equal to
            // the start; this check rejects that case as well as a non-finite sum.
            return double.IsFinite(normalizedEnd) && normalizedEnd > normalizedStart;
        }

        /// <summary>
        /// Opens the arc's property panel when the editor starts; the handle box is set up
        /// separately in OnToolsStart.
        /// </summary>
        protected override void OnStart()
        {
            CreatePanel<EllipseArcPropertyPanel>(Entity, Panels.PropertyPanelSortingKey.Shapes);
        }

        /// <summary>
        /// Subscribes to shape changes before showing the handle box, so later edits of the arc,
        /// from the panel or elsewhere, refresh it.
        /// </summary>
        protected override void OnToolsStart()
        {
            Shape.ShapeChanged += _Shape_ShapeChanged;
            _ShowActions();
        }

        /// <summary>
        /// Tears down everything the tool session created: HUD labels, preview and skew lines, drag
        /// flags, the action's event handlers and the shape-change subscription. The handlers are
        /// removed before the reference is dropped, so the action no longer calls back into this
        /// editor.
        /// </summary>
        protected override void OnToolsStop()
        {
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            _RemovePreviewLines();
            // Clearing the flags lets the next session's _UpdateActions take a fresh snapshot.
            _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
            if (_SkewObbLines != null)
            {
                foreach (var l in _SkewObbLines)
                    if (l != null) Remove(l);
                _SkewObbLines = null;
            }
            if (_ScaleAction != null)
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
        /// Ignores changes to other shapes. For this arc it re-snapshots and re-lays the handle
        /// box, which _UpdateActions skips while a drag is in progress.
        /// </summary>
        private void _Shape_ShapeChanged(Shape shape)
        {
            if (shape == Entity)
                _UpdateActions();
        }

        /// <summary>
        /// Computes the axis-aligned 2D bounds of the arc in body-local coordinates, before skew
        /// and before the body transformation. Radii go through RenderingRadius, and the angles are
        /// degrees converted to radians. The method builds an OCCT ellipse, trims it to the arc and
        /// bounds it with BndLib_Add2dCurve; if the angles are not finite, all four outputs are
        /// zero.
        /// </summary>
        private void _CalculateEllipticArcBounds(out double minX, out double maxX, out double minY, out double maxY)
        {
            var box = new Bnd_Box2d();

            double rx = EllipticArc.RenderingRadius(Entity.RadiusX);
            double ry = EllipticArc.RenderingRadius(Entity.RadiusY);
            double rot = Entity.Rotation.ToRad();
            double sa = Entity.StartAngle.ToRad();
            double ea = Entity.EndAngle.ToRad();

            // Swapping the ends turns a clockwise sweep into the counter-clockwise one the trimmed
            // curve follows, covering the same points.
            if (Entity.IsClockwise)
                (sa, ea) = (ea, sa);

            Geom2d_Ellipse ellipse;
            double adjSa, adjEa;
            // The ellipse is built in place: its center is the entity's and its axis is turned by
            // the rotation (a Trsf2d's SetTranslation would replace, not follow, its SetRotation).
            var center = new Pnt2d(Entity.Center.X, Entity.Center.Y);

            // Geom2d_Ellipse takes the major radius first, so when ry is larger the radii are
            // exchanged and the major axis is turned a quarter turn.
            if (rx >= ry)
            {
                ellipse = new Geom2d_Ellipse(new Ax2d(center, new Dir2d(Math.Cos(rot), Math.Sin(rot))), rx, ry);
                adjSa = sa;
                adjEa = ea;
            }
            else
            {
                // The major axis runs along (−sin, cos), the entity's Y axis. A point at angle θ
                // in the entity's frame sits at parameter θ − π/2 here; for example, θ = 90°, the
                // tip of the entity's Y axis, becomes parameter 0, the end of the new major axis.
                ellipse = new Geom2d_Ellipse(new Ax2d(center, new Dir2d(-Math.Sin(rot), Math.Cos(rot))), ry, rx);
                double rotOffset = -Math.PI / 2;
                adjSa = sa + rotOffset;
                adjEa = ea + rotOffset;
            }

            // Unusable angles yield zero bounds instead of reaching the trimmed-curve constructor.
            if (!TryNormalizeBoundsParameterRange(adjSa, adjEa, out adjSa, out adjEa))
            {
                minX = minY = maxX = maxY = 0;
                return;
            }

            var arc = new Geom2d_TrimmedCurve(ellipse, adjSa, adjEa);


            // Passing the trimmed curve's own parameter range makes the box cover just the arc,
            // not the whole ellipse.
            BndLib_Add2dCurve.Add(arc, arc.FirstParameter(), arc.LastParameter(), 0, box);
            
            // The outputs are zeroed first because Get fills them by reference.
            minX = minY = maxX = maxY = 0;
            box.Get(ref minX, ref minY, ref maxX, ref maxY);
        }

        /// <summary>
        /// Returns the four corners of the arc's bounds in body-local coordinates, sheared when
        /// either skew angle exceeds 1e-5. Each corner (x, y) becomes (x + y·tan SkewAngle, y +
        /// x·tan SkewAngleY); skew angles are used as radians directly, unlike the degree-valued
        /// angles above. The rotate paths move these corners by the body placement to size the
        /// rotate handle box.
        /// </summary>
        private Pnt[] _GetEllipticArcCorners()
        {
            _CalculateEllipticArcBounds(out var minX, out var maxX, out var minY, out var maxY);

            if (Math.Abs(Entity.SkewAngle) > 1e-5 || Math.Abs(Entity.SkewAngleY) > 1e-5)
            {
                double tanX = Math.Tan(Entity.SkewAngle);
                double tanY = Math.Tan(Entity.SkewAngleY);
                // Example: bounds 0..4 by 0..2 with tan SkewAngle 0.5 and no Y skew turn corner 3,
                // (0, 2), into (1, 2), so the result is a parallelogram rather than a box.
                return new[]
                {
                    new Pnt(minX + minY * tanX, minY + minX * tanY, 0),
                    new Pnt(maxX + minY * tanX, minY + maxX * tanY, 0),
                    new Pnt(maxX + maxY * tanX, maxY + maxX * tanY, 0),
                    new Pnt(minX + maxY * tanX, maxY + minX * tanY, 0)
                };
            }

            return new[]
            {
                new Pnt(minX, minY, 0),
                new Pnt(maxX, minY, 0),
                new Pnt(maxX, maxY, 0),
                new Pnt(minX, maxY, 0)
            };
        }

        /// <summary>
        /// Creates and starts the handle-box action once per tool session, then lays it out.
        /// Without a body there is nothing to place the box on, so all actions stop and the
        /// reference is cleared.
        /// </summary>
        private void _ShowActions()
        {
            if (Entity?.Body == null)
            {
                StopAllActions();
                _ScaleAction = null;
                return;
            }

            if (_ScaleAction == null)
            {
                _ScaleAction = new BoxScaleLiveAction(true, Entity.Body);
                // Skew handles are offered only for arcs whose radii differ;
                // _ScaleAction_SkewPreview also returns early for equal radii.
                _ScaleAction.SkewEnabled = !Entity.EqualRadius;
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
                // The hint depends on the action's mode and box type, so it is set after the
                // action exists.
                _UpdateHintMessage();
                StartAction(_ScaleAction);
            }
            _UpdateActions();
        }

        /// <summary>
        /// Refreshes the handle box from the entity. It syncs SkewEnabled and, when no drag runs,
        /// records the start snapshot: geometry, body placement, arc bounds and their centre. It
        /// then resets the drag direction, picks the framework corners and lays the box out for
        /// rotate, AABB or OBB mode, in that order of priority.
        /// </summary>
        private void _UpdateActions()
        {
            if (_ScaleAction == null) return;

            _ScaleAction.SkewEnabled = !Entity.EqualRadius;

            if (!_IsScaling && !_IsMoving && !_IsRotating && !_IsSkewing)
            {
                _StartCenter = Entity.Center;
                _StartRadiusX = Entity.RadiusX;
                _StartRadiusY = Entity.RadiusY;
                _StartRotation = Entity.Rotation;
                _StartStartAngle = Entity.StartAngle;
                _StartEndAngle = Entity.EndAngle;
                _StartSkewAngle = Entity.SkewAngle;
                _StartSkewAngleY = Entity.SkewAngleY;
                _StartBodyPosition = Entity.Body.Position;
                _StartBodyRotation = Entity.Body.Rotation;

                // Zero marks the direction as not yet captured for the next scale drag.
                _DirX = 0;
                _DirY = 0;

                // The bounds are body-local and unskewed, from _CalculateEllipticArcBounds.
                _CalculateEllipticArcBounds(out double scMinX, out double scMaxX, out double scMinY, out double scMaxY);
                _StartMinX = scMinX;
                _StartMaxX = scMaxX;
                _StartMinY = scMinY;
                _StartMaxY = scMaxY;
                _StartWidth = _StartMaxX - _StartMinX;
                _StartHeight = _StartMaxY - _StartMinY;
                _StartCenterX = (_StartMinX + _StartMaxX) / 2.0;
                _StartCenterY = (_StartMinY + _StartMaxY) / 2.0;

                _StartGeoWidth = _StartWidth;
                _StartGeoHeight = _StartHeight;

                // Relative position of the centre inside the bounds: bounds 0..10 with centre x =
                // 4 give 0.4. A width at or under 1e-9 falls back to the middle, 0.5, instead of
                // dividing by almost zero.
                if (Math.Abs(_StartWidth) > 1e-9)
                    _CenterU = (_StartCenter.X - _StartMinX) / _StartWidth;
                else
                    _CenterU = 0.5;
                if (Math.Abs(_StartHeight) > 1e-9)
                    _CenterV = (_StartCenter.Y - _StartMinY) / _StartHeight;
                else
                    _CenterV = 0.5;

                // Stored framework corners are used only when exactly four are present; anything
                // else falls back to corners computed from the radii.
                if (Entity.FrameworkCorners != null && Entity.FrameworkCorners.Count == 4)
                    _CurrentObbCorners = Entity.FrameworkCorners.ToArray();
                else
                    _CurrentObbCorners = _GetDefaultObbCorners();

                // Rotate mode takes precedence over the box type and returns before the scale
                // layouts.
                if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
                {
                    _UpdateActionsForRotate();
                    return;
                }

                if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
                    _UpdateActionsForAABB();
                else
                    _UpdateActionsForOBB();
            }
        }

        /// <summary>
        /// Builds the framework parallelogram in body-local coordinates from the entity alone. The
        /// four (±rx, ±ry) corners are rotated by Rotation (degrees), sheared (x += y·tan
        /// SkewAngle, y += x·tan SkewAngleY) and moved to Center. For example, rx = 2, ry = 1,
        /// rotation 90° and no skew turn corner (−2, −1) into (1, −2) relative to the centre. The
        /// corner order is counter-clockwise, matching the 0→1 / 0→3 edge convention.
        /// </summary>
        private Pnt[] _GetDefaultObbCorners()
        {
            double rx = EllipticArc.RenderingRadius(Entity.RadiusX);
            double ry = EllipticArc.RenderingRadius(Entity.RadiusY);
            double r = Entity.Rotation.ToRad();

            double cx = Entity.Center.X;
            double cy = Entity.Center.Y;

            double tanSkewX = Math.Tan(Entity.SkewAngle);
            double tanSkewY = Math.Tan(Entity.SkewAngleY);

            double cosR = Math.Cos(r);
            double sinR = Math.Sin(r);

            (double, double)[] localCorners = new[] { (-rx, -ry), (rx, -ry), (rx, ry), (-rx, ry) };
            Pnt[] corners = new Pnt[4];

            for (int i = 0; i < 4; i++)
            {
                double rawLx = localCorners[i].Item1 * cosR - localCorners[i].Item2 * sinR;
                double rawLy = localCorners[i].Item1 * sinR + localCorners[i].Item2 * cosR;
                double skewedLx = rawLx + rawLy * tanSkewX;
                double skewedLy = rawLy + rawLx * tanSkewY;
                corners[i] = new Pnt(cx + skewedLx, cy + skewedLy, 0);
            }
            return corners;
        }

        /// <summary>
        /// Lays the handle box over the framework parallelogram. Edge 0→1 gives the box rotation,
        /// and rotating both edges back by it yields the width (u.X), the height (v.Y) and the
        /// shear offset (v.X), which becomes SkewX = atan(shear / height). For example, p0 (0,0),
        /// p1 (0,4) and p3 (−2,0) give rotation 90°, width 4, height 2 and shear 0.
        /// </summary>
        private void _UpdateActionsForOBB()
        {
            var currentObbCorners = _CurrentObbCorners ?? _GetDefaultObbCorners();

            var p0 = currentObbCorners[0];
            var p1 = currentObbCorners[1];
            var p3 = currentObbCorners[3];

            var v_p1_p0 = new Vec(p0, p1);
            var v_p3_p0 = new Vec(p0, p3);

            double rot = Math.Atan2(v_p1_p0.Y, v_p1_p0.X);

            var u_local = v_p1_p0.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -rot);
            var v_local = v_p3_p0.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -rot);

            double newW = u_local.X;
            double newH = v_local.Y;
            double skew = v_local.X;

            // A negative height means edge 0→3 turns clockwise from 0→1. It is made positive, and
            // a mirror across the XZ plane (y → −y) restores the orientation.
            bool isFlipped = newH < 0;
            if (isFlipped)
            {
                newH = -newH;
            }

            double ux = EllipticArc.RenderingRadius(Math.Abs(newW));
            double uy = EllipticArc.RenderingRadius(newH);

            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(ux, uy, 0));
            _ScaleAction.SkewX = Math.Atan(skew / uy);
            _ScaleAction.SkewY = 0;

            var mirror = new Trsf();
            if (isFlipped)
            {
                mirror.SetMirror(Ax2.ZOX);
            }

            var rotation = new Trsf();
            rotation.SetRotation(Ax1.OZ, rot);
            // Multiplied composes so that the right-hand transformation acts first. The mirror
            // therefore applies in the box's own frame, then the rotation, then the move to p0.
            mirror = rotation.Multiplied(mirror);

            var translation = new Trsf();
            translation.SetTranslation(p0.ToVec());
            mirror = translation.Multiplied(mirror);

            // The corners are body-local, so the body transformation is applied last to bring the
            // box into world space.
            _ScaleAction.Transformation = Entity.Body.GetTransformation().Multiplied(mirror);
        }

        /// <summary>
        /// Lays out an axis-aligned handle box around the arc's transformed shape, building the
        /// shape first if it has none. The box is a W×H box placed by a pure translation to the
        /// shape's minimum corner. Its extent and corners are kept as the start values of an AABB
        /// scale drag.
        /// </summary>
        private void _UpdateActionsForAABB()
        {
            if (Entity.GetBRep() == null)
                Entity.Make();

            var localBRep = Entity.Body.GetTransformedBRep(false);

            // Without a shape there is nothing to bound, so the mode switches to OBB and uses the
            // parallelogram layout instead.
            if (localBRep == null || localBRep.IsNull())
            {
                _ScaleAction.BoxType = BoxScaleLiveAction.BoundingBoxType.OBB;
                _UpdateActionsForOBB();
                return;
            }

            var box = new Bnd_Box();
            BRepBndLib.Add(localBRep, box);
            // An empty box leaves the previous handle box and AABB start values in place.
            if (box.IsVoid()) return;

            double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
            box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

            // _ProcessAABBScale anchors and offsets from these values, so they must be set before
            // a drag begins.
            _StartAabbMin = new Pnt(xMin, yMin, zMin);
            _StartAabbMax = new Pnt(xMax, yMax, zMax);
            _StartAabbW = xMax - xMin;
            _StartAabbH = yMax - yMin;
            _StartAabbCenter = new Pnt((xMin + xMax) / 2, (yMin + yMax) / 2, (zMin + zMax) / 2);

            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(_StartAabbW, _StartAabbH, 0));
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;
            _ScaleAction.Transformation = new Trsf(_StartAabbMin.ToVec());
        }

        /// <summary>
        /// Lays out the rotate handle box in world space, resets Transformation to its default and
        /// puts the rotation centre at the middle of the box in X and Y, with Z = 0. Without a
        /// shape, the box comes from the arc's bound corners moved by the body transformation. An
        /// empty box falls back to a unit square centred at (0.5, 0.5).
        /// </summary>
        private void _UpdateActionsForRotate()
        {
            var localBRep = Entity.Body.GetTransformedBRep(false);

            if (localBRep == null || localBRep.IsNull())
            {
                var trsf = Entity.Body.GetTransformation();
                var corners = _GetEllipticArcCorners();
                var box = new Bnd_Box();
                foreach (var pt in corners)
                {
                    box.Add(pt.Transformed(trsf));
                }
                _ScaleAction.Box = box;
                _ScaleAction.Transformation = default;
                _ScaleAction.SkewX = 0;
                _ScaleAction.SkewY = 0;

                var min = box.CornerMin();
                var max = box.CornerMax();
                _ScaleAction.RotationCenter = new Pnt((min.X + max.X) / 2.0, (min.Y + max.Y) / 2.0, 0);
                return;
            }

            var localBox = new Bnd_Box();
            BRepBndLib.Add(localBRep, localBox);
            if (localBox.IsVoid())
            {
                _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(1, 1, 0));
                _ScaleAction.Transformation = default;
                _ScaleAction.SkewX = 0;
                _ScaleAction.SkewY = 0;
                _ScaleAction.RotationCenter = new Pnt(0.5, 0.5, 0);
                return;
            }
            _ScaleAction.Box = localBox;
            _ScaleAction.Transformation = default;
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;

            var localMin = localBox.CornerMin();
            var localMax = localBox.CornerMax();
            _ScaleAction.RotationCenter = new Pnt((localMin.X + localMax.X) / 2.0, (localMin.Y + localMax.Y) / 2.0, 0);
        }

        /// <summary>
        /// Shows the idle hint for the current mode: rotate first, then AABB, otherwise OBB. Drags
        /// replace it with their own hints, and each finish handler restores it.
        /// </summary>
        private void _UpdateHintMessage()
        {
            if (_ScaleAction == null) return;

            if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
            {
                SetHintMessage(Resources.Localization.Strings.Hint_Rotate_Black_Corners);
                return;
            }

            if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                SetHintMessage(Resources.Localization.Strings.Hint_AABB_Scale_Uniform);
                return;
            }

            SetHintMessage(Resources.Localization.Strings.Hint_OBB_Scale_Uniform);
        }

        /// <summary>
        /// Entry point of a scale drag. The first preview sets the scaling flag, which freezes
        /// _UpdateActions, and freezes the start corners; later previews of the same drag reuse
        /// them. The box type then selects the AABB or OBB scaling path.
        /// </summary>
        private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            if (!_IsScaling)
            {
                _IsScaling = true;
                _StartObbCorners = _CurrentObbCorners ?? _GetDefaultObbCorners();
            }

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
        /// Start corners of the drag, falling back to the current or default framework corners when
        /// no frozen copy exists.
        /// </summary>
        private Pnt[] _GetStartObbCorners()
        {
            return _StartObbCorners ?? _CurrentObbCorners ?? _GetDefaultObbCorners();
        }

        /// <summary>
        /// Scales the framework parallelogram along its own edge directions. DeltaSum becomes width
        /// and height changes, optionally doubled and grid-snapped, then scale factors applied
        /// about an anchor chosen from the drag direction. The new corners stay body-local in
        /// _PreviewObbCorners, their world image drives the outline and handle box, and the HUD
        /// shows the new edge lengths.
        /// </summary>
        private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
        {
            SetHintMessage(Resources.Localization.Strings.Hint_OBB_Mode_Snap);
            var startCorners = _GetStartObbCorners();

            Pnt unrotatedP0 = startCorners[0];
            Pnt unrotatedP1 = startCorners[1];
            Pnt unrotatedP3 = startCorners[3];

            Vec obbU = new Vec(unrotatedP0, unrotatedP1);
            Vec obbV = new Vec(unrotatedP0, unrotatedP3);

            double oldW = obbU.Magnitude();
            double oldH = obbV.Magnitude();

            // Shift is read into isCtrl and Control into isSnap; the rest of the method goes by
            // these two names.
            bool isCtrl = args.MouseEventData.ModifierKeys.HasFlag(Input_ModifierKeys.Shift);
            bool isSnap = args.MouseEventData.ModifierKeys.HasFlag(Input_ModifierKeys.Control);

            // Only the first direction of the drag is kept, so the sign correction below stays
            // fixed for the whole drag.
            if (_DirX == 0 && _DirY == 0)
            {
                _DirX = args.Direction.X;
                _DirY = args.Direction.Y;
            }

            // Multiplying by the direction, and again by the sign of the first direction, makes
            // growth positive on either side. A left handle reports X = −1, and (−1)·(−1) turns a
            // DeltaSum of 3 into a width change of +3.
            var deltaSum = new XY(args.DeltaSum * args.Direction.X * (_DirX < 0 ? -1 : 1),
                                  args.DeltaSum * args.Direction.Y * (_DirY < 0 ? -1 : 1));

            // Doubling goes with the centred anchor chosen below, so the shape grows by the delta
            // on each side.
            if (isCtrl)
            {
                deltaSum.Multiply(2.0);
            }

            // Snapping rounds the resulting edge length to the grid, not the delta. With old width
            // 7.3, delta 2.4 and grid step 1, 9.7 rounds to 10 and the delta becomes 2.7. A zero
            // component is left unsnapped, so the untouched axis keeps its length.
            if (isSnap)
            {
                if (deltaSum.X != 0)
                    deltaSum.X = Maths.RoundToNearest(oldW + deltaSum.X, WorkspaceController.Workspace.GridStep) - oldW;
                if (deltaSum.Y != 0)
                    deltaSum.Y = Maths.RoundToNearest(oldH + deltaSum.Y, WorkspaceController.Workspace.GridStep) - oldH;
            }

            double newW = oldW + deltaSum.X;
            double newH = oldH + deltaSum.Y;

            // Sizes below 0.001 are pushed out to 0.001 with their sign kept, so a drag past the
            // opposite side flips the shape instead of collapsing it. An exact zero has sign 0 and
            // is caught by the next two lines.
            if (Math.Abs(newW) < 0.001) newW = 0.001 * Math.Sign(newW);
            if (Math.Abs(newH) < 0.001) newH = 0.001 * Math.Sign(newH);

            if (newW == 0) newW = 0.001;
            if (newH == 0) newH = 0.001;

            double scaleX = newW / oldW;
            double scaleY = newH / oldH;

            // For equal radii, both axes take whichever factor differs more from 1; for example,
            // 1.5 and 0.9 both become 1.5, which keeps the arc circular.
            if (Entity.EqualRadius)
            {
                double minS = Math.Abs(scaleX - 1.0) > Math.Abs(scaleY - 1.0) ? scaleX : scaleY;
                scaleX = scaleY = minS;
            }

            // Anchor as a fraction along each edge: 0 (edge start) for a positive direction, 1 for
            // a negative one, and 0.5 when the axis is not dragged or Shift centres it.
            double fraU, fraV;
            if (isCtrl)
            {
                fraU = 0.5;
                fraV = 0.5;
            }
            else
            {
                fraU = args.Direction.X > 0 ? 0.0 : (args.Direction.X < 0 ? 1.0 : 0.5);
                fraV = args.Direction.Y > 0 ? 0.0 : (args.Direction.Y < 0 ? 1.0 : 0.5);
            }

            var baseU = new Vec(unrotatedP0, unrotatedP1);
            var baseV = new Vec(unrotatedP0, unrotatedP3);
            // The 2D cross product of the two edges is the parallelogram's signed area. Near zero
            // the edges are parallel and cannot serve as coordinates.
            double cross = baseU.X * baseV.Y - baseU.Y * baseV.X;
            Pnt anchor = unrotatedP0.Translated(baseU.Multiplied(fraU).Added(baseV.Multiplied(fraV)));

            Pnt[] newObbUnrotated = new Pnt[4];

            // Degenerate case: scale along the unit direction of edge 0→1 (or along X if that edge
            // has no length) and its perpendicular, with scaleX on the axis and scaleY across it.
            if (Math.Abs(cross) < 1e-10)
            {
                var axisDir = baseU.Magnitude() > 1e-10 ? baseU.Normalized() : new Vec(1, 0, 0);
                var perpDir = new Vec(-axisDir.Y, axisDir.X, 0);
                for (int i = 0; i < 4; i++)
                {
                    var offset = new Vec(anchor, startCorners[i]);
                    double dAxis = offset.Dot(axisDir) * scaleX;
                    double dPerp = offset.Dot(perpDir) * scaleY;
                    newObbUnrotated[i] = anchor.Translated(axisDir.Multiplied(dAxis).Added(perpDir.Multiplied(dPerp)));
                }
            }
            else
            {
                // Each corner's offset from the anchor is written as u·U + v·V by Cramer's rule,
                // and those coordinates are scaled and mapped back. With U = (4,0), V = (0,2), the
                // anchor at corner 0 and corner 2 at (4,2): u = (4·2 − 2·0)/8 = 1 and v = (4·2 −
                // 0·4)/8 = 1, so scaleX 1.5 maps the corner to (6,2).
                for (int i = 0; i < 4; i++)
                {
                    var P_to_C = new Vec(anchor, startCorners[i]);
                    double u_frac = (P_to_C.X * baseV.Y - P_to_C.Y * baseV.X) / cross;
                    double v_frac = (baseU.X * P_to_C.Y - baseU.Y * P_to_C.X) / cross;

                    var mapped = baseU.Multiplied(u_frac * scaleX).Added(baseV.Multiplied(v_frac * scaleY));
                    newObbUnrotated[i] = anchor.Translated(mapped);
                }
            }

            // Kept body-local so _ScaleAction_Finished can store the corners and fit the ellipse
            // in the shape's own frame.
            _PreviewObbCorners = newObbUnrotated;

            // The body transformation brings the local parallelogram into world space for the
            // outline and the handle box.
            var fullTransform = Entity.Body.GetTransformation();

            var newObbWorld = new Pnt[4];
            for (int i = 0; i < 4; i++)
                newObbWorld[i] = newObbUnrotated[i].Transformed(fullTransform);

            _EnsurePreviewLines();
            _UpdatePreviewLines(newObbWorld);

            // This is the same decomposition as _UpdateActionsForOBB but on world corners, so the
            // resulting transformation is not combined with the body's again.
            var worldP0 = newObbWorld[0];
            var worldP1 = newObbWorld[1];
            var worldP3 = newObbWorld[3];

            var vU = new Vec(worldP0, worldP1);
            var vV = new Vec(worldP0, worldP3);

            double rotationAngle = Math.Atan2(vU.Y, vU.X);
            var u_local = vU.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -rotationAngle);
            var v_local = vV.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -rotationAngle);

            double newW_shape = u_local.X;
            double newH_shape = v_local.Y;
            double newSkew = v_local.X;

            bool isFlipped = newH_shape < 0;
            if (isFlipped) newH_shape = -newH_shape;

            // A 0.001 floor keeps the handle box non-degenerate and the atan below finite.
            double geoW = Math.Max(Math.Abs(newW_shape), 0.001);
            double geoH = Math.Max(newH_shape, 0.001);

            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(geoW, geoH, 0));
            _ScaleAction.SkewX = Math.Atan(newSkew / geoH);
            _ScaleAction.SkewY = 0;

            var mirror = new Trsf();
            if (isFlipped) mirror.SetMirror(Ax2.ZOX);

            var rot = new Trsf();
            rot.SetRotation(Ax1.OZ, rotationAngle);
            mirror = rot.Multiplied(mirror);

            var translation = new Trsf();
            translation.SetTranslation(worldP0.ToVec());
            _ScaleAction.Transformation = translation.Multiplied(mirror);

            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            // The HUD reports the edge lengths of the local parallelogram, i.e. the full framework
            // width and height before the body transformation.
            double diagW = new Vec(newObbUnrotated[0], newObbUnrotated[1]).Magnitude();
            double diagH = new Vec(newObbUnrotated[0], newObbUnrotated[3]).Magnitude();
            _HudElements[0].SetValue($"W: {diagW:F2}, H: {diagH:F2}");
        }

        /// <summary>
        /// Scales the framework parallelogram axis-aligned in world space. Each corner is taken to
        /// world space, scaled independently in X and Y about an anchor, and brought back to
        /// body-local coordinates. The handle box is recomputed as a translated W×H box from the
        /// AABB start values. Shift doubles the delta and anchors at the AABB centre; this path has
        /// no grid snap.
        /// </summary>
        private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
        {
            SetHintMessage(Resources.Localization.Strings.Hint_AABB_Mode_Basic);

            if (_DirX == 0 && _DirY == 0)
            {
                _DirX = args.Direction.X;
                _DirY = args.Direction.Y;
            }

            // A negative first direction means the min side is being dragged, so the anchor is the
            // max side and the box origin moves with the delta.
            bool isNeg_X = _DirX < 0;
            bool isNeg_Y = _DirY < 0;

            var deltaSum = new XY(args.DeltaSum * args.Direction.X * (isNeg_X ? -1 : 1),
                                  args.DeltaSum * args.Direction.Y * (isNeg_Y ? -1 : 1));

            bool isCtrl = args.MouseEventData.ModifierKeys.HasFlag(Input_ModifierKeys.Shift);

            if (isCtrl)
            {
                deltaSum.Multiply(2.0);
            }

            double newW = _StartAabbW + deltaSum.X;
            double newH = _StartAabbH + deltaSum.Y;

            // A start size at or below 0.001 keeps that axis unscaled. For example, an AABB
            // spanning x 0..10 dragged right by 5 gives newW 15 and scaleX 1.5, so with the anchor
            // at 0 a corner at x 10 moves to 15.
            double scaleX = _StartAabbW > 0.001 ? newW / _StartAabbW : 1.0;
            double scaleY = _StartAabbH > 0.001 ? newH / _StartAabbH : 1.0;
            if (Math.Abs(scaleX) < 0.001) scaleX = 0.001 * Math.Sign(scaleX);
            if (Math.Abs(scaleY) < 0.001) scaleY = 0.001 * Math.Sign(scaleY);

            double anchorX = isNeg_X ? _StartAabbMax.X : _StartAabbMin.X;
            double anchorY = isNeg_Y ? _StartAabbMax.Y : _StartAabbMin.Y;

            if (isCtrl)
            {
                anchorX = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
                anchorY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
            }

            var obbCorners = _CurrentObbCorners ?? _GetDefaultObbCorners();
            var bodyTransform = Entity.Body.GetTransformation();
            _PreviewObbCorners = new Pnt[4];
            // Scaling in world space makes X and Y follow the screen axes even when the body is
            // rotated; the inverse body transformation returns each result to local coordinates.
            for (int i = 0; i < 4; i++)
            {
                var worldCorner = obbCorners[i].Transformed(bodyTransform);
                worldCorner = new Pnt(anchorX + (worldCorner.X - anchorX) * scaleX, anchorY + (worldCorner.Y - anchorY) * scaleY, 0);
                _PreviewObbCorners[i] = worldCorner.Transformed(bodyTransform.Inverted());
            }

            var worldCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
                worldCorners[i] = _PreviewObbCorners[i].Transformed(bodyTransform);

            _EnsurePreviewLines();
            _UpdatePreviewLines(worldCorners);

            double newW_aabb = Math.Max(Math.Abs(newW), 0.001);
            double newH_aabb = Math.Max(Math.Abs(newH), 0.001);

            // The box origin follows the dragged side: dragging the min side shifts it by −delta.
            // With Shift the doubled delta is halved, so the box grows equally both ways; for
            // example, DeltaSum 5 gives delta 10, the width grows by 10 and the origin moves by
            // −5.
            var offset = new Vec();
            if (deltaSum.X != 0 && (isNeg_X || isCtrl)) offset.X -= deltaSum.X;
            if (deltaSum.Y != 0 && (isNeg_Y || isCtrl)) offset.Y -= deltaSum.Y;
            if (isCtrl) offset.Scale(0.5);

            Pnt newOrigin = _StartAabbMin.Translated(offset);

            // A negative size means the drag crossed the anchor; shifting the origin by that size
            // keeps the positive-size box over the flipped extent.
            if (newW < 0) newOrigin.X += newW;
            if (newH < 0) newOrigin.Y += newH;

            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(newW_aabb, newH_aabb, 0));
            _ScaleAction.Transformation = new Trsf(newOrigin.ToVec());
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;

            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            // The HUD shows both factors, which may differ because each axis scales on its own.
            _HudElements[0].SetValue($"Scale: {scaleX:F2} x {scaleY:F2}");
        }

        private void _ProcessAABBScale_Old(BoxScaleLiveAction.EventArgs args)
        {
            SetHintMessage(Resources.Localization.Strings.Hint_AABB_Old);

            if (_DirX == 0 && _DirY == 0)
            {
                _DirX = args.Direction.X;
                _DirY = args.Direction.Y;
            }

            double absX = Math.Abs(_DirX);
            double absY = Math.Abs(_DirY);
            double maxAbs_Old = Math.Max(absX, absY);
            double minAbs_Old = Math.Min(absX, absY);
            bool isEdge_Old = maxAbs_Old > 0.01 && (minAbs_Old / maxAbs_Old) < 0.1;

            bool isNeg_X = _DirX < 0;
            bool isNeg_Y = _DirY < 0;

            bool isCtrl = args.MouseEventData.ModifierKeys.HasFlag(Input_ModifierKeys.Shift);
            bool isSnap = args.MouseEventData.ModifierKeys.HasFlag(Input_ModifierKeys.Control);
            bool isNE = isEdge_Old && absX > absY;
            bool isNS = isEdge_Old && absY > absX;

            double deltaX = args.DeltaSum * _DirX * (isNeg_X ? -1 : 1);
            double deltaY = args.DeltaSum * _DirY * (isNeg_Y ? -1 : 1);

            if (isCtrl)
            {
                deltaX *= 2.0;
                deltaY *= 2.0;
            }

            double newW = _StartAabbW + deltaX;
            double newH = _StartAabbH + deltaY;

            if(isNE)
            {
                newH = _StartAabbH;
                deltaY = 0;
            }

            if(isNS)
            {
                newW = _StartAabbW;
                deltaX = 0;
            }

            bool isFlippedX = newW < 0;
            bool isFlippedY = newH < 0;

            if(isNE)
                isFlippedY = false;

            if(isNS)
                isFlippedX = false;

            double scaleX = _StartAabbW > 0.001 ? newW / _StartAabbW : 1.0;
            double scaleY = _StartAabbH > 0.001 ? newH / _StartAabbH : 1.0;

            if(isNE)
                scaleY = 1.0;

            if(isNS)
                scaleX = 1.0;

            double anchorX;
            double anchorY;

            if (isCtrl)
            {
                anchorX = _StartAabbCenter.X;
                anchorY = _StartAabbCenter.Y;
            }
            else
            {
                anchorX = isNeg_X ? _StartAabbMax.X : _StartAabbMin.X;
                anchorY = isNeg_Y ? _StartAabbMax.Y : _StartAabbMin.Y;
            }

            var bodyRotation = _StartBodyRotation.ToAx3(Pnt.Origin);
            var rotCos = bodyRotation.XDirection;
            var rotSin = bodyRotation.YDirection;

            double cosU = Math.Abs(scaleX);
            double cosV = Math.Abs(scaleY);

            double a = cosU * rotCos.X;
            double b = cosU * rotSin.X;
            double c = cosV * rotCos.Y;
            double d = cosV * rotSin.Y;

            double m00 = rotCos.X * a + rotCos.Y * c;
            double m01 = rotCos.X * b + rotCos.Y * d;
            double m10 = rotSin.X * a + rotSin.Y * c;
            double m11 = rotSin.X * b + rotSin.Y * d;

            double skewX = System.Math.Tan(_StartSkewAngle);
            double skewY = System.Math.Tan(_StartSkewAngleY);

            double rx = _StartRadiusX;
            double ry_skewRx = _StartRadiusX * skewY;
            double rx_skewRy = _StartRadiusY * skewX;
            double ry = _StartRadiusY;

            double new_ux = m00 * rx + m01 * ry_skewRx;
            double new_uy = m10 * rx + m11 * ry_skewRx;
            double new_vx = m00 * rx_skewRy + m01 * ry;
            double new_vy = m10 * rx_skewRy + m11 * ry;

            double ux = System.Math.Sqrt(new_ux * new_ux + new_uy * new_uy);
            double uy = System.Math.Sqrt(new_vx * new_vx + new_vy * new_vy);

            double _aRotation = System.Math.Atan2(new_uy, new_ux);
            double _aSkew = System.Math.Atan2(new_vx, new_vy);

            if (isSnap)
            {
                if (isNE)
                {
                    ux = Maths.RoundToNearest(ux, WorkspaceController.Workspace.GridStep);
                }
                else if (isNS)
                {
                    uy = Maths.RoundToNearest(uy, WorkspaceController.Workspace.GridStep);
                }
                else
                {
                    double ratio = Maths.RoundToNearest(Math.Max(ux, uy), WorkspaceController.Workspace.GridStep) / Math.Max(ux, uy);
                    ux *= ratio;
                    uy *= ratio;
                }
            }

            ux = System.Math.Max(ux, 0.001);
            uy = System.Math.Max(uy, 0.001);

            double newSkewAngle = _aSkew;
            double newSkewAngleY = _aRotation;

            Entity.RadiusX = ux;
            Entity.RadiusY = uy;
            Entity.SkewAngle = newSkewAngle;
            Entity.SkewAngleY = newSkewAngleY;

            if (isFlippedX || isFlippedY)
            {
                _ApplyFlip(isFlippedX, isFlippedY);
            }

            Entity.Make();
            Entity.Body.Position = _StartBodyPosition;

            var localBRep_Old = Entity.Body.GetTransformedBRep(false);
            if (localBRep_Old != null && !localBRep_Old.IsNull())
            {
                var newLocalBox_Old = new Bnd_Box();
                BRepBndLib.Add(localBRep_Old, newLocalBox_Old);
                if (!newLocalBox_Old.IsVoid())
                {
                    double localXMin_Old = 0, localYMin_Old = 0, localZMin_Old = 0;
                    double localXMax_Old = 0, localYMax_Old = 0, localZMax_Old = 0;
                    newLocalBox_Old.Get(ref localXMin_Old, ref localYMin_Old, ref localZMin_Old,
                                    ref localXMax_Old, ref localYMax_Old, ref localZMax_Old);

                    double anchorInLocal_X_Old;
                    double anchorInLocal_Y_Old;
                    if (isCtrl)
                    {
                        anchorInLocal_X_Old = (localXMin_Old + localXMax_Old) / 2.0;
                        anchorInLocal_Y_Old = (localYMin_Old + localYMax_Old) / 2.0;
                    }
                    else
                    {
                        if (isNeg_X)
                            anchorInLocal_X_Old = isFlippedX ? localXMin_Old : localXMax_Old;
                        else
                            anchorInLocal_X_Old = isFlippedX ? localXMax_Old : localXMin_Old;
                        if (isNeg_Y)
                            anchorInLocal_Y_Old = isFlippedY ? localYMin_Old : localYMax_Old;
                        else
                            anchorInLocal_Y_Old = isFlippedY ? localYMax_Old : localYMin_Old;
                    }
                    double tX_Old = anchorX - anchorInLocal_X_Old;
                    double tY_Old = anchorY - anchorInLocal_Y_Old;
                    Entity.Body.Position = new Pnt(_StartBodyPosition.X + tX_Old, _StartBodyPosition.Y + tY_Old, _StartBodyPosition.Z);

                    double wLocal = localXMax_Old - localXMin_Old;
                    double hLocal = localYMax_Old - localYMin_Old;
                    double originX_Old = localXMin_Old + tX_Old;
                    double originY_Old = localYMin_Old + tY_Old;

                    _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(wLocal, hLocal, 0));
                    _ScaleAction.SkewX = 0;
                    _ScaleAction.SkewY = 0;
                    _ScaleAction.Transformation = new Trsf(new Vec(originX_Old, originY_Old, localZMin_Old));

                    _UpdateHudForAABBNonUniform(wLocal, hLocal, isFlippedX, isFlippedY, cosU, cosV, isNE, isNS);
                    return;
                }
            }

            double tempX_Old = anchorX + scaleX * (_StartBodyPosition.X - anchorX);
            double tempY_Old = anchorY + scaleY * (_StartBodyPosition.Y - anchorY);
            Entity.Body.Position = new Pnt(tempX_Old, tempY_Old, _StartBodyPosition.Z);

            double newW_aabb = System.Math.Max(System.Math.Abs(newW), 0.001);
            double newH_aabb = System.Math.Max(System.Math.Abs(newH), 0.001);

            var offset = new Vec();
            if (deltaX != 0 && (isNeg_X || isCtrl))
                offset.X -= deltaX;
            if (deltaY != 0 && (isNeg_Y || isCtrl))
                offset.Y -= deltaY;
            if (isCtrl)
                offset.Scale(0.5);

            Pnt newOrigin = _StartAabbMin.Translated(offset);

            if (isFlippedX)
                newOrigin = new Pnt(newOrigin.X + newW, newOrigin.Y, newOrigin.Z);

            if (isFlippedY)
                newOrigin = new Pnt(newOrigin.X, newOrigin.Y + newH, newOrigin.Z);

            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(newW_aabb, newH_aabb, 0));
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;
            _ScaleAction.Transformation = new Trsf(newOrigin.ToVec());
            _UpdateHudForAABBNonUniform(newW_aabb, newH_aabb, isFlippedX, isFlippedY, cosU, cosV, isNE, isNS);
        }

        private void _ApplyFlip(bool flippedX, bool flippedY)
        {
            if (!flippedX && !flippedY)
            {
                Entity.Rotation = _StartRotation;
                Entity.StartAngle = _StartStartAngle;
                Entity.EndAngle = _StartEndAngle;
                return;
            }

            double newRotation = _StartRotation;
            double newStartAngle = _StartStartAngle;
            double newEndAngle = _StartEndAngle;

            if (flippedX && flippedY)
            {
                newStartAngle = _StartStartAngle + 180.0;
                newEndAngle = _StartEndAngle + 180.0;
            }
            else if (flippedX)
            {
                newRotation = -_StartRotation;
                newStartAngle = 180.0 - _StartEndAngle;
                newEndAngle = 180.0 - _StartStartAngle;
            }
            else if (flippedY)
            {
                newRotation = -_StartRotation;
                newStartAngle = -_StartEndAngle;
                newEndAngle = -_StartStartAngle;
            }

            Entity.Rotation = newRotation;
            Entity.StartAngle = newStartAngle;
            Entity.EndAngle = newEndAngle;
        }

        private Vec _CalculatePositionOffset(double scale, bool flippedX, bool flippedY, bool centerMode,
            double curMinX, double curMaxX, double curMinY, double curMaxY)
        {
            Vec offset;

            if (centerMode)
            {
                double curCenterX = (curMinX + curMaxX) / 2.0;
                double curCenterY = (curMinY + curMaxY) / 2.0;
                double deltaX = _StartCenterX - curCenterX;
                double deltaY = _StartCenterY - curCenterY;

                offset = new Vec(deltaX, deltaY, 0);
            }
            else
            {
                double offsetX = _AnchorX - _StartCenterX;
                double offsetY = _AnchorY - _StartCenterY;

                double scaledOffsetX = offsetX * scale * (flippedX ? -1 : 1);
                double scaledOffsetY = offsetY * scale * (flippedY ? -1 : 1);

                double curCenterX = (curMinX + curMaxX) / 2.0;
                double curCenterY = (curMinY + curMaxY) / 2.0;
                double targetCenterX = curCenterX + scaledOffsetX;
                double targetCenterY = curCenterY + scaledOffsetY;

                double desiredAnchorX = _AnchorX - targetCenterX;
                double desiredAnchorY = _AnchorY - targetCenterY;

                offset = new Vec(desiredAnchorX, desiredAnchorY, 0);
            }

            return offset;
        }

        private void _UpdateHudForOBB(bool flippedX, bool flippedY, bool centerMode, double scale)
        {
            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            string flipSuffixOBB = "";
            if (flippedX && flippedY) flipSuffixOBB = " " + Resources.Localization.Tr.T("Hud_FlipXYBracket");
            else if (flippedX) flipSuffixOBB = " " + Resources.Localization.Tr.T("Hud_FlipXBracket");
            else if (flippedY) flipSuffixOBB = " " + Resources.Localization.Tr.T("Hud_FlipYBracket");
            string modeSuffixOBB = centerMode ? " " + Resources.Localization.Tr.T("Hud_ModeCenter") : " " + Resources.Localization.Tr.T("Hud_ModeDiagonal");
            _HudElements[0].SetValue($"Rx: {Entity.RadiusX.ToInvariantString("F2")}, Ry: {Entity.RadiusY.ToInvariantString("F2")} mm{flipSuffixOBB}{modeSuffixOBB}");

            if (_HudElements[1] == null)
            {
                _HudElements[1] = new LabelHudElement();
                Add(_HudElements[1]);
            }
            _HudElements[1].SetValue($"{Resources.Localization.Tr.T("Common_Scale")}: {scale:F3}");
        }

        private void _UpdateHudForAABB(double w, double h, bool flippedX, bool flippedY, double scale)
        {
            string flipSuffixAABB = "";
            if (flippedX && flippedY) flipSuffixAABB = " " + Resources.Localization.Tr.T("Common_FlipXY");
            else if (flippedX) flipSuffixAABB = " " + Resources.Localization.Tr.T("Common_FlipX");
            else if (flippedY) flipSuffixAABB = " " + Resources.Localization.Tr.T("Common_FlipY");

            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue($"AABB: {w:F2} x {h:F2} mm{flipSuffixAABB}");

            if (_HudElements[1] == null)
            {
                _HudElements[1] = new LabelHudElement();
                Add(_HudElements[1]);
            }
            _HudElements[1].SetValue($"Rx: {Entity.RadiusX.ToInvariantString("F2")}, Ry: {Entity.RadiusY.ToInvariantString("F2")} mm, {Resources.Localization.Tr.T("Common_Scale")}: {scale:F3}");
        }

        private void _UpdateHudForAABBNonUniform(double w, double h, bool flippedX, bool flippedY,
            double scaleX, double scaleY, bool isHorizontalEdge, bool isVerticalEdge)
        {
            string flipSuffix = "";
            if (flippedX && flippedY) flipSuffix = " " + Resources.Localization.Tr.T("Common_FlipXY");
            else if (flippedX) flipSuffix = " " + Resources.Localization.Tr.T("Common_FlipX");
            else if (flippedY) flipSuffix = " " + Resources.Localization.Tr.T("Common_FlipY");

            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue($"AABB: {w:F2} x {h:F2} mm{flipSuffix}");

            if (_HudElements[1] == null)
            {
                _HudElements[1] = new LabelHudElement();
                Add(_HudElements[1]);
            }

            string scaleInfo;
            if (isHorizontalEdge)
            {
                scaleInfo = $"Rx: {Entity.RadiusX.ToInvariantString("F2")} mm, {Resources.Localization.Tr.T("Hud_ScaleX")}: {scaleX:F3}";
            }
            else if (isVerticalEdge)
            {
                scaleInfo = $"Ry: {Entity.RadiusY.ToInvariantString("F2")} mm, {Resources.Localization.Tr.T("Hud_ScaleY")}: {scaleY:F3}";
            }
            else
            {
                scaleInfo = $"Rx: {Entity.RadiusX.ToInvariantString("F2")}, Ry: {Entity.RadiusY.ToInvariantString("F2")} mm, {Resources.Localization.Tr.T("Common_Scale")}: {scaleX:F3}";
            }
            _HudElements[1].SetValue(scaleInfo);
        }

        private Vec _CalculatePositionOffsetNonUniform(double scaleX, double scaleY, bool flippedX, bool flippedY, bool centerMode,
            double curMinX, double curMaxX, double curMinY, double curMaxY, bool isHorizontalEdge, bool isVerticalEdge)
        {
            Vec offset;

            if (centerMode)
            {
                double curCenterX = (curMinX + curMaxX) / 2.0;
                double curCenterY = (curMinY + curMaxY) / 2.0;
                double deltaX = _StartCenterX - curCenterX;
                double deltaY = _StartCenterY - curCenterY;
                offset = new Vec(deltaX, deltaY, 0);
            }
            else
            {
                double offsetX = _AnchorX - _StartCenterX;
                double offsetY = _AnchorY - _StartCenterY;

                double scaledOffsetX, scaledOffsetY;
                if (isHorizontalEdge)
                {
                    scaledOffsetX = offsetX * scaleX * (flippedX ? -1 : 1);
                    scaledOffsetY = offsetY;
                }
                else if (isVerticalEdge)
                {
                    scaledOffsetX = offsetX;
                    scaledOffsetY = offsetY * scaleY * (flippedY ? -1 : 1);
                }
                else
                {
                    double avgScale = (scaleX + scaleY) / 2.0;
                    scaledOffsetX = offsetX * avgScale * (flippedX ? -1 : 1);
                    scaledOffsetY = offsetY * avgScale * (flippedY ? -1 : 1);
                }

                double curCenterX = (curMinX + curMaxX) / 2.0;
                double curCenterY = (curMinY + curMaxY) / 2.0;
                double targetCenterX = curCenterX + scaledOffsetX;
                double targetCenterY = curCenterY + scaledOffsetY;

                double desiredAnchorX = _AnchorX - targetCenterX;
                double desiredAnchorY = _AnchorY - targetCenterY;

                offset = new Vec(desiredAnchorX, desiredAnchorY, 0);
            }

            return offset;
        }

        private void _UpdateHudForOBBNonUniform(bool flippedX, bool flippedY, bool centerMode,
            double scaleX, double scaleY, bool isHorizontalEdge, bool isVerticalEdge)
        {
            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            string flipSuffix = "";
            if (flippedX && flippedY) flipSuffix = " " + Resources.Localization.Tr.T("Hud_FlipXYBracket");
            else if (flippedX) flipSuffix = " " + Resources.Localization.Tr.T("Hud_FlipXBracket");
            else if (flippedY) flipSuffix = " " + Resources.Localization.Tr.T("Hud_FlipYBracket");
            string modeSuffix = centerMode ? " " + Resources.Localization.Tr.T("Hud_ModeCenter") : " " + Resources.Localization.Tr.T("Hud_ModeDiagonal");
            _HudElements[0].SetValue($"Rx: {Entity.RadiusX.ToInvariantString("F2")}, Ry: {Entity.RadiusY.ToInvariantString("F2")} mm{flipSuffix}{modeSuffix}");

            if (_HudElements[1] == null)
            {
                _HudElements[1] = new LabelHudElement();
                Add(_HudElements[1]);
            }
            string scaleInfo;
            if (isHorizontalEdge)
            {
                scaleInfo = $"{Resources.Localization.Tr.T("Hud_ScaleX")}: {scaleX:F3}";
            }
            else if (isVerticalEdge)
            {
                scaleInfo = $"{Resources.Localization.Tr.T("Hud_ScaleY")}: {scaleY:F3}";
            }
            else
            {
                scaleInfo = $"{Resources.Localization.Tr.T("Common_Scale")}: {((scaleX + scaleY) / 2.0):F3}";
            }
            _HudElements[1].SetValue(scaleInfo);
        }

        /// <summary>
        /// Commits a scale drag. If a preview produced corners and the drag moved, their
        /// parallelogram is converted by _ComputeRytzParameters into centre, radii and rotation,
        /// which SetGeometryBatch stores together with the corners. The drag state is then cleared,
        /// changes are committed only for a non-zero delta, and the HUD and hint are reset. Finally
        /// _UpdateActions lays the box out for the new geometry.
        /// </summary>
        private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            _RemovePreviewLines();

            if (_PreviewObbCorners != null && !DoubleExtensions.IsEqual(args.DeltaSum, 0, double.Epsilon))
            {
                // The centre is the midpoint of diagonal 0–2, and half of each edge is a conjugate
                // semi-diameter of the ellipse inscribed in the parallelogram.
                var center = new Pnt(
                    (_PreviewObbCorners[0].X + _PreviewObbCorners[2].X) / 2.0,
                    (_PreviewObbCorners[0].Y + _PreviewObbCorners[2].Y) / 2.0, 0);
                var halfU = new Vec(_PreviewObbCorners[0], _PreviewObbCorners[1]).Multiplied(0.5);
                var halfV = new Vec(_PreviewObbCorners[0], _PreviewObbCorners[3]).Multiplied(0.5);
                _ComputeRytzParameters(new Pnt2d(center.X, center.Y), new Vec2d(halfU.X, halfU.Y), new Vec2d(halfV.X, halfV.Y),
                    out var outCenter, out double newRX, out double newRY, out double newRot);
                // The previewed corners become the shared framework, so the next layout and drag
                // start from them.
                _CurrentObbCorners = _PreviewObbCorners;
                Entity.SetGeometryBatch(outCenter, newRX, newRY, newRot, 0, 0,
                    new System.Collections.ObjectModel.ObservableCollection<Pnt>(_PreviewObbCorners));
            }
            else if (!DoubleExtensions.IsEqual(args.DeltaSum, 0.0, double.Epsilon))
            {
                _CurrentObbCorners = _GetDefaultObbCorners();
                Entity.FrameworkCorners = new System.Collections.ObjectModel.ObservableCollection<Pnt>(_CurrentObbCorners);
            }

            // Flags and frozen corners are cleared before _UpdateActions, which takes a new
            // snapshot only when no drag flag is set.
            _IsScaling = false;
            _PreviewObbCorners = null;
            _StartObbCorners = null;

            if (!DoubleExtensions.IsEqual(args.DeltaSum, 0.0, double.Epsilon))
            {
                CommitChanges();
            }

            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            RemoveHintMessage();
            _UpdateHintMessage();
            _UpdateActions();
        }

        /// <summary>
        /// Previews a move without touching the entity: the proposed body position is the start
        /// position plus the world delta, and only the outline and handle box move. Control snaps
        /// the resulting position, not the delta, to the grid; for example, start x 3.2 with delta
        /// 4.5 and grid 1 lands at 8, a delta of 4.8.
        /// </summary>
        private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            _IsMoving = true;
            SetHintMessage(Resources.Localization.Strings.Hint_DragInsideBBox_Move);
            var deltaSum = args.DeltaSum;

            if (args.MouseEventData.ModifierKeys.HasFlag(Input_ModifierKeys.Control))
            {
                var newX = Maths.RoundToNearest(_StartBodyPosition.X + deltaSum.X, WorkspaceController.Workspace.GridStep);
                var newY = Maths.RoundToNearest(_StartBodyPosition.Y + deltaSum.Y, WorkspaceController.Workspace.GridStep);
                deltaSum = new Vec(newX - _StartBodyPosition.X, newY - _StartBodyPosition.Y, 0);
            }

            // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
            var deltaInWorld = deltaSum;
            _PreviewBodyPosition = _StartBodyPosition.Translated(deltaInWorld);

            var obbCorners = _CurrentObbCorners ?? _GetDefaultObbCorners();
            // Combines the start rotation with the proposed position, i.e. the body placement the
            // move will produce, to place the framework corners in world space.
            var previewTrsf = new Trsf(_StartBodyRotation);
            var pos = _PreviewBodyPosition.Value;
            previewTrsf.SetTranslationPart(pos.ToVec());
            var worldCorners = new Pnt[4];
            for (int _i = 0; _i < 4; _i++)
                worldCorners[_i] = obbCorners[_i].Transformed(previewTrsf);
            _EnsurePreviewLines();
            _UpdatePreviewLines(worldCorners);

            // In AABB mode the axis-aligned box just shifts by the same delta from its start
            // minimum.
            if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                var newOrigin = _StartAabbMin.Translated(deltaInWorld);
                _ScaleAction.Transformation = new Trsf(newOrigin.ToVec());
            }
            else
            {
                var p0 = worldCorners[0];
                var p1 = worldCorners[1];
                var p3 = worldCorners[3];

                var v_p1_p0 = new Vec(p0, p1);
                var v_p3_p0 = new Vec(p0, p3);

                double rot = Math.Atan2(v_p1_p0.Y, v_p1_p0.X);

                var u_local = v_p1_p0.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -rot);
                var v_local = v_p3_p0.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -rot);

                double newW = u_local.X;
                double newH = v_local.Y;
                double skew = v_local.X;

                bool isFlipped = newH < 0;
                if (isFlipped)
                {
                    newH = -newH;
                }

                _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(Math.Max(Math.Abs(newW), 0.001), Math.Max(newH, 0.001), 0));
                _ScaleAction.SkewX = Math.Atan(skew / Math.Max(newH, 0.001));
                _ScaleAction.SkewY = 0;

                var mirror = new Trsf();
                if (isFlipped)
                {
                    mirror.SetMirror(Ax2.ZOX);
                }

                var rotation = new Trsf();
                rotation.SetRotation(Ax1.OZ, rot);
                mirror = rotation.Multiplied(mirror);

                var translation = new Trsf();
                translation.SetTranslation(p0.ToVec());
                _ScaleAction.Transformation = translation.Multiplied(mirror);
            }
        }

        /// <summary>
        /// Applies the previewed position to the body, commits only when the delta is non-zero, and
        /// restores the idle hint and layout.
        /// </summary>
        private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            _IsMoving = false;
            _RemovePreviewLines();

            if (_PreviewBodyPosition.HasValue)
            {
                Entity.Body.Position = _PreviewBodyPosition.Value;
                _PreviewBodyPosition = null;
            }

            if (!args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
            {
                CommitChanges();
            }

            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            RemoveHintMessage();
            _UpdateHintMessage();
            _UpdateActions();
        }

        /// <summary>
        /// Rotates the body live about the action's rotation centre in the XY plane. The first
        /// event records the start placement. Each event rotates the start position about the
        /// centre and combines the Z turn with the start orientation, so repeated events do not
        /// accumulate.
        /// </summary>
        private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            if (!_IsRotating)
            {
                _IsRotating = true;
                _StartBodyPosition = Entity.Body.Position;
                _StartBodyRotation = Entity.Body.Rotation;
            }
            SetHintMessage(Resources.Localization.Strings.Hint_DragCorners_Rotate15);

            var deltaAngle = args.DeltaSum;

            // Shift snaps to 15° steps; for example, 0.3 rad (about 17.2°) rounds to one step,
            // 15°.
            if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift))
            {
                double snapAngle = 15.0 * Math.PI / 180.0;
                deltaAngle = Math.Round(deltaAngle / snapAngle) * snapAngle;
            }

            var rotCenter = args.RotationCenter;
            var ax = new Ax1(rotCenter, Dir.DZ);
            var rotationTransform = new Trsf();
            rotationTransform.SetRotation(ax, deltaAngle);

            var newPosition = _StartBodyPosition.Transformed(rotationTransform);
            Entity.Body.Position = newPosition;

            // Premultiplying applies the new turn after the existing orientation, i.e. about the
            // world Z axis.
            var deltaQuaternion = new Quaternion(Dir.DZ.ToVec(), deltaAngle);
            var newRotation = deltaQuaternion.Multiplied(_StartBodyRotation);
            Entity.Body.Rotation = newRotation;

            var rotTrsf = new Trsf(newRotation);
            rotTrsf.SetTranslationPart(newPosition.ToVec());
            // The handle box is the world bounds of the arc's corners under the new placement, so
            // it stays axis-aligned while the shape turns.
            var cornersWorld = _GetEllipticArcCorners();
            var box = new Bnd_Box();
            foreach (var pt in cornersWorld)
                box.Add(pt.Transformed(rotTrsf));
            _ScaleAction.Box = box;
            _ScaleAction.Transformation = default;

            // The HUD shows the angle of this drag, not the body's total rotation.
            double degrees = deltaAngle * 180.0 / Math.PI;
            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue("Rotation: " + degrees.ToInvariantString("F1") + "°");
        }

        /// <summary>
        /// The body was already changed during the preview, so finishing only commits a non-zero
        /// turn and restores the idle state.
        /// </summary>
        private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _IsRotating = false;

            if (!DoubleExtensions.IsEqual(args.DeltaSum, 0.0, 1e-10))
            {
                CommitChanges();
            }

            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            RemoveHintMessage();
            _UpdateHintMessage();
            _UpdateActions();
        }

        /// <summary>
        /// Previews a shear of the framework in world space; equal-radius arcs are ignored. The
        /// first event builds the parallelogram centre ± (centre→RimPoint1) ± (centre→RimPoint2),
        /// moves it to world space and keeps it with its bounding box and the start geometry. It
        /// also creates the outline lines. Each event then shears those start corners by the drag
        /// angle and refits the handle box around the result.
        /// </summary>
        private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            if (Entity.EqualRadius)
                return;

            if (!_IsSkewing)
            {
                _IsSkewing = true;
                _SkewHandleIndex = args.HandleIndex;

                var transformation = Entity.Body.GetTransformation();
                var center = Entity.Center;
                var rim1 = Entity.RimPoint1;
                var rim2 = Entity.RimPoint2;
                var vU = new Vec2d(center, rim1);
                var vV = new Vec2d(center, rim2);
                var corners = new[]
                {
                    new Pnt(center.X - vU.X - vV.X, center.Y - vU.Y - vV.Y, 0),
                    new Pnt(center.X + vU.X - vV.X, center.Y + vU.Y - vV.Y, 0),
                    new Pnt(center.X + vU.X + vV.X, center.Y + vU.Y + vV.Y, 0),
                    new Pnt(center.X - vU.X + vV.X, center.Y - vU.Y + vV.Y, 0)
                };
                _StartCorners = new Pnt[4];
                _StartBox = new Bnd_Box();
                for (int _i = 0; _i < 4; _i++)
                {
                    _StartCorners[_i] = corners[_i].Transformed(transformation);
                    _StartBox.Add(_StartCorners[_i]);
                }
                _StartBodyPosition = Entity.Body.Position;
                _StartBodyRotation = Entity.Body.Rotation;
                _StartRadiusX = Entity.RadiusX;
                _StartRadiusY = Entity.RadiusY;
                _StartRotation = Entity.Rotation;
                _StartCenter = Entity.Center;
                _SkewObbLines = new HintLine[4];
                for (int _i = 0; _i < 4; _i++)
                {
                    _SkewObbLines[_i] = new HintLine(WorkspaceController, HintStyle.Solid) { Color = Colors.ActionBlue };
                    Add(_SkewObbLines[_i]);
                }
            }
            SetHintMessage(Resources.Localization.Strings.Hint_SkewRadius);

            // Without captured start corners there is nothing to shear.
            if (_StartCorners == null || _StartCorners.Length == 0)
                return;
            var deltaAngle = args.DeltaSum;

            // Shift snaps to 5° steps.
            if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift))
            {
                double snapAngle = 5.0 * Math.PI / 180.0;
                deltaAngle = Math.Round(deltaAngle / snapAngle) * snapAngle;
            }

            // The negated angle for handles 5 and 6 is also the value stored in _CurrentSkewAngle
            // and reused when the skew is committed.
            if (args.HandleIndex == 5 || args.HandleIndex == 6)
            {
                deltaAngle = -deltaAngle;
            }

            _CurrentSkewAngle = deltaAngle;
            var min = _StartBox.CornerMin();
            var max = _StartBox.CornerMax();
            double tanA = Math.Tan(deltaAngle);

            var skewedCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                var c = _StartCorners[i];
                double x = c.X;
                double y = c.Y;

                // Each handle shears one axis and keeps one side of the start box fixed: 4 shifts
                // x with max Y fixed, 5 shifts y with max X fixed, 6 shifts x with min Y fixed,
                // and 7 shifts y with min X fixed. For example, with handle 4, box y 0..10 and
                // angle 10° (tan ≈ 0.176), a corner at y 0 moves 1.76 in x. Other indices leave
                // the corners unchanged.
                switch (args.HandleIndex)
                {
                    case 4:
                        x = c.X + (max.Y - c.Y) * tanA;
                        break;
                    case 5:
                        y = c.Y + (max.X - c.X) * tanA;
                        break;
                    case 6:
                        x = c.X + (c.Y - min.Y) * tanA;
                        break;
                    case 7:
                        y = c.Y + (c.X - min.X) * tanA;
                        break;
                }
                skewedCorners[i] = new Pnt(x, y, 0);
            }

            if (_SkewObbLines != null)
            {
                _SkewObbLines[0].Set(skewedCorners[0], skewedCorners[1]);
                _SkewObbLines[1].Set(skewedCorners[1], skewedCorners[2]);
                _SkewObbLines[2].Set(skewedCorners[2], skewedCorners[3]);
                _SkewObbLines[3].Set(skewedCorners[3], skewedCorners[0]);
            }

            // The handle box is the axis-aligned world bounds of the sheared corners, with its
            // rotation centre at their middle.
            var newOuterBox = new Bnd_Box();
            foreach (var pt in skewedCorners)
                newOuterBox.Add(pt);

            _ScaleAction.Box = newOuterBox;
            _ScaleAction.Transformation = default;
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;

            var nMin = newOuterBox.CornerMin();
            var nMax = newOuterBox.CornerMax();
            _ScaleAction.RotationCenter = new Pnt((nMin.X + nMax.X) / 2.0, (nMin.Y + nMax.Y) / 2.0, 0);
            double degrees = deltaAngle * 180.0 / Math.PI;
            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue("Skew: " + degrees.ToInvariantString("F1") + "°");
        }

        /// <summary>
        /// Ends a skew drag by removing the outline. It applies and commits the shear only when the
        /// angle is non-zero, the start corners exist and the handle was one of 4 to 7. It then
        /// clears the skew state and restores the idle layout.
        /// </summary>
        private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            if (_SkewObbLines != null)
            {
                foreach (var l in _SkewObbLines)
                    if (l != null) Remove(l);
                _SkewObbLines = null;
            }

            // The index is read before the reset below overwrites it with -1.
            int savedHandleIndex = _SkewHandleIndex;

            if (!DoubleExtensions.IsEqual(args.DeltaSum, 0.0, 1e-10) &&
                _StartCorners != null && _StartCorners.Length > 0 &&
                savedHandleIndex >= 4 && savedHandleIndex <= 7)
            {
                _ApplySkewTransform(savedHandleIndex);
                CommitChanges();
            }

            _IsSkewing = false;
            _CurrentSkewAngle = 0.0;
            _SkewHandleIndex = -1;
            _StartCorners = null;
            _StartBox = null;

            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            RemoveHintMessage();
            _UpdateHintMessage();
            _UpdateActions();
        }

        /// <summary>
        /// Commits the shear. It recomputes the sheared world corners exactly as the last preview
        /// did, from the start corners and _CurrentSkewAngle, and brings them into body-local
        /// coordinates. _ComputeRytzParameters then converts the parallelogram into centre, radii
        /// and rotation, the corners become the new framework, and the shape is rebuilt.
        /// </summary>
        private void _ApplySkewTransform(int handleIndex)
        {
            if (_StartCorners == null || _StartCorners.Length < 4) return;

            var min = _StartBox.CornerMin();
            var max = _StartBox.CornerMax();
            double tanA = Math.Tan(_CurrentSkewAngle);

            var worldCornersSkewed = new Pnt[4];

            for (int i = 0; i < 4; i++)
            {
                var c = _StartCorners[i];
                double x = c.X;
                double y = c.Y;

                switch (handleIndex)
                {
                    case 4:
                        x = c.X + (max.Y - c.Y) * tanA;
                        break;
                    case 5:
                        y = c.Y + (max.X - c.X) * tanA;
                        break;
                    case 6:
                        x = c.X + (c.Y - min.Y) * tanA;
                        break;
                    case 7:
                        y = c.Y + (c.X - min.X) * tanA;
                        break;
                }
                worldCornersSkewed[i] = new Pnt(x, y, 0);
            }

            // The skew preview leaves the body placement alone, so its inverse maps the world
            // corners back into the frame they were taken from.
            var worldToLocal = Entity.Body.GetTransformation().Inverted();
            var localCornersSkewed = new Pnt[4];
            for (int i = 0; i < 4; i++)
                localCornersSkewed[i] = worldCornersSkewed[i].Transformed(worldToLocal);

            var center = new Pnt((localCornersSkewed[0].X + localCornersSkewed[2].X) / 2.0,
                                 (localCornersSkewed[0].Y + localCornersSkewed[2].Y) / 2.0, 0);
            var halfU = new Vec(localCornersSkewed[0], localCornersSkewed[1]).Multiplied(0.5);
            var halfV = new Vec(localCornersSkewed[0], localCornersSkewed[3]).Multiplied(0.5);
            _ComputeRytzParameters(new Pnt2d(center.X, center.Y), new Vec2d(halfU.X, halfU.Y), new Vec2d(halfV.X, halfV.Y),
                out var outCenter, out double newRadiusX, out double newRadiusY, out double newRotation);
            _CurrentObbCorners = localCornersSkewed;
            Entity.SetGeometryBatch(outCenter, newRadiusX, newRadiusY, newRotation, 0, 0,
                new System.Collections.ObjectModel.ObservableCollection<Pnt>(localCornersSkewed));
            Entity.Make();
        }

        /// <summary>
        /// A mode switch changes which layout and hint apply, so both are refreshed.
        /// </summary>
        private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode)
        {
            _UpdateHintMessage();
            _UpdateActions();
        }

        /// <summary>
        /// A box-type switch changes between the AABB and OBB layouts and hints, so both are
        /// refreshed.
        /// </summary>
        private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType boxType)
        {
            _UpdateHintMessage();
            _UpdateActions();
        }

        /// <summary>
        /// Creates the four outline lines once per drag; later previews reuse them until
        /// _RemovePreviewLines runs.
        /// </summary>
        private void _EnsurePreviewLines()
        {
            if (_PreviewObbLines == null)
            {
                _PreviewObbLines = new HintLine[4];
                for (int _i = 0; _i < 4; _i++)
                {
                    _PreviewObbLines[_i] = new HintLine(WorkspaceController, HintStyle.Solid) { Color = Colors.ActionBlue };
                    Add(_PreviewObbLines[_i]);
                }
            }
        }

        /// <summary>
        /// Draws the closed outline from corner i to corner (i+1) mod 4; it does nothing without
        /// lines or with fewer than four corners.
        /// </summary>
        private void _UpdatePreviewLines(Pnt[] worldCorners)
        {
            if (_PreviewObbLines == null || worldCorners == null || worldCorners.Length < 4) return;
            for (int _i = 0; _i < 4; _i++)
                _PreviewObbLines[_i].Set(worldCorners[_i], worldCorners[(_i + 1) % 4]);
        }

        /// <summary>
        /// Removes the outline lines from the view and nulls the array, so the next drag creates
        /// them afresh.
        /// </summary>
        private void _RemovePreviewLines()
        {
            if (_PreviewObbLines != null)
            {
                foreach (var l in _PreviewObbLines)
                    if (l != null) Remove(l);
                _PreviewObbLines = null;
            }
        }
        /// <summary>
        /// Converts two conjugate semi-diameters v1 and v2 of an ellipse into its semi-axes and
        /// major-axis angle in degrees; the centre passes through unchanged. It uses a² + b² =
        /// |v1|² + |v2|² and a·b = |v1 × v2|, so a² and b² solve t² − (a² + b²)t + (ab)² = 0. For
        /// example, v1 = (2,0) and v2 = (1,1) give sum 6, cross 2 and root √20 ≈ 4.47, hence a ≈
        /// 2.29 and b ≈ 0.87. Both radii are floored at 0.001.
        /// </summary>
        private static void _ComputeRytzParameters(Pnt2d center, Vec2d v1, Vec2d v2, out Pnt2d outCenter, out double radiusX, out double radiusY, out double rotationDeg)
        {
            outCenter = center;

            double sqV1 = v1.SquareMagnitude();
            double sqV2 = v2.SquareMagnitude();
            double dot = v1.Dot(v2);

            // Perpendicular semi-diameters already are the axes; v1 gives radius X and the
            // rotation, even when it is the shorter one.
            if (Math.Abs(dot) < 1e-9)
            {
                radiusX = Math.Max(v1.Magnitude(), 0.001);
                radiusY = Math.Max(v2.Magnitude(), 0.001);
                rotationDeg = Math.Atan2(v1.Y, v1.X) * 180.0 / Math.PI;
                return;
            }

            double sum = sqV1 + sqV2;
            double crossMag = Math.Abs(v1.Crossed(v2));
            // Clamping the discriminant at zero absorbs rounding when the two axes are nearly
            // equal.
            double rootTerm = Math.Sqrt(Math.Max(0.0, sum * sum - 4.0 * crossMag * crossMag));
            double newRX = Math.Sqrt((sum + rootTerm) / 2.0);
            double newRY = Math.Sqrt(Math.Max(0.0, (sum - rootTerm) / 2.0));
            // The point v1·cos t + v2·sin t is farthest from the centre where tan 2t =
            // 2(v1·v2)/(|v1|² − |v2|²). Atan2 picks the maximum rather than the minimum, so this
            // direction is the major axis.
            double angle = 0.5 * Math.Atan2(2.0 * dot, sqV1 - sqV2);
            var newMajor = v1.Multiplied(Math.Cos(angle)).Added(v2.Multiplied(Math.Sin(angle)));
            // Normalizing only rescales the vector; the angle below depends on its direction
            // alone.
            if (newRX > 1e-9)
                newMajor = newMajor.Normalized().Multiplied(newRX);
            radiusX = Math.Max(newRX, 0.001);
            radiusY = Math.Max(newRY, 0.001);
            rotationDeg = Math.Atan2(newMajor.Y, newMajor.X) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Registers this editor type through the base class's RegisterEditor.
        /// </summary>
        [AutoRegister]
        internal static void Register()
        {
            RegisterEditor<EllipticArcEditor>();
        }
    }
}
