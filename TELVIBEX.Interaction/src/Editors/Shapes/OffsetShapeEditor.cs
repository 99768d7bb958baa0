/*
 * Lets the user reshape an OffsetShape through one BoxScaleLiveAction gizmo that can scale
 * (against a shape-aligned or a world-aligned box), move, rotate and skew. Each time the gizmo is
 * idle, _UpdateActions records the body's pose, base size and four shape-local corners, then sets
 * the gizmo box for the current mode. Preview handlers set an _Is* flag that stops that recording
 * mid-drag, draw four blue hint lines from the previewed corners and reposition the gizmo. Finish
 * handlers write the result back as mirror, scale and skew values plus body position or rotation,
 * commit when the drag moved, and record again. While active, a disabled property panel for the
 * original shape, found by reflection, is shown and removed on stop.
 */
using System;
using System.Linq;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Visual;
using Colors = TELVIBEX.Core.Colors;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// Entity is the OffsetShape being edited; every handler reads and writes its Body pose and its
/// mirror, scale and skew properties.
/// </summary>
public sealed class OffsetShapeEditor : Editor<OffsetShape>
{
    #region Overrides of Editor

    /// <summary>
    /// Created once in _ShowActions and set to null again in OnToolsStop; every preview and finish
    /// handler below is attached to it.
    /// </summary>
    private BoxScaleLiveAction                 _ScaleAction;
    /// <summary>
    /// Label slots filled lazily by _SetHud; they are removed and set to null at the end of each
    /// drag and when tools stop.
    /// </summary>
    private LabelHudElement[]                 _HudElements = new LabelHudElement[2];
    /// <summary>
    /// Shape-local corners in perimeter order: origin, +width, opposite, +height. Hint lines and
    /// _ApplyCornersToShape depend on this order.
    /// </summary>
    private Pnt2d[]                           _StartPoints;
    private Pnt                               _StartPosition;
    private Quaternion                        _StartRotation;
    /// <summary>
    /// Base size recorded with the corners; the same value must be used when corners are turned
    /// back into shape parameters, or the recovered scale would be off.
    /// </summary>
    private double                            _StartBaseWidth;
    private double                            _StartBaseHeight;
    /// <summary>
    /// Local frame (translate, rotate, optional mirror) of the shape-aligned box at the last idle
    /// update; move previews reuse it so the gizmo follows the body without being rebuilt from
    /// corners.
    /// </summary>
    private Trsf                              _StartLocalTrsf;
    /// <summary>
    /// World positions of _StartPoints under the body transformation, plus their bounding box;
    /// world-aligned scaling scales these points.
    /// </summary>
    private Pnt[]                             _StartWorldPoints;
    private Bnd_Box                           _StartWorldBox;
    /// <summary>
    /// Bounds of the transformed geometry recorded for world-aligned scaling; width and height are
    /// the X and Y extents only.
    /// </summary>
    private Pnt                               _StartAabbMin;
    private Pnt                               _StartAabbMax;
    private double                            _StartAabbW;
    private double                            _StartAabbH;
    /// <summary>
    /// While any of these four flags is set, _UpdateActions returns early, so a ShapeChanged event
    /// during a drag cannot replace the recorded start state.
    /// </summary>
    private bool                              _IsScaling;
    private bool                              _IsMoving;
    private bool                              _IsRotating;
    private bool                              _IsSkewing;
    /// <summary>
    /// Set on the first scale preview of a drag; the two inversion flags record whether the grabbed
    /// handle pointed in the negative X or Y direction.
    /// </summary>
    private bool                              _IsDragInitialized;
    private bool                              _IsDragInvertedX;
    private bool                              _IsDragInvertedY;
    private double                            _CurrentSkewAngle;
    /// <summary>
    /// World box, world corners and inverse body transformation recorded on the first skew preview;
    /// the finish handler maps the sheared corners back with this inverse.
    /// </summary>
    private Bnd_Box                           _StartSkewBox;
    private Pnt[]                             _StartSkewCorners;
    private Trsf                              _StartSkewBodyTrsfInv;
    /// <summary>
    /// Separate line set for skew previews, created on the first skew preview and removed by
    /// _CleanupSkewLines.
    /// </summary>
    private HintLine[]                        _SkewObbLines;

    // main blue hint lines during preview
    private Pnt[]     _PreviewCorners;
    /// <summary>
    /// Shared by the scale, move and rotate previews; created lazily and dropped after each
    /// finished drag.
    /// </summary>
    private HintLine[] _PreviewObbLines;
    /// <summary>
    /// Pose computed by move and rotate previews; the body itself is changed only in the finish
    /// handlers.
    /// </summary>
    private Pnt?      _PreviewBodyPosition;
    private Quaternion? _PreviewBodyRotation;
    /// <summary>
    /// Disabled panel for Entity.OriginalShape, created in OnStart and removed in OnStop.
    /// </summary>
    private PropertyPanel _ProxyPanel;

    /// <summary>
    /// Creates the four lines once; later calls do nothing until _RemovePreviewLines sets the array
    /// to null.
    /// </summary>
    private void _EnsurePreviewLines()
    {
        if (_PreviewObbLines != null)
            return;

        _PreviewObbLines = new HintLine[4];
        for (var i = 0; i < 4; i++)
        {
            _PreviewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
            {
                Color = Colors.ActionBlue
            };
            Add(_PreviewObbLines[i]);
        }
    }

    /// <summary>
    /// Line i joins corner i to corner i+1, and the modulo closes the outline from corner 3 back to
    /// corner 0, so corners must arrive in perimeter order.
    /// </summary>
    private void _UpdatePreviewLines(Pnt[] corners)
    {
        if (_PreviewObbLines == null || corners == null)
            return;

        for (var i = 0; i < 4; i++)
            _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
    }

    /// <summary>
    /// Also clears _PreviewCorners, so a later finish handler does not apply corners left from an
    /// earlier drag.
    /// </summary>
    private void _RemovePreviewLines()
    {
        if (_PreviewObbLines != null)
        {
            foreach (var line in _PreviewObbLines)
                if (line != null) Remove(line);
            _PreviewObbLines = null;
        }
        _PreviewCorners = null;
    }

    // ---- Pnt2d ←→ Shape params conversion ----
    private Pnt2d[] _GetLocalCornersFromShape()
    {
        // Maps the base rectangle through a 2x2 matrix built from scale, mirror sign and skew
        // tangents. Example: base 10 by 5, ScaleX 2, ScaleY 1, no mirror or skew gives (0,0),
        // (20,0), (20,5), (0,5).
        var shape = Entity;
        // Clamped to 0.001 exactly as in _ApplyCornersToShape, which divides by these values; the
        // two must stay matched for corners to round-trip.
        var baseW = Math.Max(0.001, _StartBaseWidth);
        var baseH = Math.Max(0.001, _StartBaseHeight);
        double mx = shape.MirrorX ? -1 : 1;
        double my = shape.MirrorY ? -1 : 1;
        double tx = Math.Tan(shape.SkewX);
        double ty = Math.Tan(shape.SkewY);
        double sx = shape.ScaleX;
        double sy = shape.ScaleY;

        // Column (m11, m21) is the image of the base X axis and (m12, m22) of the base Y axis;
        // corner 1 is baseW times the first column, corner 3 is baseH times the second.
        double m11 = sx * mx;
        double m12 = sx * tx * my;
        double m21 = sy * ty * mx;
        double m22 = sy * my;

        Pnt2d Apply(double bx, double by)
            => new Pnt2d(m11 * bx + m12 * by, m21 * bx + m22 * by);

        return new[]
        {
            Apply(0, 0),
            Apply(baseW, 0),
            Apply(baseW, baseH),
            Apply(0, baseH)
        };
    }

    /// <summary>
    /// Inverts _GetLocalCornersFromShape using corners 0, 1 and 3; corner 2 is not read. Edge 0→1
    /// divided by base width gives m11 and m21, edge 0→3 divided by base height gives m12 and m22.
    /// Example: (0,0), (20,0), (20,5), (0,5) on base 10 by 5 gives ScaleX 2, ScaleY 1, no mirror,
    /// no skew. The body is not moved; corner 0's offset is only reported through
    /// outLocalBodyDelta.
    /// </summary>
    private bool _ApplyCornersToShape(Pnt2d[] corners, out Vec2d outLocalBodyDelta)
    {
        outLocalBodyDelta = new Vec2d(0, 0);
        if (corners == null || corners.Length != 4)
            return false;

        var baseW = Math.Max(0.001, _StartBaseWidth);
        var baseH = Math.Max(0.001, _StartBaseHeight);

        outLocalBodyDelta = new Vec2d(corners[0].X, corners[0].Y);

        var c0 = corners[0];
        var p1 = corners[1];
        var p3 = corners[3];
        var mDirX = (p1.X - c0.X) / baseW;
        var mShearX = (p1.Y - c0.Y) / baseW;
        var mShearY = (p3.X - c0.X) / baseH;
        var mDirY = (p3.Y - c0.Y) / baseH;

        // A negative diagonal entry becomes a mirror flag, and multiplying by the sign leaves a
        // non-negative scale magnitude.
        var newMX = mDirX < 0;
        var newMY = mDirY < 0;
        var mx = newMX ? -1.0 : 1.0;
        var my = newMY ? -1.0 : 1.0;

        var newScaleX = mDirX * mx;
        var newScaleY = mDirY * my;

        // A floor of 1e-6 keeps the denominators of the shear divisions below from reaching zero.
        if (Math.Abs(newScaleX) < 1e-6) newScaleX = 1e-6;
        if (Math.Abs(newScaleY) < 1e-6) newScaleY = 1e-6;

        // From m12 = ScaleX * tanSkewX * mirrorY and m21 = ScaleY * tanSkewY * mirrorX, each
        // tangent is the off-diagonal entry divided by the matching scale and mirror sign.
        var newTxRaw = (newScaleX * my != 0.0) ? (mShearY / (newScaleX * my)) : 0.0;
        var newTyRaw = (newScaleY * mx != 0.0) ? (mShearX / (newScaleY * mx)) : 0.0;

        // Tangents are limited to ±10, so the stored skew angles stay within about ±84.3 degrees.
        if (Math.Abs(newTxRaw) > 10.0) newTxRaw = 10.0 * Math.Sign(newTxRaw);
        if (Math.Abs(newTyRaw) > 10.0) newTyRaw = 10.0 * Math.Sign(newTyRaw);

        Entity.MirrorX = newMX;
        Entity.MirrorY = newMY;
        Entity.ScaleX = newScaleX;
        Entity.ScaleY = newScaleY;
        Entity.SkewX = Math.Atan(newTxRaw);
        Entity.SkewY = Math.Atan(newTyRaw);

        return true;
    }

    /// <summary>
    /// Moves the corners so corner 0 sits at the local origin, and moves the body by that offset
    /// instead. The offset is rotated by the body rotation before it is added to the world
    /// position. The array passed in is changed in place.
    /// </summary>
    private void _ApplyCornersToShapeWithBodyShift(Pnt2d[] corners)
    {
        if (corners == null || corners.Length != 4)
            return;

        var deltaLocalBase = new Vec2d(corners[0].X, corners[0].Y);

        // Offsets up to 1e-6 in length (squared 1e-12) are ignored and the corners are applied as
        // given.
        if (deltaLocalBase.SquareMagnitude() > 1e-12)
        {
            for (var i = 0; i < 4; i++)
                corners[i] = new Pnt2d(corners[i].X - deltaLocalBase.X, corners[i].Y - deltaLocalBase.Y);

            var rotation = new Trsf(Entity.Body.Rotation);
            var bodyDelta = new Vec(deltaLocalBase.X, deltaLocalBase.Y, 0).Transformed(rotation);
            Entity.Body.Position = Entity.Body.Position.Translated(bodyDelta);
        }

        _ApplyCornersToShape(corners, out _);
    }

    /// <summary>
    /// Only builds the read-only panel; the gizmo starts later in OnToolsStart.
    /// </summary>
    protected override void OnStart()
    {
        _CreateOriginalShapePanel();
    }

    /// <summary>
    /// The subscription must exist before _ShowActions records state, so later edits of Entity
    /// record again through _Shape_ShapeChanged.
    /// </summary>
    protected override void OnToolsStart()
    {
        Shape.ShapeChanged += _Shape_ShapeChanged;
        _ShowActions();
    }

    /// <summary>
    /// HUD, hint lines and drag flags are cleared before the gizmo is detached, so an interrupted
    /// drag leaves no lines behind and does not block a later _UpdateActions.
    /// </summary>
    protected override void OnToolsStop()
    {
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);

        _RemovePreviewLines();
        _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
        _CleanupSkewLines();

        // Every handler attached in _ShowActions is detached here before Stop, so no late gizmo
        // event reaches this editor.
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
            _ScaleAction.Stop();
        }

        _ScaleAction = null;
        Shape.ShapeChanged -= _Shape_ShapeChanged;
    }

    /// <summary>
    /// The event handler receives any changed shape; only changes to this editor's Entity
    /// reconfigure the gizmo.
    /// </summary>
    private void _Shape_ShapeChanged(Shape shape)
    {
        if (shape == Entity)
            _UpdateActions();
    }

    private void _CleanupSkewLines()
    {
        if (_SkewObbLines != null)
        {
            foreach (var line in _SkewObbLines)
                if (line != null) Remove(line);
            _SkewObbLines = null;
        }
    }

    /// <summary>
    /// Without a body there is nothing to frame, so all actions stop. Otherwise the gizmo is
    /// created and attached once, and later calls only refresh its state.
    /// </summary>
    private void _ShowActions()
    {
        if (Entity?.Body is null)
        {
            StopAllActions();
            _ScaleAction = null;
            return;
        }

        if (_ScaleAction is null)
        {
            _ScaleAction = new BoxScaleLiveAction(true, Entity.Body);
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

            StartAction(_ScaleAction);
        }

        _UpdateActions();
    }

    /// <summary>
    /// Records the idle start state and configures the gizmo for the current mode and box type. It
    /// does nothing before the gizmo exists or while a drag flag is set.
    /// </summary>
    private void _UpdateActions()
    {
        if (_ScaleAction is null) return;
        if (_IsScaling || _IsMoving || _IsRotating || _IsSkewing) return;

        _StartPosition = Entity.Body.Position;
        _StartRotation = Entity.Body.Rotation;
        _StartBaseWidth = Entity.BaseWidth;
        _StartBaseHeight = Entity.BaseHeight;
        _StartPoints = _GetLocalCornersFromShape();
        // Cleared so the next scale preview records the handle direction again.
        _IsDragInitialized = false;

        // World corners come from the local corners through the full body transformation; their
        // box also serves as fallback bounds for world-aligned mode.
        var worldTrsf = Entity.Body.GetTransformation();
        _StartWorldPoints = new Pnt[4];
        _StartWorldBox = new Bnd_Box();

        for (var i = 0; i < 4; i++)
        {
            var p = new Pnt(_StartPoints[i].X, _StartPoints[i].Y, 0).Transformed(worldTrsf);
            _StartWorldPoints[i] = p;
            _StartWorldBox.Add(p);
        }

        // Rotate mode gives the gizmo the world-space corner box, resets Transformation and both
        // skews, and centres rotation at the box's XY midpoint with Z fixed at 0.
        if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
        {
            _ScaleAction.Box = _StartWorldBox;
            _ScaleAction.Transformation = default;
            _ScaleAction.SkewX = 0;
            _ScaleAction.SkewY = 0;
            var corMin = _StartWorldBox.CornerMin();
            var corMax = _StartWorldBox.CornerMax();
            _ScaleAction.RotationCenter = new Pnt((corMin.X + corMax.X) / 2, (corMin.Y + corMax.Y) / 2, 0);
            SetHintMessage(Resources.Localization.Strings.Hint_Rotate_Black_Skew);
        }
        else if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
        {
            _UpdateActionsForAABB();
            SetHintMessage(Resources.Localization.Strings.Hint_AABB_Scale_Green);
        }
        else
        {
            _UpdateActionsForOBB();
            SetHintMessage(Resources.Localization.Strings.Hint_OBB_Scale_LocalAxes);
        }
    }

    private void _UpdateActionsForOBB()
    {
        _UpdateObbActionFromLocalPoints(_StartPoints, recordStartLocalTrsf: true);
    }

    /// <summary>
    /// Builds the shape-aligned gizmo frame from corners 0, 1 and 3. Rotating both edges by minus
    /// the angle of edge 0→1 puts that edge on +X. Width is then u.X, height is v.Y (negative means
    /// a Y mirror), and v.X is the shear. Example: p0 (0,0), p1 (0,4), p3 (-2,0) gives angle 90°,
    /// width 4, height 2, no shear.
    /// </summary>
    private void _UpdateObbActionFromLocalPoints(Pnt2d[] localPoints, bool recordStartLocalTrsf = false)
    {
        if (localPoints == null || localPoints.Length != 4)
            return;

        var p0 = new Pnt(localPoints[0].X, localPoints[0].Y, 0);
        var p1 = new Pnt(localPoints[1].X, localPoints[1].Y, 0);
        var p3 = new Pnt(localPoints[3].X, localPoints[3].Y, 0);

        var uVec = new Vec(p0, p1);
        var vVec = new Vec(p0, p3);

        var angle = Math.Atan2(uVec.Y, uVec.X);

        var uRot = uVec.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
        var vRot = vVec.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);

        // Robust extraction of W/H and mirror from rotated coordinates directly
        var baseW = uRot.X;

        var baseH = vRot.Y;
        var shearV = vRot.X;
        var isMirrorY = baseH < 0;
        if (isMirrorY) baseH = -baseH;

        // Clamped so the gizmo box never has zero size, while the raw height still decides the
        // mirror.
        var boxW = Math.Max(baseW, 0.001);
        var boxH = Math.Max(baseH, 0.001);

        _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(boxW, boxH, 0));

        // skewX distance from Y axis at top vs at bottom, divided by box height
        var tanSkewX = boxH > 1e-9 ? (shearV / boxH) : 0;
        // Edge 0→1 lies on X after unrotating, so all shear between the edges shows up as v.X, and
        // SkewY stays 0.
        _ScaleAction.SkewX = Math.Atan(tanSkewX);
        _ScaleAction.SkewY = 0;

        // Reconstruct local transformation (TRS)
        var mirrorTrsf = new Trsf();
        // The mirror across the ZOX plane flips Y. Composing translation * rotation * mirror
        // applies the mirror first, then the rotation, then the move to p0.
        if (isMirrorY)
        {
            mirrorTrsf.SetMirror(Ax2.ZOX);
        }

        var rotTrsf = new Trsf();
        rotTrsf.SetRotation(Ax1.OZ, angle);
        mirrorTrsf = rotTrsf.Multiplied(mirrorTrsf);

        var transTrsf = new Trsf();
        transTrsf.SetTranslation(p0.ToVec());
        mirrorTrsf = transTrsf.Multiplied(mirrorTrsf);

        // Only idle updates record the frame; previews call without the flag, so _StartLocalTrsf
        // keeps the pre-drag frame that move previews use.
        if (recordStartLocalTrsf)
            _StartLocalTrsf = mirrorTrsf;

        // The local frame is applied first and the body transformation after it, which places the
        // gizmo in world space.
        _ScaleAction.Transformation = Entity.Body.GetTransformation().Multiplied(mirrorTrsf);
    }

    /// <summary>
    /// World-aligned mode bounds the transformed BRep geometry itself rather than the four corners,
    /// falling back to the corner box when there is no geometry.
    /// </summary>
    private void _UpdateActionsForAABB()
    {
        var worldShape = Entity.Body.GetTransformedBRep();

        var worldBox = new Bnd_Box();
        if (worldShape is not null && !worldShape.IsNull())
        {
            BRepBndLib.Add(worldShape, worldBox);
        }
        else
        {
            // fallback if BRep is void
            worldBox = _StartWorldBox;
        }

        // An empty box leaves the gizmo as it was and keeps the previous bounds.
        if (worldBox.IsVoid()) return;

        double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
        worldBox.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
        _StartAabbMin = new Pnt(xmin, ymin, zmin);
        _StartAabbMax = new Pnt(xmax, ymax, zmax);

        _StartAabbW = xmax - xmin;
        _StartAabbH = ymax - ymin;

        // Box of size (W, H, 0) placed at the AABB min corner
        _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(_StartAabbW, _StartAabbH, 0));
        // The gizmo box starts at the origin with size W by H, and a pure translation to the
        // bounds' min corner places it; the Z extent is not shown.
        _ScaleAction.Transformation = new Trsf(_StartAabbMin.ToVec());
        _ScaleAction.SkewX = 0;
        _ScaleAction.SkewY = 0;
    }

    /// <summary>
    /// Sets the scaling flag before dispatching, so any ShapeChanged raised during the preview
    /// cannot record state again.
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
    /// Works on the recorded local corners. It turns the drag into new edge lengths and scale
    /// factors, picks an anchor, and moves each corner about the anchor along the slanted edge
    /// directions, so existing skew is kept. The world preview and the gizmo are then rebuilt from
    /// the result.
    /// </summary>
    private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
    {
        SetHintMessage(Resources.Localization.Strings.Hint_OBB_Mode_Snap);

        if (_StartPoints == null)
            return;

        var origLocalPts = new Pnt[]
        {
            new Pnt(_StartPoints[0].X, _StartPoints[0].Y, 0),
            new Pnt(_StartPoints[1].X, _StartPoints[1].Y, 0),
            new Pnt(_StartPoints[2].X, _StartPoints[2].Y, 0),
            new Pnt(_StartPoints[3].X, _StartPoints[3].Y, 0)
        };

        var p0 = origLocalPts[0];
        var p1 = origLocalPts[1];
        var p3 = origLocalPts[3];

        // Raw drag vector along the local axis
        var uOrig = new Vec(p0, p1);
        var vOrig = new Vec(p0, p3);
        // Lengths are the edge lengths, so a skewed height edge counts its full slanted length.
        var origW = Math.Max(uOrig.Magnitude(), 0.001);
        var origH = Math.Max(vOrig.Magnitude(), 0.001);

        // Multiplying by -1 for a handle pointing negative makes the offset follow DeltaSum on
        // either side. Example: Direction.X = -1 gives DeltaSum * -1 * -1 = +DeltaSum. A zero
        // component gives a zero offset, so a side handle changes one dimension only.
        if (!_IsDragInitialized)
        {
            _IsDragInvertedX = args.Direction.X < 0;
            _IsDragInvertedY = args.Direction.Y < 0;
            _IsDragInitialized = true;
        }

        // Convert direction offsets to local shape directions (up/right)
        var rawOffset = new XY(args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1), args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));

        // Scale from center when Shift is pressed: equivalent to keeping opposite side fixed but scaling 2x
        var isScaledFromCenter = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
        if (isScaledFromCenter)
        {
            rawOffset.Multiply(2); // width and height increase symmetric
        }

        // 1. RELATIVE SNAP: snap the target geometric width/height (orig + delta) to grid steps
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            // An axis with no offset is skipped, so snapping cannot resize a dimension the handle
            // does not drag.
            if (rawOffset.X != 0)
            {
                var targetW = origW + rawOffset.X;
                // Snaps the resulting size, not the offset. Example: width 10.3, offset 4.5, grid
                // 1 gives a target of 14.8, which rounds to 15, so the offset becomes 4.7.
                // Snapping happens after the Shift doubling above.
                targetW = Maths.RoundToNearest(targetW, WorkspaceController.Workspace.GridStep);
                rawOffset.X = targetW - origW;
            }
            if (rawOffset.Y != 0)
            {
                var targetH = origH + rawOffset.Y;
                targetH = Maths.RoundToNearest(targetH, WorkspaceController.Workspace.GridStep);
                rawOffset.Y = targetH - origH;
            }
        }

        var snappedOffset = rawOffset;

        // Near-zero results are pushed to ±0.001 with their sign kept. A negative size gives a
        // negative scale factor, which mirrors corners through the anchor.
        var newW = origW + snappedOffset.X;
        var newH = origH + snappedOffset.Y;

        // Safeguard against inverting geometrically
        if (Math.Abs(newW) < 0.001) newW = 0.001 * Math.Sign(newW == 0 ? 1 : newW);
        if (Math.Abs(newH) < 0.001) newH = 0.001 * Math.Sign(newH == 0 ? 1 : newH);

        var scaleX = newW / origW;
        var scaleY = newH / origH;

        // Anchor point selection
        double anchorX;
        double anchorY;

        if (isScaledFromCenter)
        {
            anchorX = 0.5;
            anchorY = 0.5;
        }
        else
        {
            // Fraction along each edge that stays fixed: 0 keeps the p0 side when dragging in the
            // positive direction, 1 keeps the far side when dragging negative. With a zero
            // direction the scale on that axis is 1, so its 0.5 anchor moves nothing.
            anchorX = args.Direction.X > 0 ? 0.0 : (args.Direction.X < 0 ? 1.0 : 0.5);
            anchorY = args.Direction.Y > 0 ? 0.0 : (args.Direction.Y < 0 ? 1.0 : 0.5);
        }

        // Non-uniform scaling by decomposing points onto the local axes
        var uVec = new Vec(p0, p1);
        var vVec = new Vec(p0, p3);

        // Z component of u × v; it is near zero only when the two edges are parallel, where the
        // basis solve below would divide by almost nothing.
        var cross = uVec.X * vVec.Y - uVec.Y * vVec.X;

        // Anchor position relative to p0 origin X/Y axes, inside the scaled bounding box
        var anchorPt = p0.Translated(uVec.Multiplied(anchorX).Added(vVec.Multiplied(anchorY)));

        var finalLocalCorners = new Pnt[4];

        // For parallel edges an orthonormal frame is built from u (or +X if u is zero) and its
        // perpendicular, and distances along it are scaled instead.
        if (Math.Abs(cross) < 1e-10)
        {
            // fallback if degenerate
            var xDir = uVec.Magnitude() > 1e-10 ? uVec.Normalized() : new Vec(1, 0, 0);
            var yDir = new Vec(-xDir.Y, xDir.X, 0);

            for (var i = 0; i < 4; i++)
            {
                var v = new Vec(anchorPt, origLocalPts[i]);
                var lx = v.Dot(xDir) * scaleX;
                var ly = v.Dot(yDir) * scaleY;
                finalLocalCorners[i] = anchorPt.Translated(xDir.Multiplied(lx).Added(yDir.Multiplied(ly)));
            }
        }
        else
        {
            for (var i = 0; i < 4; i++)
            {
                var v = new Vec(anchorPt, origLocalPts[i]);

                // Linear algebra solution to decompose pt onto axes
                var t = (v.X * vVec.Y - v.Y * vVec.X) / cross;
                var s = (uVec.X * v.Y - uVec.Y * v.X) / cross;

                // Reconstruct mapped position preserving the axis fractions
                var vecFinal = uVec.Multiplied(t * scaleX).Added(vVec.Multiplied(s * scaleY));
                finalLocalCorners[i] = anchorPt.Translated(vecFinal);
            }
        }

        // World coordinates update
        var trsf = Entity.Body.GetTransformation();
        var previewW = new Pnt[4];
        var previewP2d = new Pnt2d[4];

        for (var i = 0; i < 4; i++)
        {
            previewW[i] = finalLocalCorners[i].Transformed(trsf);
            previewP2d[i] = new Pnt2d(finalLocalCorners[i].X, finalLocalCorners[i].Y);
        }

        _PreviewCorners = previewW;
        _EnsurePreviewLines();
        _UpdatePreviewLines(previewW);

        // Rebuilds the gizmo from the previewed corners without the record flag, so
        // _StartLocalTrsf keeps the pre-drag frame.
        _UpdateObbActionFromLocalPoints(previewP2d);
        _SetHud(0, $"{Resources.Localization.Tr.T("Hud_W")}: {Math.Abs(newW):F2}  {Resources.Localization.Tr.T("Hud_H")}: {Math.Abs(newH):F2}");
    }

    /// <summary>
    /// Scales the recorded world corners along world X and Y about a fixed point, and rebuilds the
    /// world-aligned gizmo box, which may flip. Example: bounds 0..10 dragged on the max handle by
    /// 5 gives width 15, scale 1.5, and the corner at 10 moves to 15.
    /// </summary>
    private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
    {
        SetHintMessage(Resources.Localization.Strings.Hint_AABB_Mode_SupportsFlip);

        if (!_IsDragInitialized)
        {
            _IsDragInvertedX = args.Direction.X < 0;
            _IsDragInvertedY = args.Direction.Y < 0;
            _IsDragInitialized = true;
        }

        var rawOffset = new XY(args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1), args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));

        var isScaledFromCenter = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
        if (isScaledFromCenter)
        {
            rawOffset.Multiply(2);
        }

        var origW = Math.Abs(_StartAabbW) < 1e-9 ? 1e-9 : _StartAabbW;
        var origH = Math.Abs(_StartAabbH) < 1e-9 ? 1e-9 : _StartAabbH;

        var newW = _StartAabbW + rawOffset.X;
        var newH = _StartAabbH + rawOffset.Y;

        var scaleX = newW / origW;
        var scaleY = newH / origH;

        double fixedX;
        double fixedY;

        if (isScaledFromCenter)
        {
            fixedX = (_StartAabbMin.X + _StartAabbMax.X) / 2;
            fixedY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2;
        }
        else
        {
            // Dragging the min-side handle keeps the max side fixed, and the reverse; with Shift
            // the centre stays fixed.
            fixedX = _IsDragInvertedX ? _StartAabbMax.X : _StartAabbMin.X;
            fixedY = _IsDragInvertedY ? _StartAabbMax.Y : _StartAabbMin.Y;
        }

        var previewW = new Pnt[4];

        for (var i = 0; i < 4; i++)
        {
            var p = _StartWorldPoints[i];
            var px = fixedX + (p.X - fixedX) * scaleX;
            var py = fixedY + (p.Y - fixedY) * scaleY;
            previewW[i] = new Pnt(px, py, p.Z);
        }

        _PreviewCorners = previewW;
        _EnsurePreviewLines();
        _UpdatePreviewLines(previewW);

        var isFlippedX = newW < 0;
        var isFlippedY = newH < 0;

        // Shift the box min corner so the fixed side stays in place while the size changes
        var finalTranslation = new Vec();

        var xOffset = 0d;
        var yOffset = 0d;

        // When the min side moves (min-side handle or Shift), the box min shifts against the
        // offset. With Shift it shifts by half. Example: Shift, delta 2 gives offset 4, width
        // grows by 4, and min moves by -2.
        if (rawOffset.X != 0 && (_IsDragInvertedX || isScaledFromCenter))
            xOffset = -rawOffset.X;

        if (rawOffset.Y != 0 && (_IsDragInvertedY || isScaledFromCenter))
            yOffset = -rawOffset.Y;

        finalTranslation.X = xOffset;
        finalTranslation.Y = yOffset;

        if (isScaledFromCenter)
            finalTranslation.Scale(0.5);

        // Guard absolute size for local Box dimensions
        var finalBoxW = Math.Max(Math.Abs(newW), 0.001);
        var finalBoxH = Math.Max(Math.Abs(newH), 0.001);
        var boxMin = _StartAabbMin.Translated(finalTranslation);

        // A negative size moves the min corner back by that amount, so the positive-size box
        // covers the flipped range. Example: min 0, width 10, drag -15 gives newW -5 and a box
        // from -5 to 0, matching the corner at 10 moved to -5.
        if (newW < 0) boxMin.X += newW;
        if (newH < 0) boxMin.Y += newH;

        _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(finalBoxW, finalBoxH, 0));
        _ScaleAction.Transformation = new Trsf(boxMin.ToVec());
        _ScaleAction.SkewX = 0;
        _ScaleAction.SkewY = 0;

        var flipStr = "";
        if (isFlippedX && isFlippedY) flipStr = " " + Resources.Localization.Tr.T("Common_FlipXY");
        else if (isFlippedX) flipStr = " " + Resources.Localization.Tr.T("Common_FlipX");
        else if (isFlippedY) flipStr = " " + Resources.Localization.Tr.T("Common_FlipY");

        _SetHud(0, $"AABB: {finalBoxW:F2} × {finalBoxH:F2}{flipStr}");
    }

    /// <summary>
    /// Maps the world preview corners back into body-local space with the current body
    /// transformation and applies them as shape parameters with a body shift. Under a rotated body,
    /// a world-aligned stretch comes back as a local matrix with off-diagonal entries, so it is
    /// stored as skew.
    /// </summary>
    private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
    {
        _IsScaling = false;

        if (_PreviewCorners != null)
        {
            var invTrsf = Entity.Body.GetTransformation().Inverted();
            var finalLocal = new Pnt2d[4];

            for (var i = 0; i < 4; i++)
            {
                var pLocal = _PreviewCorners[i].Transformed(invTrsf);
                finalLocal[i] = new Pnt2d(pLocal.X, pLocal.Y);
            }

            _ApplyCornersToShapeWithBodyShift(finalLocal);
        }

        _RemovePreviewLines();

        // Corners are applied even for a zero drag, but CommitChanges runs only when DeltaSum
        // differs from zero by more than double.Epsilon.
        if (!args.DeltaSum.IsEqual(0, double.Epsilon))
            CommitChanges();

        // Start data is cleared before _UpdateActions records it again from the changed entity.
        _StartPoints = null;
        _StartWorldPoints = null;
        _StartWorldBox = null;
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();
        _UpdateActions();
    }

    /// <summary>
    /// Treats DeltaSum as a world translation of the recorded body position and previews it without
    /// changing the body.
    /// </summary>
    private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
    {
        _IsMoving = true;
        SetHintMessage(Resources.Localization.Strings.Hint_DragInsideBBox_Move);

        // Corners are refilled here because a finished scale or rotate clears them.
        if (_StartPoints == null)
        {
            _StartPoints = _GetLocalCornersFromShape();
        }

        var deltaSum = args.DeltaSum;
        // Apply Snap to World coordinates when Ctrl is pressed
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            // Ctrl snaps the resulting position, not the delta, in X and Y only. Example: start X
            // 3.4, delta 2.0, grid 1 gives 5.4, which rounds to 5, so the delta becomes 1.6.
            var baseMoveX = Maths.RoundToNearest(_StartPosition.X + deltaSum.X, WorkspaceController.Workspace.GridStep);
            var baseMoveY = Maths.RoundToNearest(_StartPosition.Y + deltaSum.Y, WorkspaceController.Workspace.GridStep);

            deltaSum = new Vec(baseMoveX - _StartPosition.X, baseMoveY - _StartPosition.Y, 0);
        }

        // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
        var localMoveDelta = deltaSum;

        _PreviewBodyPosition = _StartPosition.Translated(localMoveDelta);

        // Preview blue hint lines (updating all 4 points directly)
        var previewCorners = new Pnt[4];

        for (var i = 0; i < 4; i++)
        {
            var localPt = new Pnt(_StartPoints[i].X, _StartPoints[i].Y, 0);
            var worldTrsf = new Trsf(_StartRotation, _PreviewBodyPosition.Value.ToVec());
            previewCorners[i] = localPt.Transformed(worldTrsf);
        }

        _PreviewCorners = previewCorners;
        _EnsurePreviewLines();
        _UpdatePreviewLines(previewCorners);


        // Update visual handles and bounding box during move/drag
        if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
        {
            _ScaleAction.Transformation = new Trsf(_StartAabbMin.Translated(localMoveDelta).ToVec());
        }
        else
        {
            var localMoveTrsf = new Trsf(_StartRotation, _PreviewBodyPosition.Value.ToVec());
            _ScaleAction.Transformation = localMoveTrsf.Multiplied(_StartLocalTrsf);
        }
    }

    /// <summary>
    /// Writes only the previewed position to the body; the commit needs a delta above 1e-10.
    /// </summary>
    private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
    {
        _IsMoving = false;

        // Apply the previewed position before committing
        if (_PreviewBodyPosition.HasValue)
        {
            Entity.Body.Position = _PreviewBodyPosition.Value;
        }

        _RemovePreviewLines();
        _PreviewBodyPosition = null;

        if (!args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
            CommitChanges();

        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();
        _UpdateActions();
    }

    /// <summary>
    /// The first event records the pose and corners, because the rotation is measured from the pose
    /// before the drag.
    /// </summary>
    private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        if (!_IsRotating)
        {
            _IsRotating = true;
            _StartPosition = Entity.Body.Position;
            _StartRotation = Entity.Body.Rotation;
            if (_StartPoints == null)
                _StartPoints = _GetLocalCornersFromShape();
        }

        var angle = args.DeltaSum;

        // Shift rounds to steps of π/12 (15°). Example: 0.3 rad / 0.2618 ≈ 1.15, which rounds to 1
        // step, or 15°.
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
        {
            var angleStep = Math.PI / 12;
            angle = Math.Round(angle / angleStep) * angleStep;
        }

        var center = args.RotationCenter;
        _ScaleAction.RotationCenter = center;

        var rotTrsf = new Trsf();
        rotTrsf.SetRotation(new Ax1(center, Dir.DZ), angle);
        // The position orbits the centre about a vertical axis, and the same Z rotation is applied
        // before the start orientation, so the body turns about the centre and not its own origin.
        var newPos = _StartPosition.Transformed(rotTrsf);
        var newRot = new Quaternion(Dir.DZ.ToVec(), angle).Multiplied(_StartRotation);

        _PreviewBodyPosition = newPos;
        _PreviewBodyRotation = newRot;

        // Dynamically update blue hint lines around the spinning center
        var worldTrsf = Entity.Body.GetTransformation();
        var previewCorners = new Pnt[4];
        var rotatedBox = new Bnd_Box();

        for (var i = 0; i < 4; i++)
        {
            var localPt = new Pnt(_StartPoints[i].X, _StartPoints[i].Y, 0);
            previewCorners[i] = localPt.Transformed(worldTrsf).Transformed(rotTrsf);
            rotatedBox.Add(previewCorners[i]);
        }

        _PreviewCorners = previewCorners;
        _EnsurePreviewLines();
        _UpdatePreviewLines(previewCorners);

        // The gizmo shows the world bounds of the rotated corners rather than a rotated frame.
        _ScaleAction.Box = rotatedBox;
        _ScaleAction.Transformation = default;

        _SetHud(0, $"{Resources.Localization.Tr.T("Common_Rotation")}: {(angle * 180 / Math.PI):F1}°");
    }

    /// <summary>
    /// Writes back the previewed position and orientation, then commits only when the angle differs
    /// from zero by more than 1e-10.
    /// </summary>
    private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        _IsRotating = false;

        // Apply the previewed position and rotation before committing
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

        if (!args.DeltaSum.IsEqual(0, 1e-10))
            CommitChanges();

        // Cleared so _UpdateActions records the corners again from the rotated pose.
        _StartPoints = null;
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();
        _UpdateActions();
    }

    /// <summary>
    /// The first event records the world corners, their box and the inverse body transformation,
    /// and creates the skew line set. Later events shear those recorded corners by the current
    /// angle.
    /// </summary>
    private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        if (!_IsSkewing)
        {
            _IsSkewing = true;

            var bodyTrsf = Entity.Body.GetTransformation();
            _StartSkewCorners = new Pnt[4];
            _StartSkewBox = new Bnd_Box();
            _StartSkewBodyTrsfInv = bodyTrsf.Inverted();

            if (_StartPoints == null)
                _StartPoints = _GetLocalCornersFromShape();

            for (var i = 0; i < 4; i++)
            {
                var localPt = new Pnt(_StartPoints[i].X, _StartPoints[i].Y, 0);
                _StartSkewCorners[i] = localPt.Transformed(bodyTrsf);
                _StartSkewBox.Add(_StartSkewCorners[i]);
            }

            _SkewObbLines = new HintLine[4];
            for (var i = 0; i < 4; i++)
            {
                _SkewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
                {
                    Color = Colors.ActionBlue
                };
                Add(_SkewObbLines[i]);
            }
        }

        SetHintMessage(Resources.Localization.Strings.Hint_DragMidpoints_Skew);

        var angle = args.DeltaSum;

        // Shift rounds to steps of π/36.
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
        {
            var angleStep = Math.PI / 36; // 5 degrees
            angle = Math.Round(angle / angleStep) * angleStep;
        }

        // Handles 5 and 6 have their angle negated before use; the stored angle and the HUD show
        // the negated value.
        if (args.HandleIndex == 5 || args.HandleIndex == 6)
            angle = -angle;

        _CurrentSkewAngle = angle;

        var boxMin = _StartSkewBox.CornerMin();
        var boxMax = _StartSkewBox.CornerMax();
        var tanVal = Math.Tan(angle);

        var previewCorners = new Pnt[4];

        for (var i = 0; i < 4; i++)
        {
            var corner = _StartSkewCorners[i];
            var x = corner.X;
            var y = corner.Y;

            // Each handle shears along a world axis, and the offset grows with distance from one
            // box edge, which stays fixed. Handle 4 keeps the top edge, 6 the bottom, 5 the right
            // and 7 the left. Example: handle 6, tan 0.5, a corner 4 above the bottom shifts 2 in
            // X. Other indices leave corners unchanged.
            switch (args.HandleIndex)
            {
                case 4: // skewX_max
                    x = corner.X + (boxMax.Y - corner.Y) * tanVal;
                    break;
                case 5: // skewY_max
                    y = corner.Y + (boxMax.X - corner.X) * tanVal;
                    break;
                case 6: // skewX_min
                    x = corner.X + (corner.Y - boxMin.Y) * tanVal;
                    break;
                case 7: // skewY_min
                    y = corner.Y + (corner.X - boxMin.X) * tanVal;
                    break;
            }

            previewCorners[i] = new Pnt(x, y, corner.Z);
        }

        for (var i = 0; i < 4; i++)
            _SkewObbLines[i].Set(previewCorners[i], previewCorners[(i + 1) % 4]);

        // The gizmo shows the world bounds of the sheared corners, with transformation and skews
        // reset.
        var previewBox = new Bnd_Box();
        foreach (var p in previewCorners)
            previewBox.Add(p);

        _ScaleAction.Box = previewBox;
        _ScaleAction.Transformation = default;
        _ScaleAction.SkewX = 0;
        _ScaleAction.SkewY = 0;

        _SetHud(0, $"{Resources.Localization.Tr.T("Common_Shear")}: {(angle * 180 / Math.PI):F1}°");

        // The skew lines are drawn above; the corners are stored so the finish handler can read
        // them.
        _PreviewCorners = previewCorners;
    }

    /// <summary>
    /// Applies the shear only for a nonzero angle and only when both corner sets exist. The corners
    /// are mapped back with the inverse body transformation recorded at skew start, so the general
    /// corner decoding turns the world shear into local scale and skew.
    /// </summary>
    private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        _IsSkewing = false;

        if (!args.DeltaSum.IsEqual(0, 1e-10) && _StartSkewCorners != null && _PreviewCorners != null)
        {
            var final2D = new Pnt2d[4];
            for (var i = 0; i < 4; i++)
            {
                var pLocal = _PreviewCorners[i].Transformed(_StartSkewBodyTrsfInv);
                final2D[i] = new Pnt2d(pLocal.X, pLocal.Y);
            }
            _ApplyCornersToShapeWithBodyShift(final2D);
            CommitChanges();
        }

        _StartSkewCorners = null;
        _CleanupSkewLines();
        _RemovePreviewLines();
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();
        _UpdateActions();
    }

    /// <summary>
    /// A mode or box-type switch reconfigures the gizmo through _UpdateActions, which does nothing
    /// during a drag.
    /// </summary>
    private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode)
    {
        _UpdateActions();
    }

    private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType boxType)
    {
        _UpdateActions();
    }

    /// <summary>
    /// Creates and adds the label for a slot the first time it is written, then only updates its
    /// text.
    /// </summary>
    private void _SetHud(int idx, string text)
    {
        if (_HudElements[idx] is null)
        {
            _HudElements[idx] = new LabelHudElement();
            Add(_HudElements[idx]);
        }

        _HudElements[idx].SetValue(text);
    }

    /// <summary>
    /// Looks for a panel type named after the original shape's type, calls the generic static
    /// PropertyPanel.CreatePanel with it by reflection, disables the result and registers it under
    /// the Shapes key. Any exception is swallowed, so the editor starts without the panel.
    /// </summary>
    private void _CreateOriginalShapePanel()
    {
        var orig = Entity?.OriginalShape;
        if (orig == null)
            return;

        var panelType = _FindPropertyPanelType(orig.GetType());
        if (panelType == null)
            return;

        try
        {
            var method = typeof(PropertyPanel).GetMethod("CreatePanel", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (method == null)
                return;

            var generic = method.MakeGenericMethod(panelType);

            if (generic.Invoke(null, new object[]{ orig }) is not PropertyPanel proxyPanel)
                return;

            proxyPanel.IsEnabled = false;
            _ProxyPanel = proxyPanel;
            InteractiveContext.Current?.PropertyPanelManager?.AddPanel(proxyPanel, PropertyPanelSortingKey.Shapes);
        }
        catch (Exception)
        {
            // reflection problems or panel creation failed — silently ignore
        }
    }

    /// <summary>
    /// Scans every loaded assembly and returns the first type whose simple name is the shape type
    /// name plus "PropertyPanel" and that derives from PropertyPanel. Namespaces are not compared,
    /// so assembly order decides between equal names.
    /// </summary>
    private static Type _FindPropertyPanelType(Type shapeType)
    {
        if (shapeType == null)
            return null;

        var expected = shapeType.Name + "PropertyPanel";

        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                // GetTypes can throw for assemblies that fail to load types; the catch skips that
                // whole assembly.
                foreach (var t in asm.GetTypes())
                {
                    if (t.Name != expected)
                        continue;
                    if (!typeof(PropertyPanel).IsAssignableFrom(t))
                        continue;
                    return t;
                }
            }
            catch
            {
                // some assemblies can't be enumerated — ignore
            }
        }

        return null;
    }

    /// <summary>
    /// Removes and cleans up the proxy panel with errors ignored, then clears the reference before
    /// the base stop runs.
    /// </summary>
    protected override void OnStop()
    {
        if (_ProxyPanel != null)
        {
            try
            {
                InteractiveContext.Current?.PropertyPanelManager?.RemovePanel(_ProxyPanel);
                _ProxyPanel.Cleanup();
            }
            catch
            {
            }

            _ProxyPanel = null;
        }

        base.OnStop();
    }

    #endregion

    /// <summary>
    /// Passes this editor type to RegisterEditor from a static method marked with AutoRegister.
    /// </summary>
    [AutoRegister]
    internal static void Register()
    {
        RegisterEditor<OffsetShapeEditor>();
    }
}
