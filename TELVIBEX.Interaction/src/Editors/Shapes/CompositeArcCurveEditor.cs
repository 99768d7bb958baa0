/*
 * Edits a CompositeArcCurve by driving one BoxScaleLiveAction gizmo that can scale, move, rotate
 * and skew the curve's body. When no drag is running, _UpdateActions takes a snapshot of the
 * body's position, rotation, scale and skew. It also builds a local bounding box over the curve's
 * points and arc extremes, and the preview handlers work from this snapshot rather than from the
 * live entity. Each preview handler computes a candidate pose into the _Preview fields, draws hint
 * lines and re-places the gizmo. The matching finished handler writes those values to the entity,
 * commits, and takes a new snapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// Between drags the editor keeps no geometry of its own: all start values are derived again
    /// from Entity after each finished operation, mode change or shape change.
    /// </summary>
    public sealed class CompositeArcCurveEditor : Editor<CompositeArcCurve>
    {
        /// <summary>
        /// The single gizmo action; null while tools are stopped or while the curve has no body or
        /// fewer than two points.
        /// </summary>
        private BoxScaleLiveAction              _ScaleAction;
        /// <summary>
        /// Two HUD slots; the code below only ever creates and fills slot 0, lazily on the first
        /// preview that shows a label.
        /// </summary>
        private LabelHudElement[]               _HudElements = new LabelHudElement[2];
        /// <summary>
        /// Set on the first scale preview of a drag and cleared on each snapshot, so the two
        /// inversion flags below are latched once per drag from the first event's direction.
        /// </summary>
        private bool                            _IsDragInitialized;
        private bool                            _IsDragInvertedX;
        private bool                            _IsDragInvertedY;
        /// <summary>
        /// Snapshot of the curve's own points and segment midpoints in curve coordinates (before
        /// scale and skew), used to rebuild the local box.
        /// </summary>
        private List<Pnt2d>                     _StartPoints;
        private List<Pnt2d>                     _StartMidPoints;
        /// <summary>
        /// Bounding box in curve coordinates over the points and arc extremes; corner helpers and
        /// _ApplySkewTransform measure width, height and the min anchor from it.
        /// </summary>
        private Bnd_Box2d                       _StartLocalBox;
        /// <summary>
        /// Body pose and shape parameters at snapshot time; scale, move, rotate and skew previews
        /// all derive from these, so repeated preview events do not compound.
        /// </summary>
        private Pnt                             _StartPosition;
        private Quaternion                      _StartRotation;
        private double                          _StartSkewAngle;
        private double                          _StartSkewAngleY;
        private double                          _StartScaleX;
        private double                          _StartScaleY;
        /// <summary>
        /// World-space box and corners of the oriented box taken at the first skew preview of a
        /// drag; each later skew event shears these same start corners.
        /// </summary>
        private Bnd_Box                         _StartBox;
        private Pnt[]                           _StartCorners;
        /// <summary>
        /// World-space axis-aligned bounds of the transformed body, filled only by
        /// _UpdateActionsForAABB and read by AABB scaling and AABB moves.
        /// </summary>
        private double                          _StartAabbW;
        private double                          _StartAabbH;
        private Pnt                             _StartAabbMin;
        private Pnt                             _StartAabbMax;
        /// <summary>
        /// Drag flags; while any of them is true, _UpdateActions does nothing, so a shape change
        /// during a drag cannot replace the snapshot mid-drag.
        /// </summary>
        private bool                            _IsScaling;
        private bool                            _IsMoving;
        private bool                            _IsRotating;
        private bool                            _IsSkewing;
        /// <summary>
        /// Latest skew angle in radians after snapping and sign flipping.
        /// </summary>
        private double                          _CurrentSkewAngle;
        /// <summary>
        /// Gizmo handle index latched at the start of a skew drag.
        /// </summary>
        private int                             _SkewHandleIndex;
        private HintLine[]                      _SkewObbLines;
        /// <summary>
        /// Last preview corners in world space, in the order min/min, max/min, max/max, min/max of
        /// the local box.
        /// </summary>
        private Pnt[]                           _PreviewCorners;
        private HintLine[]                      _PreviewObbLines;
        /// <summary>
        /// Candidate pose and parameters computed during a preview; the finished handlers copy them
        /// to the entity, and a null position means nothing is written.
        /// </summary>
        private Pnt?                            _PreviewBodyPosition;
        private Quaternion?                     _PreviewBodyRotation;
        private double                          _PreviewScaleX;
        private double                          _PreviewScaleY;
        private double                          _PreviewSkewAngle;
        private double                          _PreviewSkewAngleY;

        /// <summary>
        /// Creates the four blue edge lines lazily and registers them with the editor; calling it
        /// again while they exist has no effect.
        /// </summary>
        private void _EnsurePreviewLines()
        {
            if (_PreviewObbLines == null)
            {
                _PreviewObbLines = new HintLine[4];

                for (int i = 0; i < 4; i++)
                {
                    _PreviewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
                    {
                        Color = Core.Colors.ActionBlue
                    };
                    Add(_PreviewObbLines[i]);
                }
            }
        }

        private void _UpdatePreviewLines(Pnt[] corners)
        {
            if (_PreviewObbLines == null || corners == null) return;

            for (int i = 0; i < 4; i++)
            {
                _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
            }
        }

        /// <summary>
        /// Also clears _PreviewCorners, so the OBB scale path's null-coalescing fallback starts
        /// fresh on the next drag.
        /// </summary>
        private void _RemovePreviewLines()
        {
            if (_PreviewObbLines != null)
            {
                foreach (var line in _PreviewObbLines)
                {
                    if (line != null) Remove(line);
                }
                _PreviewObbLines = null;
            }
            _PreviewCorners = null;
        }

        protected override void OnStart()
        {
            // Do not create actions automatically, wait for OnToolsStart.
        }

        /// <summary>
        /// Subscribes before showing the action so later shape edits refresh the gizmo; OnToolsStop
        /// removes this same handler.
        /// </summary>
        protected override void OnToolsStart()
        {
            Shape.ShapeChanged += _Shape_ShapeChanged;
            _ShowActions();
        }

        protected override void OnToolsStop()
        {
            // Removes both HUD slots and nulls them, so the lazy creation in the preview handlers
            // makes new labels next time.
            _HudElements.ForEach(Remove);
            _HudElements.Fill(null);
            _RemovePreviewLines();
            // Clears all drag flags so a later _UpdateActions takes a fresh snapshot even if a
            // drag was interrupted.
            _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;

            if (_SkewObbLines != null)
            {
                foreach (var line in _SkewObbLines)
                {
                    if (line != null) Remove(line);
                }
                _SkewObbLines = null;
            }

            // Unsubscribes each handler attached in _ShowActions before stopping the action, so a
            // stopped action cannot call back into this editor.
            if (_ScaleAction != null)
            {
                _ScaleAction.Preview       -= _ScaleAction_Preview;
                _ScaleAction.MovePreview   -= _ScaleAction_MovePreview;
                _ScaleAction.RotatePreview -= _ScaleAction_RotatePreview;
                _ScaleAction.SkewPreview   -= _ScaleAction_SkewPreview;
                _ScaleAction.Finished      -= _ScaleAction_Finished;
                _ScaleAction.MoveFinished  -= _ScaleAction_MoveFinished;
                _ScaleAction.RotateFinished-= _ScaleAction_RotateFinished;
                _ScaleAction.SkewFinished  -= _ScaleAction_SkewFinished;
                _ScaleAction.ModeChanged   -= _ScaleAction_ModeChanged;
                _ScaleAction.BoxTypeChanged-= _ScaleAction_BoxTypeChanged;
                _ScaleAction.Stop();
            }
            _ScaleAction = null;
            
            Shape.ShapeChanged -= _Shape_ShapeChanged;
        }

        /// <summary>
        /// The handler ignores changes to shapes other than this editor's Entity. It creates the
        /// action if an earlier call gave up for too few points, otherwise it only refreshes the
        /// box.
        /// </summary>
        private void _Shape_ShapeChanged(Shape shape)
        {
            if (shape != Entity) return;
            if (_ScaleAction == null)
                _ShowActions();
            else
                _UpdateActions();
        }

        /// <summary>
        /// Needs a body and at least two points; otherwise it stops every running action and drops
        /// the reference, and a later shape change can retry.
        /// </summary>
        private void _ShowActions()
        {
            if (Entity?.Body == null || Entity.Points.Count < 2)
            {
                StopAllActions();
                _ScaleAction = null;
                return;
            }

            if (_ScaleAction == null)
            {
                // Created and subscribed only once per tools session; later calls reach only
                // _UpdateActions.
                _ScaleAction = new BoxScaleLiveAction(true, Entity.Body);
                _ScaleAction.Preview       += _ScaleAction_Preview;
                _ScaleAction.MovePreview   += _ScaleAction_MovePreview;
                _ScaleAction.RotatePreview += _ScaleAction_RotatePreview;
                _ScaleAction.SkewPreview   += _ScaleAction_SkewPreview;
                _ScaleAction.Finished      += _ScaleAction_Finished;
                _ScaleAction.MoveFinished  += _ScaleAction_MoveFinished;
                _ScaleAction.RotateFinished+= _ScaleAction_RotateFinished;
                _ScaleAction.SkewFinished  += _ScaleAction_SkewFinished;
                _ScaleAction.ModeChanged   += _ScaleAction_ModeChanged;
                _ScaleAction.BoxTypeChanged+= _ScaleAction_BoxTypeChanged;
                
                _UpdateHintMessage();
                StartAction(_ScaleAction);
            }
            // Runs on both paths so a freshly created action gets its box and transformation
            // straight away.
            _UpdateActions();
        }

        /// <summary>
        /// Applies the curve's linear scale and shear model: x' = x·scaleX + y·tan(skewX), y' =
        /// y·scaleY + x·tan(skewY), with angles in degrees and Z forced to 0. Example: point (2,1)
        /// with scales 1 and skewX 45° gives (3,1).
        /// </summary>
        private Pnt _TransformToBodyLocal(Pnt2d pt, double scaleX, double scaleY, double skewAngleX, double skewAngleY)
        {
            double kx = Math.Tan(skewAngleX.ToRad());
            double ky = Math.Tan(skewAngleY.ToRad());
            return new Pnt(pt.X * scaleX + pt.Y * kx, pt.Y * scaleY + pt.X * ky, 0);
        }

        /// <summary>
        /// Corners of the start local box mapped with the entity's current scale and skew, in
        /// body-local space before rotation and translation; the order is min/min, max/min,
        /// max/max, min/max.
        /// </summary>
        private Pnt[] _GetLocalCorners()
        {
            double xMin = 0, yMin = 0, xMax = 0, yMax = 0;
            _StartLocalBox.Get(ref xMin, ref yMin, ref xMax, ref yMax);

            Pnt2d p1 = new Pnt2d(xMin, yMin);
            Pnt2d p2 = new Pnt2d(xMax, yMin);
            Pnt2d p3 = new Pnt2d(xMax, yMax);
            Pnt2d p4 = new Pnt2d(xMin, yMax);

            return new[]
            {
                _TransformToBodyLocal(p1, Entity.ScaleX, Entity.ScaleY, Entity.SkewAngle, Entity.SkewAngleY),
                _TransformToBodyLocal(p2, Entity.ScaleX, Entity.ScaleY, Entity.SkewAngle, Entity.SkewAngleY),
                _TransformToBodyLocal(p3, Entity.ScaleX, Entity.ScaleY, Entity.SkewAngle, Entity.SkewAngleY),
                _TransformToBodyLocal(p4, Entity.ScaleX, Entity.ScaleY, Entity.SkewAngle, Entity.SkewAngleY)
            };
        }

        /// <summary>
        /// Mode and box-type changes both re-place the gizmo and change the hint, then request a
        /// redraw of the workspace.
        /// </summary>
        private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode args)
        {
            _UpdateActions();
            _UpdateHintMessage();
            WorkspaceController.Invalidate(false, false);
        }

        private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType args)
        {
            _UpdateActions();
            _UpdateHintMessage();
            WorkspaceController.Invalidate(false, false);
        }

        /// <summary>
        /// Does nothing during a drag. Otherwise it takes the snapshot and places the gizmo for the
        /// current mode: rotate mode uses the world bounds of the body, and scale mode uses either
        /// the axis-aligned or the oriented box.
        /// </summary>
        private void _UpdateActions()
        {
            if (_ScaleAction == null) return;

            if (!_IsScaling && !_IsMoving && !_IsRotating && !_IsSkewing)
            {
                _StartPosition = Entity.Body.Position;
                _StartRotation = Entity.Body.Rotation;
                _StartSkewAngle = Entity.SkewAngle;
                _StartSkewAngleY = Entity.SkewAngleY;
                _StartScaleX = Entity.ScaleX;
                _StartScaleY = Entity.ScaleY;
                _IsDragInitialized = false;
                
                // Copied into lists so later edits of the entity do not change the snapshot.
                _StartPoints = Entity.Points.ToList();
                _StartMidPoints = Entity.SegmentMidPoints.ToList();
                
                _StartLocalBox = new Bnd_Box2d();
                if (_StartPoints.Count > 0)
                {
                    foreach (var pt in _StartPoints)
                    {
                        _StartLocalBox.Add(pt);
                    }
                    
                    // The first arc is taken through points 0, 1 and 2. Each later point i extends
                    // the chain: first through the stored midpoint i-3, else as an arc tangent to
                    // the previous one. If neither can be built, the chain stops and the box keeps
                    // only the points and the arcs found so far.
                    if (_StartPoints.Count >= 3 && CompositeArcCurve.CalculateThreePointArc(_StartPoints[0], _StartPoints[1], _StartPoints[2], out var prevArc))
                    {
                        _AddArcToBox(_StartLocalBox, prevArc);
                        
                        for (int i = 3; i < _StartPoints.Count; i++)
                        {
                            ArcCurve nextArc = null;
                            bool handled = false;
                            
                            int segmentIdx = i - 3;
                            if (_StartMidPoints != null && segmentIdx >= 0 && segmentIdx < _StartMidPoints.Count)
                            {
                                if (CompositeArcCurve.CalculateThreePointArc(_StartPoints[i-1], _StartMidPoints[segmentIdx], _StartPoints[i], out nextArc))
                                {
                                    handled = true;
                                }
                            }
                            
                            if (!handled)
                            {
                                if (CompositeArcCurve.CalculateTangentArc(prevArc, _StartPoints[i-1], _StartPoints[i], out nextArc))
                                {
                                    handled = true;
                                }
                            }
                            
                            if (!handled) break;
                            
                            _AddArcToBox(_StartLocalBox, nextArc);
                            prevArc = nextArc;
                        }
                    }
                }
                else
                {
                    // With no points, a 10 by 10 box at the origin stands in so that later
                    // divisions by width and height stay finite.
                    _StartLocalBox.Update(0, 0, 10, 10);
                }

                if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
                {
                    // Rotate mode works in world space: the box spans the transformed body, the
                    // gizmo transformation is identity, and rotation turns about the box centre in
                    // XY with Z set to 0.
                    var body = Entity.Body.GetTransformedBRep(false);
                    if (body != null && !body.IsNull())
                    {
                        var box = new Bnd_Box();
                        BRepBndLib.Add(body, box);
                        if (!box.IsVoid())
                        {
                            _ScaleAction.Box = box;
                            _ScaleAction.Transformation = new Trsf();
                            _ScaleAction.SkewX = 0;
                            _ScaleAction.SkewY = 0;
                            var min = box.CornerMin();
                            var max = box.CornerMax();
                            _ScaleAction.RotationCenter = new Pnt((min.X + max.X) / 2.0, (min.Y + max.Y) / 2.0, 0);
                            return;
                        }
                    }
                }
                else
                {
                    if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
                    {
                        _UpdateActionsForAABB();
                        return;
                    }
                    else
                    {
                        _UpdateActionsForOBB();
                    }
                }
            }
        }

        /// <summary>
        /// Arc angles are handled as degrees. Besides both end points, it adds the ellipse point at
        /// each multiple of 90° from StartAngle up to EndAngle, where the X or Y extremes lie.
        /// Example: start 30 and end 200 add the points at 90 and 180; 270 lies past the end.
        /// </summary>
        private void _AddArcToBox(Bnd_Box2d box, ArcCurve arc)
        {
            box.Add(arc.StartPoint);
            box.Add(arc.EndPoint);
            
            double start = arc.StartAngle;
            double end = arc.EndAngle;
            
            double step = 90;
            double curr = Math.Ceiling(start / step) * step;
            
            while (curr <= end)
            {
                double rad = curr * System.Math.PI / 180.0;
                double cx = arc.Center.X + arc.RadiusX * Math.Cos(rad);
                double cy = arc.Center.Y + arc.RadiusY * Math.Sin(rad);
                box.Add(new Pnt2d(cx, cy));
                
                curr += step;
            }
        }

        /// <summary>
        /// Turns the oriented box into a gizmo box at the origin plus a transform. The edge p0→p1
        /// sets the rotation angle, and both edges are rotated back by that angle, giving width w,
        /// height h and a horizontal shear skewX. Example: local box (0,0)-(3,2) with scale 2 and
        /// 45° skew gives p1 (6,0) and p3 (2,2), so w=6, h=2, skewX=2, and SkewX is atan(1), or 45°
        /// in radians.
        /// </summary>
        private void _UpdateActionsForOBB()
        {
            var localCorners = _GetLocalCorners();
            Pnt p0 = localCorners[0];
            Pnt p1 = localCorners[1];
            Pnt p3 = localCorners[3];

            Vec v0 = new Vec(p0, p1);
            Vec v1 = new Vec(p0, p3);
            
            double angle = Math.Atan2(v0.Y, v0.X);
            Vec v0Local = v0.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
            Vec v1Local = v1.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
            
            double w = v0Local.X;
            double h = v1Local.Y;
            double skewX = v1Local.X;
            
            bool mirroredY = false;
            // A negative height means the second edge points below the first; the box is mirrored
            // in Y instead of being given a negative size.
            if (h < 0)
            {
                h = -h;
                mirroredY = true;
            }
            
            // Sizes are clamped to 0.001 so the gizmo box never becomes empty and skewXRatio never
            // divides by zero; the 0.1 depth gives the flat box some thickness.
            double scaleX = Math.Max(w, 0.001);
            double scaleY = Math.Max(h, 0.001);
            
            // Update action box size
            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(scaleX, scaleY, 0.1));
            double skewXRatio = skewX / scaleY;
            
            // The transform is composed so that the mirror applies first, then the rotation by
            // angle about Z, then the translation to p0, and finally the body transform, because
            // the corners are still in body-local space.
            Trsf localToWorld = new Trsf();
            if (mirroredY)
            {
                localToWorld.SetMirror(Ax2.ZOX);
            }
            
            Trsf rotTrsf = new Trsf();
            rotTrsf.SetRotation(Ax1.OZ, angle);
            localToWorld = rotTrsf.Multiplied(localToWorld);
            
            Trsf transTrsf = new Trsf();
            transTrsf.SetTranslation(p0.ToVec());
            localToWorld = transTrsf.Multiplied(localToWorld);
            
            // Compose with current body transform
            Trsf bodyTrsf = Entity.Body.GetTransformation();
            _ScaleAction.Transformation = bodyTrsf.Multiplied(localToWorld);
            _ScaleAction.SkewX = Math.Atan(skewXRatio);
            _ScaleAction.SkewY = 0.0;
        }

        /// <summary>
        /// Places an axis-aligned gizmo over the world bounds of the transformed body and records
        /// those bounds for AABB scaling. If the body has no shape, it switches the action to OBB
        /// and places an oriented box instead; if the bounds are void, the gizmo stays as it was.
        /// </summary>
        private void _UpdateActionsForAABB()
        {
            var body = Entity.Body.GetTransformedBRep(false);
            if (body == null || body.IsNull())
            {
                _ScaleAction.BoxType = BoxScaleLiveAction.BoundingBoxType.OBB;
                _UpdateActionsForOBB();
                return;
            }

            var box = new Bnd_Box();
            BRepBndLib.Add(body, box);
            if (box.IsVoid()) return;

            double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
            box.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
            _StartAabbMin = new Pnt(xmin, ymin, zmin);
            _StartAabbMax = new Pnt(xmax, ymax, zmax);
            _StartAabbW = (xmax - xmin);
            _StartAabbH = (ymax - ymin);

            // The box is given zero depth here, and its world placement is carried only by the
            // translation to the minimum corner.
            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(_StartAabbW, _StartAabbH, 0));
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;
            _ScaleAction.Transformation = new Trsf(_StartAabbMin.ToVec());
        }

        /// <summary>
        /// Rotate mode takes precedence over the box type when choosing the hint.
        /// </summary>
        private void _UpdateHintMessage()
        {
            if (_ScaleAction == null) return;

            if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
            {
                SetHintMessage(Strings.Hint_Rotate_Black_Tilt);
            }
            else if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                SetHintMessage(Strings.Hint_AABB_Scale_Green);
            }
            else
            {
                SetHintMessage(Strings.Hint_OBB_Scale_Red);
            }
        }

        /// <summary>
        /// Setting the flag first stops _UpdateActions from replacing the snapshot while the drag
        /// runs.
        /// </summary>
        private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            _IsScaling = true;

            if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                _ProcessAABBScale(args);
                return;
            }

            _ProcessOBBScale(args);
        }
        
        /// <summary>
        /// Same corners as _GetLocalCorners but built from the start scale and skew, so previews
        /// stay anchored to the pre-drag shape even after the entity is written.
        /// </summary>
        private Pnt[] _GetStartLocalCorners()
        {
            double xMin = 0, yMin = 0, xMax = 0, yMax = 0;
            _StartLocalBox.Get(ref xMin, ref yMin, ref xMax, ref yMax);
            Pnt2d p1 = new Pnt2d(xMin, yMin);
            Pnt2d p2 = new Pnt2d(xMax, yMin);
            Pnt2d p3 = new Pnt2d(xMax, yMax);
            Pnt2d p4 = new Pnt2d(xMin, yMax);
            return new[]
            {
                _TransformToBodyLocal(p1, _StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY),
                _TransformToBodyLocal(p2, _StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY),
                _TransformToBodyLocal(p3, _StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY),
                _TransformToBodyLocal(p4, _StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY)
            };
        }

        /// <summary>
        /// Scales the start oriented box along its own edges. It snaps sizes if asked, derives a
        /// new width and height, rescales each corner about an anchor, maps the corners to world
        /// space, and then lets _ApplySkewTransform turn them into a candidate scale, skew and
        /// position.
        /// </summary>
        private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
        {
            SetHintMessage(Strings.Hint_OBB_Mode_Snap);

            var localCorners = _GetStartLocalCorners();
            Pnt p0_local = localCorners[0];
            Pnt p1_local = localCorners[1];
            Pnt p3_local = localCorners[3];

            // Determine start axes and dims using 3 corners
            Vec v0 = new Vec(p0_local, p1_local);
            Vec v1 = new Vec(p0_local, p3_local);
            double startW = v0.Magnitude();
            double startH = v1.Magnitude();

            if (!_IsDragInitialized)
            {
                // Because the flags are latched from the first event, the delta sign follows
                // DeltaSum. Example: Direction.X = -1 and DeltaSum = 5 give delta.X = 5·(-1)·(-1)
                // = 5.
                _IsDragInvertedX = args.Direction.X < 0;
                _IsDragInvertedY = args.Direction.Y < 0;
                _IsDragInitialized = true;
            }

            var delta = new XY(args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1), 
                               args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));

            // Shift scales about the centre, so both opposite edges move and the delta is doubled.
            // The doubling comes before grid snapping, so with Ctrl as well the final size lands on
            // the grid.
            bool shift = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
            if (shift) delta.Multiply(2);

            // Ctrl rounds the target size, not the delta, to the grid step, and only on axes that
            // moved. Example: startW 7.3 and delta 2.4 with grid 1 give target 10, so delta.X
            // becomes 2.7.
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                if (delta.X != 0)
                {
                    double targetW = startW + delta.X;
                    targetW = Maths.RoundToNearest(targetW, WorkspaceController.Workspace.GridStep);
                    delta.X = targetW - startW;
                }
                if (delta.Y != 0)
                {
                    double targetH = startH + delta.Y;
                    targetH = Maths.RoundToNearest(targetH, WorkspaceController.Workspace.GridStep);
                    delta.Y = targetH - startH;
                }
            }

            // Near-zero sizes are pushed to ±0.001, keeping any flip the drag produced;
            // Math.Sign(0) is 0, so an exact zero is caught by the next two lines. A negative size
            // mirrors the box.
            double newW = startW + delta.X;
            double newH = startH + delta.Y;
            if (Math.Abs(newW) < 0.001) newW = 0.001 * Math.Sign(newW);
            if (Math.Abs(newH) < 0.001) newH = 0.001 * Math.Sign(newH);
            if (newW == 0) newW = 0.001;
            if (newH == 0) newH = 0.001;

            double scaleRatioX = newW / startW;
            // Only the height ratio guards against a zero start size.
            double scaleRatioY = startH != 0 ? newH / startH : 1.0;

            // Determine scaling anchor
            double anchorX = 0, anchorY = 0;
            if (shift)
            {
                anchorX = 0.5;
                anchorY = 0.5;
            }
            else
            {
                if (args.Direction.X > 0) anchorX = 0;
                else if (args.Direction.X < 0) anchorX = 1;
                else anchorX = 0.5;

                if (args.Direction.Y > 0) anchorY = 0;
                else if (args.Direction.Y < 0) anchorY = 1;
                else anchorY = 0.5;
            }
            
            // Interpolate scale ratios in local directions to account for potential shear
            Vec ux = new Vec(p0_local, p1_local);
            Vec uy = new Vec(p0_local, p3_local);
            
            // The determinant of the two edge vectors tells whether the box still spans an area; a
            // sheared box keeps a non-zero value.
            double det = ux.X * uy.Y - ux.Y * uy.X;
            Pnt anchor = p0_local.Translated(ux.Multiplied(anchorX).Added(uy.Multiplied(anchorY)));

            Pnt[] scaledCornersLocal = new Pnt[4];
            if (Math.Abs(det) < 1e-10)
            {
                // Degenerate: fall back to axis scaling
                Vec axisX = ux.Normalized();
                // Fallback frame: an orthonormal pair built from the first edge, used when the two
                // edges are parallel and cannot serve as a basis.
                Vec axisY = new Vec(-axisX.Y, axisX.X, 0);
                for (int i = 0; i < 4; i++)
                {
                    Vec relativePos = new Vec(anchor, localCorners[i]);
                    double localX = relativePos.Dot(axisX) * scaleRatioX;
                    double localY = relativePos.Dot(axisY) * scaleRatioY;
                    scaledCornersLocal[i] = anchor.Translated(axisX.Multiplied(localX).Added(axisY.Multiplied(localY)));
                }
            }
            else
            {
                for (int i = 0; i < 4; i++)
                {
                    Vec relativePos = new Vec(anchor, localCorners[i]);
                    // (V = alphaX * ux + alphaY * uy)
                    double alphaX = (relativePos.X * uy.Y - relativePos.Y * uy.X) / det;
                    double alphaY = (ux.X * relativePos.Y - ux.Y * relativePos.X) / det;
                    
                    Vec scaledPos = ux.Multiplied(alphaX * scaleRatioX).Added(uy.Multiplied(alphaY * scaleRatioY));
                    scaledCornersLocal[i] = anchor.Translated(scaledPos);
                }
            }

            // Map back to world space
            var trsf = new Trsf(_StartRotation, _StartPosition.ToVec());
            Pnt[] scaledCornersWorld = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                scaledCornersWorld[i] = scaledCornersLocal[i].Transformed(trsf);
            }
            
            // Sets _PreviewCorners to these corners, so the next line places the gizmo on exactly
            // the shape that the finished handler would apply.
            _ApplySkewTransform(scaledCornersWorld, true);
            _UpdateActionsForOBBWithPreviewCorners(_PreviewCorners ?? scaledCornersWorld);
            _UpdateHudForOBB(Math.Abs(newW), Math.Abs(newH));
        }

        /// <summary>
        /// Same decomposition as _UpdateActionsForOBB, but the corners are already in world space,
        /// so no body transform is added.
        /// </summary>
        private void _UpdateActionsForOBBWithPreviewCorners(Pnt[] worldCorners)
        {
            Pnt p0 = worldCorners[0];
            Pnt p1 = worldCorners[1];
            Pnt p3 = worldCorners[3];

            Vec v0 = new Vec(p0, p1);
            Vec v1 = new Vec(p0, p3);

            double angle = Math.Atan2(v0.Y, v0.X);
            Vec v0Local = v0.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
            Vec v1Local = v1.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);

            double w     = v0Local.X;
            double h     = v1Local.Y;
            double skewX = v1Local.X;

            bool mirroredY = false;
            if (h < 0)
            {
                h = -h;
                mirroredY = true;
            }

            double scaleX = Math.Max(w, 0.001);
            double scaleY = Math.Max(h, 0.001);

            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(scaleX, scaleY, 0.1));
            double skewXRatio = skewX / scaleY;

            Trsf localToWorld = new Trsf();
            if (mirroredY)
            {
                localToWorld.SetMirror(Ax2.ZOX);
            }

            Trsf rotTrsf = new Trsf();
            rotTrsf.SetRotation(Ax1.OZ, angle);
            localToWorld = rotTrsf.Multiplied(localToWorld);

            Trsf transTrsf = new Trsf();
            transTrsf.SetTranslation(p0.ToVec());
            localToWorld = transTrsf.Multiplied(localToWorld);

            _ScaleAction.Transformation = localToWorld;
            _ScaleAction.SkewX = Math.Atan(skewXRatio);
            _ScaleAction.SkewY = 0.0;
        }

        /// <summary>
        /// Shows absolute sizes so a flipped box still reads positive.
        /// </summary>
        private void _UpdateHudForOBB(double w, double h)
        {
            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }

            _HudElements[0].SetValue($"W: {w:F2}, H: {h:F2}");
        }

        /// <summary>
        /// Scales the body's world bounds along world X and Y about an anchor. It then works out
        /// which position, scale and skew would produce that stretch of the body frame, and it
        /// moves the gizmo so the box follows the mouse.
        /// </summary>
        private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
        {
            SetHintMessage(Strings.Hint_AABB_Mode_Flip);

            if (!_IsDragInitialized)
            {
                _IsDragInvertedX = args.Direction.X < 0;
                _IsDragInvertedY = args.Direction.Y < 0;
                _IsDragInitialized = true;
            }

            // Transform mouse drag delta to X/Y frame to compute absolute target sizes
            var delta = new XY(args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1), 
                               args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));

            bool shift = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
            if (shift)
            {
                delta.Multiply(2);
            }

            // Calculate target AABB dimensions (both edges move consistently)
            double aabbW = _StartAabbW + delta.X;
            double aabbH = _StartAabbH + delta.Y;

            // Divides by the start size; a zero-width bounding box would make these ratios
            // non-finite.
            double scaleX = aabbW / _StartAabbW;
            double scaleY = aabbH / _StartAabbH;

            if (Math.Abs(scaleX) < 0.001) scaleX = 0.001 * Math.Sign(scaleX);
            if (Math.Abs(scaleY) < 0.001) scaleY = 0.001 * Math.Sign(scaleY);
            if (scaleX == 0) scaleX = 0.001;
            if (scaleY == 0) scaleY = 0.001;

            // Calculate anchor in world space based on drag direction flip
            double anchorX = _IsDragInvertedX ? _StartAabbMax.X : _StartAabbMin.X;
            double anchorY = _IsDragInvertedY ? _StartAabbMax.Y : _StartAabbMin.Y;

            if (shift)
            {
                anchorX = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
                anchorY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
            }

            // Compute preview body state params so the origin did not jump
            double s0x = _StartScaleX, s0y = _StartScaleY;
            double k0x = Math.Tan((_StartSkewAngle).ToRad());
            double k0y = Math.Tan((_StartSkewAngleY).ToRad());
            // Three points span the body frame: its origin and the images of the local unit
            // vectors, (scaleX, tan skewY) and (tan skewX, scaleY), following
            // _TransformToBodyLocal. They are moved into world space with the start pose, so the
            // world-axis scale can be applied to them.
            Pnt p0 = new Pnt(0, 0, 0);
            Pnt px = new Pnt(s0x, k0y, 0);
            Pnt py = new Pnt(k0x, s0y, 0);

            Trsf currentTrsf = new Trsf(_StartRotation, _StartPosition.ToVec());
            p0.Transform(currentTrsf);
            px.Transform(currentTrsf);
            py.Transform(currentTrsf);

            void applyAabbTransform(ref Pnt p)
            {
                p.X = anchorX + (p.X - anchorX) * scaleX;
                p.Y = anchorY + (p.Y - anchorY) * scaleY;
            }

            applyAabbTransform(ref p0);
            applyAabbTransform(ref px);
            applyAabbTransform(ref py);

            // The scaled origin becomes the new body position, so the curve stays put relative to
            // the anchor instead of jumping.
            _PreviewBodyPosition = p0;

            Vec vx = new Vec(p0, px);
            Vec vy = new Vec(p0, py);
            // Rotating the scaled frame vectors back by the body rotation reads off the new
            // parameters. Example: with no rotation or skew and scaleX 2 about an anchor at the
            // origin, px goes from (1,0) to (2,0), so ScaleX is 2 and SkewAngleY is 0.
            Trsf invRot = new Trsf(Entity.Body.Rotation, Vec.Zero).Inverted();
            vx.Transform(invRot);
            vy.Transform(invRot);

            _PreviewScaleX = vx.X;
            _PreviewSkewAngleY = (Math.Atan(vx.Y)).ToDeg();
            _PreviewScaleY = vy.Y;
            _PreviewSkewAngle = (Math.Atan(vy.X)).ToDeg();

            // Calculate preview corners based on drag direction
            bool invX = _IsDragInvertedX;
            bool invY = _IsDragInvertedY;

            Pnt[] newCorners = new Pnt[4];
            // Preview corners of the new world rectangle, built outward from whichever corner or
            // centre is pinned.
            if (shift)
            {
                // Anchor is the centre
                newCorners[0] = new Pnt(anchorX - aabbW / 2.0, anchorY - aabbH / 2.0, 0);
                newCorners[1] = new Pnt(anchorX + aabbW / 2.0, anchorY - aabbH / 2.0, 0);
                newCorners[2] = new Pnt(anchorX + aabbW / 2.0, anchorY + aabbH / 2.0, 0);
                newCorners[3] = new Pnt(anchorX - aabbW / 2.0, anchorY + aabbH / 2.0, 0);
            }
            else if (!invX && !invY)
            {
                // Anchor is Min X, Min Y
                newCorners[0] = new Pnt(anchorX, anchorY, 0);
                newCorners[1] = new Pnt(anchorX + aabbW, anchorY, 0);
                newCorners[2] = new Pnt(anchorX + aabbW, anchorY + aabbH, 0);
                newCorners[3] = new Pnt(anchorX, anchorY + aabbH, 0);
            }
            else if (invX && !invY)
            {
                // Anchor is max X, Min Y
                newCorners[0] = new Pnt(anchorX - aabbW, anchorY, 0);
                newCorners[1] = new Pnt(anchorX, anchorY, 0);
                newCorners[2] = new Pnt(anchorX, anchorY + aabbH, 0);
                newCorners[3] = new Pnt(anchorX - aabbW, anchorY + aabbH, 0);
            }
            else if (!invX && invY)
            {
                // Anchor is min X, Max Y
                newCorners[0] = new Pnt(anchorX, anchorY - aabbH, 0);
                newCorners[1] = new Pnt(anchorX + aabbW, anchorY - aabbH, 0);
                newCorners[2] = new Pnt(anchorX + aabbW, anchorY, 0);
                newCorners[3] = new Pnt(anchorX, anchorY, 0);
            }
            else
            {
                // Anchor is Max X, Max Y
                newCorners[0] = new Pnt(anchorX - aabbW, anchorY - aabbH, 0);
                newCorners[1] = new Pnt(anchorX, anchorY - aabbH, 0);
                newCorners[2] = new Pnt(anchorX, anchorY, 0);
                newCorners[3] = new Pnt(anchorX - aabbW, anchorY, 0);
            }

            _PreviewCorners = newCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(newCorners);

            // Matrix Offset Calculation
            Vec offset = new Vec();
            
            if (delta.X != 0 && (invX || shift))
            {
                offset.X -= delta.X;
            }

            if (delta.Y != 0 && (invY || shift))
            {
                offset.Y -= delta.Y;
            }

            // With Shift the delta was doubled, so half of it shifts the origin and the centre
            // stays fixed: min 10 and width 4 with delta 6 span 7 to 17 around centre 12.
            if (shift)
            {
                offset.Scale(0.5);
            }

            // Update Box & Transform
            double actionW = Math.Max(Math.Abs(aabbW), 0.001);
            double actionH = Math.Max(Math.Abs(aabbH), 0.001);

            Pnt tPnt = _StartAabbMin.Translated(offset);

            // A flipped size is shown as a positive box whose origin moves by the negative size.
            if (aabbW < 0) tPnt.X += aabbW;
            if (aabbH < 0) tPnt.Y += aabbH;

            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(actionW, actionH, 0));
            _ScaleAction.SetTransformationDuringDrag(new Trsf(tPnt.ToVec()));

            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue($"Scale: {scaleX:F2} x {scaleY:F2}");
        }

        /// <summary>
        /// Clearing the flag before _UpdateActions lets it take the new snapshot from the updated
        /// entity. The entity is written whenever a preview exists, but CommitChanges runs only for
        /// a non-zero drag.
        /// </summary>
        private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            _IsScaling = false;

            if (_PreviewBodyPosition.HasValue)
            {
                Entity.Body.Position = _PreviewBodyPosition.Value;
                Entity.ScaleX        = _PreviewScaleX;
                Entity.ScaleY        = _PreviewScaleY;
                Entity.SkewAngle     = _PreviewSkewAngle;
                Entity.SkewAngleY    = _PreviewSkewAngleY;
            }

            _RemovePreviewLines();
            _PreviewBodyPosition = null;

            if (!args.DeltaSum.IsEqual(0.0, double.Epsilon))
            {
                CommitChanges();
            }

            _UpdateHintMessage();
            _UpdateActions();
        }

        /// <summary>
        /// Moves the start pose by the drag in world space. Ctrl rounds the resulting position, not
        /// the delta, to the grid: start X 3.2 with delta 1.1 gives 4.3, which rounds to 4, so
        /// delta.X becomes 0.8.
        /// </summary>
        private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            _IsMoving = true;

            SetHintMessage(Strings.Hint_DragInsideBBox_Move);

            Vec delta = args.DeltaSum;
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
            {
                double newX = Maths.RoundToNearest(_StartPosition.X + delta.X, WorkspaceController.Workspace.GridStep);
                double newY = Maths.RoundToNearest(_StartPosition.Y + delta.Y, WorkspaceController.Workspace.GridStep);
                delta = new Vec(newX - _StartPosition.X, newY - _StartPosition.Y, 0);
            }

            // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
            Vec worldDelta = delta;
            _PreviewBodyPosition = _StartPosition.Translated(worldDelta);

            // Generate preview corners for rendering
            var localCorners = _GetStartLocalCorners();
            // Preview corners keep the current rotation and only move the translation to the
            // candidate position.
            Trsf trsf = new Trsf(Entity.Body.Rotation);
            trsf.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());

            Pnt[] previewCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                previewCorners[i] = localCorners[i].Transformed(trsf);
            }

            _PreviewCorners = previewCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(previewCorners);

            // Dynamically set box and transform for drawing the box visual gizmos properly at all times
            if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                Pnt minPos = _StartAabbMin.Translated(worldDelta);
                _ScaleAction.SetTransformationDuringDrag(new Trsf(minPos.ToVec()));
            }
            else
            {
                _UpdateActionsForOBBWithPreview();
            }
        }

        /// <summary>
        /// Rebuilds the oriented gizmo from the start corners and the candidate position, and hands
        /// box, transform and skew to the action together. _PreviewBodyPosition must be set before
        /// the call.
        /// </summary>
        private void _UpdateActionsForOBBWithPreview()
        {
            var localCorners = _GetStartLocalCorners();
            Pnt p0 = localCorners[0];
            Pnt p1 = localCorners[1];
            Pnt p3 = localCorners[3];

            Vec v0 = new Vec(p0, p1);
            Vec v1 = new Vec(p0, p3);
            
            double angle = Math.Atan2(v0.Y, v0.X);
            Vec v0Local = v0.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
            Vec v1Local = v1.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
            
            double w = v0Local.X;
            double h = v1Local.Y;
            double skewX = v1Local.X;
            
            bool mirroredY = false;
            if (h < 0)
            {
                h = -h;
                mirroredY = true;
            }
            
            double scaleX = Math.Max(w, 0.001);
            double scaleY = Math.Max(h, 0.001);
            Bnd_Box box = new Bnd_Box(Pnt.Origin, new Pnt(scaleX, scaleY, 0.1));
            double skewXRatio = skewX / scaleY;
            
            Trsf localToWorld = new Trsf();
            if (mirroredY)
            {
                localToWorld.SetMirror(Ax2.ZOX);
            }
            
            Trsf rotTrsf = new Trsf();
            rotTrsf.SetRotation(Ax1.OZ, angle);
            localToWorld = rotTrsf.Multiplied(localToWorld);
            
            Trsf transTrsf = new Trsf();
            transTrsf.SetTranslation(p0.ToVec());
            localToWorld = transTrsf.Multiplied(localToWorld);
            
            Trsf bodyTrsf = new Trsf(Entity.Body.Rotation);
            bodyTrsf.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());
            
            _ScaleAction.SetBoxStateDuringDrag(box, bodyTrsf.Multiplied(localToWorld), Math.Atan(skewXRatio), 0.0);
        }

        /// <summary>
        /// Only the position changes on a move. CommitChanges runs when the summed drag vector
        /// differs from zero by more than 1e-10.
        /// </summary>
        private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            _IsMoving = false;

            if (_PreviewBodyPosition.HasValue)
            {
                Entity.Body.Position = _PreviewBodyPosition.Value;
            }

            _RemovePreviewLines();
            _PreviewBodyPosition = null;

            if (!args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
            {
                CommitChanges();
            }

            _UpdateActions();
        }

        /// <summary>
        /// Rotates about the centre the action reports. DeltaSum is in radians, and Shift snaps it
        /// to 15° steps: 0.3 rad (about 17.2°) divided by 0.2618 rounds to 1, giving 15°.
        /// </summary>
        private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            if (!_IsRotating)
            {
                _IsRotating = true;
            }

            double angle = args.DeltaSum;
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
            {
                double step = 15.0 * Math.PI / 180.0;
                angle = Math.Round(angle / step) * step;
            }

            var center = args.RotationCenter;
            Trsf rotTrsf = new Trsf();
            rotTrsf.SetRotation(new Ax1(center, Dir.DZ), angle);

            // The position turns around the rotation centre and the Z-axis turn is placed before
            // the start rotation, so the body rotates in place about that centre.
            Pnt newPos = _StartPosition.Transformed(rotTrsf);
            Quaternion deltaQuat = new Quaternion(Dir.DZ.ToVec(), angle);
            Quaternion newRot = deltaQuat.Multiplied(_StartRotation);

            _PreviewBodyPosition = newPos;
            _PreviewBodyRotation = newRot;

            // Calculate rotated corners for preview
            var bodyTrsf = Entity.Body.GetTransformation();
            var localCorners = _GetLocalCorners();
            Pnt[] rotatedCorners = new Pnt[4];

            for (int i = 0; i < 4; i++)
            {
                Pnt localPt = localCorners[i];
                Pnt worldPt = localPt.Transformed(bodyTrsf);
                rotatedCorners[i] = worldPt.Transformed(rotTrsf);
            }

            _PreviewCorners = rotatedCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(rotatedCorners);

            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue($"Rotation: {(angle * 180.0 / Math.PI):F1}°");
        }

        /// <summary>
        /// Writes the candidate position and rotation, and commits only for a net angle larger than
        /// 1e-10.
        /// </summary>
        private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _IsRotating = false;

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

            if (!args.DeltaSum.IsEqual(0.0, 1e-10))
            {
                CommitChanges();
            }

            _UpdateActions();
        }

        /// <summary>
        /// Shears the world corners of the oriented box along one edge chosen by the handle. The
        /// first event of a drag latches the handle, the start corners and their world bounds, and
        /// creates a separate set of skew lines. Each event then shears those start corners, so the
        /// angle is absolute, not cumulative.
        /// </summary>
        private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            if (!_IsSkewing)
            {
                _IsSkewing = true;
                _SkewHandleIndex = args.HandleIndex;
                
                var bodyTrsf = Entity.Body.GetTransformation();
                var localCorners = _GetLocalCorners();
                _StartCorners = new Pnt[4];
                _StartBox = new Bnd_Box();
                for (int i = 0; i < 4; i++)
                {
                    _StartCorners[i] = localCorners[i].Transformed(bodyTrsf);
                    _StartBox.Add(_StartCorners[i]);
                }

                _SkewObbLines = new HintLine[4];
                for (int i = 0; i < 4; i++)
                {
                    _SkewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
                    {
                        Color = Core.Colors.ActionBlue
                    };
                    Add(_SkewObbLines[i]);
                }
            }

            SetHintMessage(Strings.Hint_DragMidpoints_Skew);

            double angle = args.DeltaSum;
            // Shift snaps the angle in radians to 5° steps.
            if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
            {
                double step = 5.0 * Math.PI / 180.0;
                angle = Math.Round(angle / step) * step;
            }

            // Handles 5 and 6 negate the angle so that dragging those handles shears the same way
            // as dragging their opposite handles, 4 and 7.
            if (args.HandleIndex == 5 || args.HandleIndex == 6)
            {
                angle = -angle;
            }

            _CurrentSkewAngle = angle;

            Pnt bMin = _StartBox.CornerMin();
            Pnt bMax = _StartBox.CornerMax();
            double tanAngle = Math.Tan(angle);

            Pnt[] skewedCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                Pnt c = _StartCorners[i];
                double newX = c.X;
                double newY = c.Y;

                // Each handle keeps one edge of the start bounds fixed: 4 keeps the top edge and
                // moves X in proportion to the distance below it, 5 keeps the right edge and moves
                // Y, 6 keeps the bottom edge, and 7 keeps the left edge. Example: handle 4 at 45°
                // with Y from 0 to 2 moves the bottom corners by 2. Other indices leave the
                // corners unchanged.
                switch (args.HandleIndex)
                {
                    case 4:
                        newX = c.X + (bMax.Y - c.Y) * tanAngle;
                        break;
                    case 5:
                        newY = c.Y + (bMax.X - c.X) * tanAngle;
                        break;
                    case 6:
                        newX = c.X + (c.Y - bMin.Y) * tanAngle;
                        break;
                    case 7:
                        newY = c.Y + (c.X - bMin.X) * tanAngle;
                        break;
                }
                skewedCorners[i] = new Pnt(newX, newY, 0);
            }

            for (int i = 0; i < 4; i++)
            {
                _SkewObbLines[i].Set(skewedCorners[i], skewedCorners[(i + 1) % 4]);
            }

            Bnd_Box newBox = new Bnd_Box();
            foreach (var pt in skewedCorners)
            {
                newBox.Add(pt);
            }
            // During a skew drag the gizmo is the world-axis box around the sheared corners, with
            // identity transform and no skew.
            _ScaleAction.Box = newBox;
            _ScaleAction.Transformation = new Trsf();
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;

            if (_HudElements[0] == null)
            {
                _HudElements[0] = new LabelHudElement();
                Add(_HudElements[0]);
            }
            _HudElements[0].SetValue($"Skew: {(angle * 180.0 / Math.PI):F1}°");

            _ApplySkewTransform(skewedCorners, true);
        }

        /// <summary>
        /// Commits whenever a preview position exists, with no test on the size of the drag, then
        /// removes the skew lines and takes a new snapshot.
        /// </summary>
        private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _IsSkewing = false;

            if (_PreviewBodyPosition.HasValue)
            {
                Entity.Body.Position = _PreviewBodyPosition.Value;
                Entity.ScaleX        = _PreviewScaleX;
                Entity.ScaleY        = _PreviewScaleY;
                Entity.SkewAngle     = _PreviewSkewAngle;
                Entity.SkewAngleY    = _PreviewSkewAngleY;
                CommitChanges();
            }

            _RemovePreviewLines();
            _PreviewBodyPosition = null;
            _StartCorners = null;

            if (_SkewObbLines != null)
            {
                foreach (var line in _SkewObbLines)
                {
                    if (line != null) Remove(line);
                }
                _SkewObbLines = null;
            }

            _UpdateActions();
        }

        /// <summary>
        /// Works out which scale, skew and position would map the start local box onto the given
        /// world corners. The corners are taken back into the start body frame, and the edges 0→1
        /// and 0→3 are divided by the box width and height, giving the four terms of the
        /// _TransformToBodyLocal matrix.
        /// </summary>
        private void _ApplySkewTransform(Pnt[] skewedCorners, bool isPreview = false)
        {
            Trsf invRot = new Trsf(_StartRotation, Vec.Zero).Inverted();
            Pnt[] localCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                localCorners[i] = skewedCorners[i].Translated(_StartPosition.ToVec().Reversed()).Transformed(invRot);
            }

            double xMin = 0, yMin = 0, xMax = 0, yMax = 0;
            _StartLocalBox.Get(ref xMin, ref yMin, ref xMax, ref yMax);
            // Width and height are clamped to 1e-9 to avoid dividing by zero.
            double w = Math.Max(xMax - xMin, 1e-9);
            double h = Math.Max(yMax - yMin, 1e-9);

            double minAnchorX = xMin;
            double minAnchorY = yMin;

            Vec U = new Vec(localCorners[0], localCorners[1]);
            Vec V = new Vec(localCorners[0], localCorners[3]);

            // Example: a local box 2 wide and 1 high whose corner 0→1 edge is (4,0) and 0→3 edge
            // is (1,1) gives scaleX 2, ky 0, k 1 and scaleY 1, so SkewAngle is 45°.
            double scaleX = U.X / w;
            double ky = U.Y / w;
            double k = V.X / h;
            double scaleY = V.Y / h;

            // Corner 0 is the image of the box's min corner, not of the curve origin. The min
            // corner is mapped through the new matrix and the start rotation, and the result is
            // subtracted to place the body origin.
            double computedDx = minAnchorX * scaleX + minAnchorY * k;
            double computedDy = minAnchorX * ky + minAnchorY * scaleY;
            Pnt localAdjusted = new Pnt(computedDx, computedDy, 0);
            Trsf rotTrsf = new Trsf(_StartRotation, Vec.Zero);
            Pnt worldShift = localAdjusted.Transformed(rotTrsf);

            Pnt finalPos = skewedCorners[0].Translated(worldShift.ToVec().Reversed());

            // A preview only stores the candidate values and redraws the lines; the other branch
            // writes to the entity straight away.
            if (isPreview)
            {
                _PreviewBodyPosition = finalPos;
                _PreviewScaleX = scaleX;
                _PreviewScaleY = scaleY;
                _PreviewSkewAngle = (Math.Atan(k)).ToDeg();
                _PreviewSkewAngleY = (Math.Atan(ky)).ToDeg();
                _PreviewCorners = skewedCorners;
                _EnsurePreviewLines();
                _UpdatePreviewLines(skewedCorners);
            }
            else
            {
                Entity.ScaleX     = scaleX;
                Entity.ScaleY     = scaleY;
                Entity.SkewAngle  = (Math.Atan(k)).ToDeg();
                Entity.SkewAngleY = (Math.Atan(ky)).ToDeg();
                Entity.Body.Position = finalPos;
            }
        }
        /// <summary>
        /// Registers this editor type through RegisterEditor when the AutoRegister attribute is
        /// processed.
        /// </summary>
        [AutoRegister]
        internal static void Register()
        {
            RegisterEditor<CompositeArcCurveEditor>();
        }
    }
}
