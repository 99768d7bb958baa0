/*
 * Lets the user scale, move, rotate and skew an image shape in the viewport through one
 * BoxScaleLiveAction, showing a blue outline and HUD labels while a drag is running. When the
 * tools start, the editor subscribes to shape changes and creates the live action, and
 * _UpdateActions pushes a handle box that matches the current mode: a world box for rotation, an
 * axis-aligned world box, or an oriented box. Each preview handler rebuilds the result from a
 * snapshot taken before the drag and stores it in the _Preview* fields. Each finish handler writes
 * those fields to the entity and commits only when the drag moved, then removes the overlays and
 * re-syncs the box. The _Is* flags freeze the snapshot while a drag runs, so it must be taken
 * before the first preview event arrives.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using Quaternion = TELVIBEX.Occt.Quaternion;

namespace TELVIBEX.Interaction.Editors.Shapes;
/// <summary>
/// Local corners are built from width, height and the two skew angles with corner 0 at the local
/// origin, and the preview math places them in the world by rotating with the body rotation and
/// then translating by the body position.
/// </summary>
public sealed class ImageEditor : Editor<ImageGeneratedShape>
{
    /// <summary>
    /// Slot 0 shows width (or width and height together in AABB mode), rotation or skew, and slot 1
    /// shows height only in OBB scaling. Both are created lazily and are removed and nulled at the
    /// end of every drag.
    /// </summary>
    private LabelHudElement[] _HudElements = new LabelHudElement[2];
    private BoxScaleLiveAction _ScaleAction;
    /// <summary>
    /// Read through BitVector32 masks: mask 1 means the X drag direction was negative, mask 2 means
    /// the Y direction was negative, and mask 8 latches that both were captured. Only OBB scaling
    /// uses it, and _UpdateActions clears mask 8 while idle.
    /// </summary>
    private BitVector32 _ScaleAxisReversed;
    /// <summary>
    /// The _Start* values form the pre-drag snapshot. Every preview event recomputes from it, so
    /// results do not build up from one event to the next.
    /// </summary>
    private double _StartDimX;
    private double _StartDimY;
    private double _StartSkewAngle;
    private double _StartSkewAngleY;
    private Quaternion _StartRotation;
    private Pnt _StartPosition;
    /// <summary>
    /// World bounds and size of the skewed image at the last idle AABB refresh. AABB scaling
    /// anchors to and divides by these values.
    /// </summary>
    private Pnt _StartAabbMin;
    private Pnt _StartAabbMax;
    private double _StartAabbW;
    private double _StartAabbH;
    /// <summary>
    /// Latch and captured sign of the drag direction for AABB scaling, reset by _UpdateActions
    /// while idle.
    /// </summary>
    private bool _IsDragInitialized;
    private bool _IsDragInvertedX;
    private bool _IsDragInvertedY;
    /// <summary>
    /// Set by the preview handlers and cleared by the finish handlers. While any of them is set,
    /// _UpdateActions leaves the snapshot unchanged.
    /// </summary>
    private bool _IsScaling;
    private bool _IsMoving;
    private bool _IsRotating;
    /// <summary>
    /// NaN means no angle has been previewed yet in the current rotation drag.
    /// </summary>
    private double _LastRotatePreviewAngle = double.NaN;
    private bool _IsSkewing;
    private double _CurrentSkewAngle;
    private int _SkewHandleIndex;
    /// <summary>
    /// World corners and their bounds captured on the first skew event. Each skew formula shears
    /// the corners relative to an edge of this box.
    /// </summary>
    private Bnd_Box _StartBox;
    private Pnt[] _StartCorners;
    private Visual.HintLine[] _SkewObbLines;
    private Pnt[] _PreviewCorners;
    private Visual.HintLine[] _PreviewObbLines;
    /// <summary>
    /// Null means there is no preview, and then _ApplyPreviewParameters writes nothing.
    /// </summary>
    private Pnt? _PreviewBodyPosition;
    private Quaternion? _PreviewBodyRotation;
    /// <summary>
    /// Values written to the entity when a drag finishes with a nonzero delta.
    /// </summary>
    private double _PreviewPhysicalWidth;
    private double _PreviewPhysicalHeight;
    private double _PreviewSkewAngle;
    private double _PreviewSkewAngleY;

    protected override void OnStart()
    {
        CreatePanel<ImagePropertyPanel>(Entity, Panels.PropertyPanelSortingKey.Shapes);
    }

    protected override void OnToolsStart()
    {
        // The event is not tied to this shape, so _Shape_ShapeChanged filters for the edited
        // entity. OnToolsStop removes the subscription again.
        Shape.ShapeChanged += _Shape_ShapeChanged;
        _ShowActions();
    }

    protected override void OnToolsStop()
    {
        _HudElements.ForEach(Remove);
        // Nulling the slots makes the next preview create and add fresh labels.
        _HudElements.Fill(null);

        // Skew outline lines can still exist if the tools stop in the middle of a skew drag.
        if (_SkewObbLines != null)
        {
            foreach (var line in _SkewObbLines)
            {
                if (line != null)
                {
                    Remove(line);
                }
            }

            _SkewObbLines = null;
        }

        _RemovePreviewLines();
        // Clearing every drag flag lets the next _UpdateActions take a fresh snapshot.
        _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;

        // All ten handlers are detached before Stop, so no preview or finish event can reach this
        // editor once it drops the action.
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
        RemoveHintMessage();

        Shape.ShapeChanged -= _Shape_ShapeChanged;
    }

    private void _Shape_ShapeChanged(Shape shape)
    {
        // Reference comparison, so only a change to the very instance being edited refreshes the
        // handles.
        if (ReferenceEquals(shape, Entity))
        {
            _UpdateActions();
        }
    }

    private void _ShowActions()
    {
        // Without a body there is nothing to bound, so the action is stopped and dropped.
        // Otherwise it is created once, and repeated calls do not subscribe the handlers twice.
        if (Entity?.Body == null)
        {
            StopAllActions();
            _ScaleAction = null;
        }
        else if (_ScaleAction == null)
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
            _ScaleAction.SkewEnabled = false;
            _UpdateHintMessage();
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

        // Refreshes the snapshot only while idle. _IsDragInitialized and mask 8 are cleared so the
        // next scale drag captures its direction again.
        if (!_IsScaling && !_IsMoving && !_IsRotating && !_IsSkewing)
        {
            var dim = Entity.GetEffectiveSize();
            _StartDimX = Math.Abs(dim.Width);
            _StartDimY = Math.Abs(dim.Height);
            _StartSkewAngle = Entity.SkewAngle;
            _StartSkewAngleY = Entity.SkewAngleY;
            _StartPosition = Entity.Body.Position;
            _StartRotation = Entity.Body.Rotation;
            _ScaleAxisReversed[8] = false;
            _IsDragInitialized = false;
        }

        // Rotate mode takes precedence over the box type, so AABB and OBB only matter for scaling
        // and moving.
        if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
        {
            _UpdateActionsForRotate();
        }
        else if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
        {
            _UpdateActionsForAABB();
        }
        else
        {
            _UpdateActionsForOBB();
        }
    }

    /// <summary>
    /// Measures the oriented box from the current size and skew. Edge vectors run from corner 0,
    /// theta is the angle of the X edge, and rotating both edges by -theta puts the X edge on +X. w
    /// is its length, h is the Y edge's perpendicular part, and shearX is its part along X.
    /// Example: 100x50 with tan(skewX)=0.2 gives corners (0,0),(100,0),(110,50),(10,50), so
    /// theta=0, w=100, h=50, shearX=10, and atan(10/50) gives the skew angle back.
    /// </summary>
    private void _UpdateActionsForOBB()
    {
        var dim = Entity.GetEffectiveSize();
        var corners = _GetLocalCorners(Math.Abs(dim.Width), Math.Abs(dim.Height), Entity.SkewAngle, Entity.SkewAngleY);
        var p0 = corners[0];
        var p1 = corners[1];
        var p3 = corners[3];

        var vecX = new Vec(p0, p1);
        var vecY = new Vec(p0, p3);

        var theta = Math.Atan2(vecX.Y, vecX.X);
        var localVecX = vecX.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -theta);
        var localVecY = vecY.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -theta);

        var w = Math.Abs(localVecX.X);
        var h = Math.Abs(localVecY.Y);
        var shearX = localVecY.X;

        // The 0.001 floor keeps the box from collapsing and keeps shearX/safeH from dividing by
        // zero.
        var safeW = Math.Max(w, 0.001);
        var safeH = Math.Max(h, 0.001);
        var box = new Bnd_Box(Pnt.Origin, new Pnt(safeW, safeH, 0.1));

        var shearY = shearX / safeH;
        // loc rotates by theta about the origin and then translates to p0. Here p0 is always the
        // origin from _GetLocalCorners, so only the rotation has an effect.
        var loc = new Trsf();
        var localTrsf = new Trsf();
        localTrsf.SetRotation(Ax1.OZ, theta);
        loc = localTrsf.Multiplied(loc);
        var shearTrsf = new Trsf();
        shearTrsf.SetTranslation(p0.ToVec());
        loc = shearTrsf.Multiplied(loc);

        // Prefixing the body's transformation carries the local box into world space.
        var totalGlobalTrsf = Entity.Body.GetTransformation();
        _ScaleAction.SetBoxState(box, totalGlobalTrsf.Multiplied(loc), Math.Atan(shearY), 0);
    }

    /// <summary>
    /// Transforms the four skewed corners into world space and takes their bounds. The handle box
    /// is given in a frame whose origin is the world minimum, with no rotation.
    /// </summary>
    private void _UpdateActionsForAABB()
    {
        var dim = Entity.GetEffectiveSize();
        var globalTrsf = Entity.Body.GetTransformation();

        var aabb = new Bnd_Box();
        var dimCorners = _GetLocalCorners(Math.Abs(dim.Width), Math.Abs(dim.Height), Entity.SkewAngle, Entity.SkewAngleY);
        foreach (var corner in dimCorners)
        {
            var p = corner.Transformed(globalTrsf);
            aabb.Add(p);
        }

        // An empty box returns early and leaves the handle state from the previous call in place.
        if (aabb.IsVoid())
        {
            return;
        }

        var aabbMin = aabb.CornerMin();
        var aabbMax = aabb.CornerMax();
        var width = aabbMax.X - aabbMin.X;
        var height = aabbMax.Y - aabbMin.Y;

        // Save snapshot only while no drag is in progress
        if (!_IsScaling && !_IsMoving && !_IsRotating)
        {
            _StartAabbMin = aabbMin;
            _StartAabbMax = aabbMax;
            _StartAabbW = width;
            _StartAabbH = height;
        }

        var localBox = new Bnd_Box(Pnt.Origin, new Pnt(Math.Max(width, 0.001), Math.Max(height, 0.001), 0));
        _ScaleAction.SetBoxState(localBox, new Trsf(aabbMin.ToVec()), 0, 0);
    }

    /// <summary>
    /// Rotation handles use the world bounds of the skewed corners as they are, with an identity
    /// transform. The rotation center is the XY midpoint at Z=0; bounds (0,0)-(100,40) give
    /// (50,20,0).
    /// </summary>
    private void _UpdateActionsForRotate()
    {
        var dim = Entity.GetEffectiveSize();
        var globalTrsf = Entity.Body.GetTransformation();
        var box = new Bnd_Box();
        var dimCorners = _GetLocalCorners(Math.Abs(dim.Width), Math.Abs(dim.Height), Entity.SkewAngle, Entity.SkewAngleY);
        foreach (var corner in dimCorners)
        {
            var p = corner.Transformed(globalTrsf);
            box.Add(p);
        }

        if (box.IsVoid())
        {
            return;
        }

        _ScaleAction.SetBoxState(box, new Trsf(), 0, 0);

        var min = box.CornerMin();
        var max = box.CornerMax();
        _ScaleAction.RotationCenter = new Pnt((min.X + max.X) / 2.0, (min.Y + max.Y) / 2.0, 0);
    }

    private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode args)
    {
        // Switching mode or box type changes which box _UpdateActions builds and which hint is
        // shown, so both are refreshed before the redraw.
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

    private void _UpdateHintMessage()
    {
        if (_ScaleAction == null)
        {
            return;
        }

        // Uses the same precedence as _UpdateActions: rotate mode first, then the box type.
        if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
        {
            SetHintMessage(Strings.Hint_Rotate_Black_Snap);
        }
        else if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
        {
            SetHintMessage(Strings.Hint_AABB_Scale_AltUniform);
        }
        else
        {
            SetHintMessage(Strings.Hint_OBB_Scale_AltUniform);
        }
    }
    private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
    {
        // Preview also fires outside Scale mode and is ignored there. _IsScaling is set before any
        // processing so the snapshot stays frozen for the whole drag.
        if (_ScaleAction.CurrentMode != BoxScaleLiveAction.OperationMode.Scale)
        {
            return;
        }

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

    private Pnt[] _GetStartLocalCorners()
    {
        return _GetLocalCorners(_StartDimX, _StartDimY, _StartSkewAngle, _StartSkewAngleY);
    }

    /// <summary>
    /// Scales the snapshot parallelogram along its own edge vectors. The preview fields are reset
    /// to the start values first, so the early return for a degenerate shape leaves a preview that
    /// changes nothing.
    /// </summary>
    private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
    {
        _UpdateHintMessage();
        _EnsurePreviewLines();

        _PreviewPhysicalWidth = _StartDimX;
        _PreviewPhysicalHeight = _StartDimY;
        _PreviewSkewAngle = _StartSkewAngle;
        _PreviewSkewAngleY = _StartSkewAngleY;
        _PreviewBodyPosition = _StartPosition;
        _PreviewBodyRotation = _StartRotation;

        var corners = _GetStartLocalCorners();
        var p0 = corners[0];
        var p1 = corners[1];
        var p3 = corners[3];
        var vecX = new Vec(p0, p1);
        var vecY = new Vec(p0, p3);
        var startLocalWidth = vecX.Magnitude();
        var startLocalHeight = vecY.Magnitude();

        // A zero-length edge has no ratio to scale by.
        if (startLocalWidth < 1e-9 || startLocalHeight < 1e-9)
        {
            return;
        }

        // On the first event the sign of each drag direction component is latched. Multiplying by
        // -1 for a negative component cancels the sign, so with Direction.X=-1 the delta becomes
        // delta.X = DeltaSum * -1 * -1 = DeltaSum.
        if (!_ScaleAxisReversed[8])
        {
            _ScaleAxisReversed[1] = args.Direction.X < 0;
            _ScaleAxisReversed[2] = args.Direction.Y < 0;
            _ScaleAxisReversed[8] = true;
        }

        var delta = new XY(
            args.DeltaSum * args.Direction.X * (_ScaleAxisReversed[1] ? -1 : 1),
            args.DeltaSum * args.Direction.Y * (_ScaleAxisReversed[2] ? -1 : 1));

        // Shift scales from the center, so both opposite sides move and the delta is doubled: a
        // delta of 10 widens the shape by 20, 10 on each side.
        var isUniform = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
        if (isUniform)
        {
            delta.Multiply(2);
        }

        // Ctrl snaps the resulting size to the grid and recomputes the delta from the snapped
        // size, so the Alt step below sees the snapped value. An axis with zero delta is left
        // unsnapped.
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            // Comparing with double.Epsilon only skips an exact zero. Example: start 47, delta 5,
            // grid step 10 gives 52, which rounds to 50, so delta.X becomes 3.
            if (!delta.X.IsEqual(0, double.Epsilon))
            {
                var nextU = startLocalWidth + delta.X;
                nextU = Maths.RoundToNearest(nextU, WorkspaceController.Workspace.GridStep);
                delta.X = nextU - startLocalWidth;
            }

            if (!delta.Y.IsEqual(0, double.Epsilon))
            {
                var nextV = startLocalHeight + delta.Y;
                nextV = Maths.RoundToNearest(nextV, WorkspaceController.Workspace.GridStep);
                delta.Y = nextV - startLocalHeight;
            }
        }

        var targetLocalWidth = startLocalWidth + delta.X;
        var targetLocalHeight = startLocalHeight + delta.Y;
        // Alt keeps the aspect ratio. The single moving axis sets the ratio, or the axis with the
        // larger delta when both move. Example: 100x50 with delta.X=20 gives a ratio of 1.2 and a
        // height of 60.
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Alt))
        {
            if (!delta.X.IsEqual(0, double.Epsilon) && delta.Y.IsEqual(0, double.Epsilon))
            {
                var unif = targetLocalWidth / startLocalWidth;
                targetLocalHeight = startLocalHeight * unif;
            }
            else if (!delta.Y.IsEqual(0, double.Epsilon) && delta.X.IsEqual(0, double.Epsilon))
            {
                var unif = targetLocalHeight / startLocalHeight;
                targetLocalWidth = startLocalWidth * unif;
            }
            else
            {
                var unif = Math.Abs(delta.X) >= Math.Abs(delta.Y) ? targetLocalWidth / startLocalWidth : targetLocalHeight / startLocalHeight;
                targetLocalWidth = startLocalWidth * unif;
                targetLocalHeight = startLocalHeight * unif;
            }
        }

        targetLocalWidth = Math.Max(targetLocalWidth, 0.001);
        targetLocalHeight = Math.Max(targetLocalHeight, 0.001);

        var scaleX = targetLocalWidth / startLocalWidth;
        var scaleY = targetLocalHeight / startLocalHeight;

        // Anchor logic: corner opposite to drag direction stays fixed (scale from corner)
        // Shift: scale from center instead of corner
        double anchorU, anchorV;
        // Anchors are fractions along the u and v edges. 0 pins the corner-0 side and 1 pins the
        // opposite side. A zero direction component, as on a side handle, or Shift pins the
        // middle.
        if (isUniform)
        {
            anchorU = 0.5;
            anchorV = 0.5;
        }
        else
        {
            anchorU = args.Direction.X > 0 ? 0.0 : (args.Direction.X < 0 ? 1.0 : 0.5);
            anchorV = args.Direction.Y > 0 ? 0.0 : (args.Direction.Y < 0 ? 1.0 : 0.5);
        }

        var uAxis = new Vec(p0, p1);
        var vAxis = new Vec(p0, p3);
        // det is the 2D cross product of the edges. It is zero when the edges are parallel, and
        // then they cannot serve as a coordinate basis.
        var det = uAxis.X * vAxis.Y - uAxis.Y * vAxis.X;
        var anchorPoint = p0.Translated(uAxis.Multiplied(anchorU).Added(vAxis.Multiplied(anchorV)));

        var newCornersLocal = new Pnt[4];
        if (Math.Abs(det) < 1e-10)
        {
            // Degenerate axes: stretch along an orthonormal frame instead.
            var uAxisNorm = uAxis.Normalized();
            // The perpendicular is taken counter-clockwise, so the fallback ignores skew and
            // scales along u and its normal.
            var vAxisNorm = new Vec(-uAxisNorm.Y, uAxisNorm.X, 0); // CCW orthogonal
            for (var i = 0; i < 4; i++)
            {
                var v = new Vec(anchorPoint, corners[i]);
                var uProj = v.Dot(uAxisNorm) * scaleX;
                var vProj = v.Dot(vAxisNorm) * scaleY;
                newCornersLocal[i] = anchorPoint.Translated(uAxisNorm.Multiplied(uProj).Added(vAxisNorm.Multiplied(vProj)));
            }
        }
        else
        {
            // Cramer's rule writes each corner, relative to the anchor, as uProj*u + vProj*v.
            // Scaling those coefficients keeps the skew. Example: unskewed 100x50 anchored at
            // corner 0, corner 2 has uProj=vProj=1, and scaleX=1.2 moves it to (120,50).
            for (var i = 0; i < 4; i++)
            {
                var v = new Vec(anchorPoint, corners[i]);
                var uProj = (v.X * vAxis.Y - v.Y * vAxis.X) / det;
                var vProj = (uAxis.X * v.Y - uAxis.Y * v.X) / det;
                var delta2 = uAxis.Multiplied(uProj * scaleX).Added(vAxis.Multiplied(vProj * scaleY));
                newCornersLocal[i] = anchorPoint.Translated(delta2);
            }
        }

        // The new local corners go to world space with the start rotation and position, not the
        // current body transform.
        var previewTrsf = new Trsf(_StartRotation, _StartPosition.ToVec());
        var newCornersWorld = new Pnt[4];
        for (var i = 0; i < 4; i++)
        {
            newCornersWorld[i] = newCornersLocal[i].Transformed(previewTrsf);
        }

        // The preview values are computed first, then the outline is drawn, then the handles are
        // moved to the new parallelogram.
        _CalculatePreviewParameters(newCornersWorld);
        _UpdatePreviewLines(newCornersWorld);
        _UpdateActionsForOBBWithPreviewCorners(newCornersWorld);

        if (_HudElements[0] == null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]);
        }

        if (_HudElements[1] == null)
        {
            _HudElements[1] = new LabelHudElement();
            Add(_HudElements[1]);
        }

        // Formatted with the invariant culture so the decimal separator stays fixed.
        _HudElements[0].SetValue("Width: " + Math.Abs(_PreviewPhysicalWidth).ToInvariantString("F2") + " mm");
        _HudElements[1].SetValue("Height: " + Math.Abs(_PreviewPhysicalHeight).ToInvariantString("F2") + " mm");
    }

    /// <summary>
    /// Scales in world X and Y around a fixed side of the snapshot AABB. The image's origin and
    /// edge endpoints are scaled in world space and then read back in the start frame. Non-uniform
    /// scaling of a rotated image can therefore change its skew as well as its size.
    /// </summary>
    private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
    {
        _UpdateHintMessage();
        _EnsurePreviewLines();

        // Direction signs are latched once per drag. Negative components flip the delta the same
        // way OBB scaling does.
        if (!_IsDragInitialized)
        {
            _IsDragInvertedX = args.Direction.X < 0;
            _IsDragInvertedY = args.Direction.Y < 0;
            _IsDragInitialized = true;
        }

        var isUniform = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);

        var delta = new XY(
            args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
            args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));

        if (isUniform)
        {
            delta.Multiply(2);
        }

        var targetWidth = _StartAabbW + delta.X;
        var targetHeight = _StartAabbH + delta.Y;

        // Ctrl snaps the world size on both axes, including an axis with no delta.
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            targetWidth = Maths.RoundToNearest(targetWidth, WorkspaceController.Workspace.GridStep);
            targetHeight = Maths.RoundToNearest(targetHeight, WorkspaceController.Workspace.GridStep);
        }

        // Alt is skipped when a start size is zero, because the ratio would divide by it.
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Alt) && !_StartAabbW.IsEqual(0, double.Epsilon) && !_StartAabbH.IsEqual(0, double.Epsilon))
        {
            double unif;
            if (!delta.X.IsEqual(0, double.Epsilon) && delta.Y.IsEqual(0, double.Epsilon))
            {
                unif = targetWidth / _StartAabbW;
            }
            else if (!delta.Y.IsEqual(0, double.Epsilon) && delta.X.IsEqual(0, double.Epsilon))
            {
                unif = targetHeight / _StartAabbH;
            }
            else
            {
                unif = Math.Abs(delta.X) >= Math.Abs(delta.Y) ? targetWidth / _StartAabbW : targetHeight / _StartAabbH;
            }

            targetWidth = _StartAabbW * unif;
            targetHeight = _StartAabbH * unif;
        }

        targetWidth = Math.Max(targetWidth, 0.001);
        targetHeight = Math.Max(targetHeight, 0.001);

        // A zero start size divides by 1, which makes the target size itself the scale.
        var scaleX = targetWidth / (_StartAabbW.IsEqual(0, double.Epsilon) ? 1.0 : _StartAabbW);
        var scaleY = targetHeight / (_StartAabbH.IsEqual(0, double.Epsilon) ? 1.0 : _StartAabbH);

        // Anchor logic: corner opposite to drag direction stays fixed (or center if Shift)
        double anchorX = _IsDragInvertedX ? _StartAabbMax.X : _StartAabbMin.X;
        // A negative drag direction pins the max side, otherwise the min side. Shift replaces both
        // with the center.
        double anchorY = _IsDragInvertedY ? _StartAabbMax.Y : _StartAabbMin.Y;
        if (isUniform)
        {
            anchorX = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
            anchorY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
        }

        // Scales X and Y in world space about the anchor and leaves Z unchanged.
        void TransformPoint(ref Pnt p)
        {
            p.X = anchorX + (p.X - anchorX) * scaleX;
            p.Y = anchorY + (p.Y - anchorY) * scaleY;
        }

        var trsf = new Trsf(_StartRotation, _StartPosition.ToVec());

        // Compute new corners by scaling around anchor in world space, then project to local to read physical size.
        var currentOrigin = new Pnt(0, 0, 0).Transformed(trsf);
        // currentVx and currentVy are the ends of the local X and Y edges, (w, w*tanY) and
        // (h*tanX, h), which match corners 1 and 3 of _GetLocalCorners.
        var currentTanX = Math.Tan(_StartSkewAngle);
        var currentTanY = Math.Tan(_StartSkewAngleY);
        var currentVx = new Pnt(_StartDimX, _StartDimX * currentTanY, 0).Transformed(trsf);
        var currentVy = new Pnt(_StartDimY * currentTanX, _StartDimY, 0).Transformed(trsf);
        
        TransformPoint(ref currentOrigin);
        TransformPoint(ref currentVx);
        TransformPoint(ref currentVy);
        
        var newVx = new Vec(currentOrigin, currentVx);
        var newVy = new Vec(currentOrigin, currentVy);
        
        // Only the rotation is inverted, because edge vectors are differences and translation does
        // not affect them.
        var trsfInv = new Trsf(_StartRotation, Vec.Zero).Inverted();
        newVx.Transform(trsfInv);
        newVy.Transform(trsfInv);
        
        // In the start frame, width is the X part of the X edge and tan(skewY) is its Y part
        // divided by width. newVx=(200,20) gives width 200 and tan 0.1.
        var newPhysicalWidth = newVx.X;
        var newPhysicalHeight = newVy.Y;
        
        if (newPhysicalWidth < 0.001) newPhysicalWidth = 0.001;
        if (newPhysicalHeight < 0.001) newPhysicalHeight = 0.001;
        
        var newSkewY = newVx.Y / (Math.Abs(newPhysicalWidth) > 1e-9 ? newPhysicalWidth : 1.0);
        var newSkewX = newVy.X / (Math.Abs(newPhysicalHeight) > 1e-9 ? newPhysicalHeight : 1.0);
        
        if (Math.Abs(newPhysicalWidth) < 1e-9) newSkewY = 0;
        if (Math.Abs(newPhysicalHeight) < 1e-9) newSkewX = 0;

        _PreviewPhysicalWidth = newPhysicalWidth;
        _PreviewPhysicalHeight = newPhysicalHeight;
        _PreviewSkewAngle = Math.Atan(newSkewX);
        _PreviewSkewAngleY = Math.Atan(newSkewY);
        // The scaled origin becomes the new body position, since corner 0 sits at the body origin.
        _PreviewBodyPosition = currentOrigin;
        _PreviewBodyRotation = _StartRotation;

        // Preview border: axis-aligned rectangle based on the visual anchor of the AABB handles.
        var isInvertedX = _IsDragInvertedX;
        var isInvertedY = _IsDragInvertedY;
        var previewCornersWorld = new Pnt[4];
        // The outline is an axis-aligned rectangle of the target size, placed on whichever side of
        // the anchor the latched signs select, or centered when Shift is held.
        if (isUniform)
        {
            var centerX = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
            var centerY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
            previewCornersWorld[0] = new Pnt(centerX - targetWidth / 2.0, centerY - targetHeight / 2.0, 0.0);
            previewCornersWorld[1] = new Pnt(centerX + targetWidth / 2.0, centerY - targetHeight / 2.0, 0.0);
            previewCornersWorld[2] = new Pnt(centerX + targetWidth / 2.0, centerY + targetHeight / 2.0, 0.0);
            previewCornersWorld[3] = new Pnt(centerX - targetWidth / 2.0, centerY + targetHeight / 2.0, 0.0);
        }
        else if (!isInvertedX && !isInvertedY)
        {
            previewCornersWorld[0] = new Pnt(anchorX, anchorY, 0.0);
            previewCornersWorld[1] = new Pnt(anchorX + targetWidth, anchorY, 0.0);
            previewCornersWorld[2] = new Pnt(anchorX + targetWidth, anchorY + targetHeight, 0.0);
            previewCornersWorld[3] = new Pnt(anchorX, anchorY + targetHeight, 0.0);
        }
        else if (isInvertedX && !isInvertedY)
        {
            previewCornersWorld[0] = new Pnt(anchorX - targetWidth, anchorY, 0.0);
            previewCornersWorld[1] = new Pnt(anchorX, anchorY, 0.0);
            previewCornersWorld[2] = new Pnt(anchorX, anchorY + targetHeight, 0.0);
            previewCornersWorld[3] = new Pnt(anchorX - targetWidth, anchorY + targetHeight, 0.0);
        }
        else if (!isInvertedX && isInvertedY)
        {
            previewCornersWorld[0] = new Pnt(anchorX, anchorY - targetHeight, 0.0);
            previewCornersWorld[1] = new Pnt(anchorX + targetWidth, anchorY - targetHeight, 0.0);
            previewCornersWorld[2] = new Pnt(anchorX + targetWidth, anchorY, 0.0);
            previewCornersWorld[3] = new Pnt(anchorX, anchorY, 0.0);
        }
        else
        {
            previewCornersWorld[0] = new Pnt(anchorX - targetWidth, anchorY - targetHeight, 0.0);
            previewCornersWorld[1] = new Pnt(anchorX, anchorY - targetHeight, 0.0);
            previewCornersWorld[2] = new Pnt(anchorX, anchorY, 0.0);
            previewCornersWorld[3] = new Pnt(anchorX - targetWidth, anchorY, 0.0);
        }

        _PreviewCorners = previewCornersWorld;
        _UpdatePreviewLines(previewCornersWorld);

        var localBoxPreview = new Bnd_Box(Pnt.Origin, new Pnt(Math.Max(targetWidth, 0.001), Math.Max(targetHeight, 0.001), 0));
        // The handle box has the target size and is placed at the anchor, with no rotation.
        _ScaleAction.SetBoxState(localBoxPreview, new Trsf(new Pnt(anchorX, anchorY, 0.0).ToVec()), 0, 0);
        
        if (_HudElements[0] == null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]);
        }
        // In AABB mode a single label shows both sizes.
        _HudElements[0].SetValue($"Width: {_PreviewPhysicalWidth.ToInvariantString("F2")} mm, Height: {_PreviewPhysicalHeight.ToInvariantString("F2")} mm");
    }

    /// <summary>
    /// Shear map: x' = x + y*tan(skewX) and y' = y + x*tan(skewY). Corners come back as origin,
    /// +width, opposite corner, +height, and callers read edges 0→1 and 0→3 from this order.
    /// </summary>
    private Pnt[] _GetLocalCorners(double width, double height, double skewX, double skewY)
    {
        var tanSkewX = Math.Tan(skewX);
        var tanSkewY = Math.Tan(skewY);

        Pnt Transform(double x, double y)
        {
            return new Pnt(x + y * tanSkewX, y + (x * tanSkewY), 0);
        }

        return new Pnt[]
        {
        Transform(0,0),
        Transform(width,0),
        Transform(width,height),
        Transform(0,height)
        };
    }

    private void _EnsurePreviewLines()
    {
        // Created once per drag and reused by each preview event until _RemovePreviewLines.
        if (_PreviewObbLines == null)
        {
            _PreviewObbLines = new Visual.HintLine[4];
            for (var i = 0; i < 4; i++)
            {
                _PreviewObbLines[i] = new Visual.HintLine(WorkspaceController, Visual.HintStyle.Solid)
                {
                    Color = Core.Colors.ActionBlue
                };
                Add(_PreviewObbLines[i]);
            }
        }
    }

    /// <summary>
    /// Joins consecutive corners and wraps 3 back to 0. Four corners are expected.
    /// </summary>
    private void _UpdatePreviewLines(Pnt[] corners)
    {
        if (_PreviewObbLines == null || corners == null)
        {
            return;
        }

        for (var i = 0; i < 4; i++)
        {
            _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
        }
    }

    /// <summary>
    /// Also clears the preview corners, position and rotation, so a later finish without a new
    /// preview applies nothing.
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

            _PreviewObbLines = null;
        }

        _PreviewCorners = null;
        _PreviewBodyPosition = null;
        _PreviewBodyRotation = null;
    }

    /// <summary>
    /// Inverts _GetLocalCorners. It removes the start position and rotation, then reads width from
    /// the X edge's X, tan(skewY) from its Y divided by width, and the reverse for height. Example:
    /// X edge (120,12) gives width 120 and tan 0.1. World corner 0 becomes the new body position.
    /// </summary>
    private void _CalculatePreviewParameters(Pnt[] worldCorners)
    {
        if (worldCorners == null || worldCorners.Length < 4)
        {
            return;
        }

        // Transform corners to local space
        var trsfInv = new Trsf(_StartRotation, Vec.Zero).Inverted();
        var localCorners = new Pnt[4];
        for (var i = 0; i < 4; i++)
        {
            localCorners[i] = worldCorners[i].Translated(_StartPosition.ToVec().Reversed()).Transformed(trsfInv);
        }

        var vecX = new Vec(localCorners[0], localCorners[1]);
        var vecY = new Vec(localCorners[0], localCorners[3]);

        var newPhysicalWidth = Math.Max(vecX.X, 0.001);
        var newSkewY = vecX.Y / (Math.Abs(newPhysicalWidth) > 1e-9 ? newPhysicalWidth : 1.0);
        if (Math.Abs(newPhysicalWidth) < 1e-9) newSkewY = 0;

        var newPhysicalHeight = Math.Max(vecY.Y, 0.001);
        var newSkewX = vecY.X / (Math.Abs(newPhysicalHeight) > 1e-9 ? newPhysicalHeight : 1.0);
        if (Math.Abs(newPhysicalHeight) < 1e-9) newSkewX = 0;

        _PreviewPhysicalWidth = newPhysicalWidth;
        _PreviewPhysicalHeight = newPhysicalHeight;
        _PreviewSkewAngle = Math.Atan(newSkewX);
        _PreviewSkewAngleY = Math.Atan(newSkewY);
        _PreviewBodyPosition = worldCorners[0];
        _PreviewBodyRotation = _StartRotation;
        _PreviewCorners = worldCorners;
    }

    /// <summary>
    /// Builds the oriented handle box the same way as _UpdateActionsForOBB, but from preview world
    /// corners measured against the start transform. duringDrag selects SetBoxStateDuringDrag.
    /// </summary>
    private void _UpdateActionsForOBBWithPreviewCorners(Pnt[] worldCorners, bool duringDrag = false)
    {
        if (_ScaleAction == null || worldCorners == null)
        {
            return;
        }

        // Convert preview corners to local space
        var trsfInv = new Trsf(_StartRotation, Vec.Zero).Inverted();
        var localCorners = new Pnt[4];
        for (var i = 0; i < 4; i++)
        {
            localCorners[i] = worldCorners[i].Translated(_StartPosition.ToVec().Reversed()).Transformed(trsfInv);
        }

        var p0 = localCorners[0];
        var p1 = localCorners[1];
        var p3 = localCorners[3];

        var vecX = new Vec(p0, p1);
        var vecY = new Vec(p0, p3);

        var theta = Math.Atan2(vecX.Y, vecX.X);
        var localVecX = vecX.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -theta);
        var localVecY = vecY.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -theta);

        var w = Math.Abs(localVecX.X);
        var h = Math.Abs(localVecY.Y);
        var shearX = localVecY.X;

        var safeW = Math.Max(w, 0.001);
        var safeH = Math.Max(h, 0.001);
        var box = new Bnd_Box(Pnt.Origin, new Pnt(safeW, safeH, 0.1));

        var shearY = shearX / safeH;
        var loc = new Trsf();
        var localTrsf = new Trsf();
        localTrsf.SetRotation(Ax1.OZ, theta);
        loc = localTrsf.Multiplied(loc);
        var shearTrsf = new Trsf();
        // Unlike the idle case, p0 can be away from the origin here, for example when scaling pins
        // the far corner.
        shearTrsf.SetTranslation(p0.ToVec());
        loc = shearTrsf.Multiplied(loc);

        var totalGlobalTrsf = new Trsf(_StartRotation, _StartPosition.ToVec());

        if (duringDrag)
        {
            _ScaleAction.SetBoxStateDuringDrag(box, totalGlobalTrsf.Multiplied(loc), Math.Atan(shearY), 0);
        }
        else
        {
            _ScaleAction.SetBoxState(box, totalGlobalTrsf.Multiplied(loc), Math.Atan(shearY), 0);
        }
    }

    private void _ApplyPreviewParameters()
    {
        // Both nullable values are needed. Without a preview the entity is left untouched.
        if (_PreviewBodyPosition == null || _PreviewBodyRotation == null)
        {
            return;
        }

        Entity.PhysicalWidth = _PreviewPhysicalWidth;
        Entity.PhysicalHeight = _PreviewPhysicalHeight;
        Entity.SkewAngle = _PreviewSkewAngle;
        Entity.SkewAngleY = _PreviewSkewAngleY;

        Entity.Body.Position = _PreviewBodyPosition.Value;
        Entity.Body.Rotation = _PreviewBodyRotation.Value;
    }

    private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
    {
        _IsScaling = false;
        // A drag that ends where it started commits nothing, but cleanup still runs.
        // _UpdateActions runs last so it sees the flags cleared and takes a new snapshot.
        if (!args.DeltaSum.IsEqual(0, double.Epsilon))
        {
            _ApplyPreviewParameters();
            CommitChanges();
        }

        _RemovePreviewLines();
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();
        _UpdateActions();
    }

    private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
    {
        _IsMoving = true;
        SetHintMessage(Strings.Hint_DragInsideBBox_MoveImage);
        _EnsurePreviewLines();

        // DeltaSum is the total offset from the drag start, not the step since the last event.
        var delta = args.DeltaSum;

        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            // Ctrl snaps the resulting position rather than the offset. Example: start X 13 with
            // offset 20 gives 33, which snaps to 30, so the offset becomes 17.
            var nextX = Maths.RoundToNearest(_StartPosition.X + delta.X, WorkspaceController.Workspace.GridStep);
            var nextY = Maths.RoundToNearest(_StartPosition.Y + delta.Y, WorkspaceController.Workspace.GridStep);
            delta = new Vec(nextX - _StartPosition.X, nextY - _StartPosition.Y, 0);
        }

        // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
        var worldDelta = delta;
        var nextPos = _StartPosition.Translated(worldDelta);
        
        _PreviewBodyPosition = nextPos;
        _PreviewBodyRotation = _StartRotation;
        _PreviewPhysicalWidth = _StartDimX;
        _PreviewPhysicalHeight = _StartDimY;
        _PreviewSkewAngle = _StartSkewAngle;
        _PreviewSkewAngleY = _StartSkewAngleY;

        var trsf = new Trsf(_StartRotation, _StartPosition.ToVec());
        // Corners are placed at the start transform and then shifted, so size, skew and rotation
        // stay at the snapshot values.
        var localCorners = _GetLocalCorners(_StartDimX, _StartDimY, _StartSkewAngle, _StartSkewAngleY);
        var worldCorners = new Pnt[4];
        for (var i = 0; i < 4; i++)
        {
            worldCorners[i] = localCorners[i].Transformed(trsf).Translated(worldDelta);
        }
        _PreviewCorners = worldCorners;
        _UpdatePreviewLines(worldCorners);

        if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
        {
            // In AABB mode the handle box is rebuilt from the world bounds of the moved corners.
            var bnd = new Bnd_Box();
            foreach (var p in worldCorners) bnd.Add(p);
            var min = bnd.CornerMin();
            var max = bnd.CornerMax();
            _ScaleAction.SetBoxStateDuringDrag(new Bnd_Box(Pnt.Origin, new Pnt(max.X - min.X, max.Y - min.Y, 0)), new Trsf(min.ToVec()), 0, 0);
        }
        else
        {
            _UpdateActionsForOBBWithPreviewCorners(worldCorners, true);
        }
    }

    private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
    {
        _IsMoving = false;
        // Vector comparison with a small tolerance, so a click without movement does not commit.
        if (!args.DeltaSum.IsEqual(Vec.Zero, 1E-10, 1E-10))
        {
            _ApplyPreviewParameters();
            CommitChanges();
        }

        _RemovePreviewLines();
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();
        _UpdateActions();
    }

    private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        // The first event of a rotation clears the previous angle and shows the hint and outline.
        if (_IsRotating is false)
        {
            _LastRotatePreviewAngle = double.NaN;
            SetHintMessage(Strings.Hint_RotateImage);
            _EnsurePreviewLines();
        }
        _IsRotating = true;
        var angle = args.DeltaSum;
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
        {
            // Shift snaps to 15° steps: 22° is 1.47 steps, which rounds to 1, giving 15°.
            const double rotateSnap = Math.PI * 15.0 / 180.0;
            angle = Math.Round(angle / rotateSnap) * rotateSnap;
        }

        // An angle within 1e-10 of the last preview is skipped, which avoids redundant work when a
        // snapped angle repeats.
        if (!double.IsNaN(_LastRotatePreviewAngle) && Math.Abs(angle - _LastRotatePreviewAngle) <= 1e-10)
        {
            return;
        }
        _LastRotatePreviewAngle = angle;

        var center = args.RotationCenter;
        var trsf = new Trsf();
        trsf.SetRotation(new Ax1(center, Dir.DZ), angle);
        // The body origin orbits the rotation center, and the Z rotation is applied before the
        // existing orientation in the quaternion product.
        var nextPos = _StartPosition.Transformed(trsf);

        var q = new Quaternion(Dir.DZ.ToVec(), angle);
        var nextRot = q.Multiplied(_StartRotation);

        _PreviewBodyPosition = nextPos;
        _PreviewBodyRotation = nextRot;
        _PreviewPhysicalWidth = _StartDimX;
        _PreviewPhysicalHeight = _StartDimY;
        _PreviewSkewAngle = _StartSkewAngle;
        _PreviewSkewAngleY = _StartSkewAngleY;

        var rotTrsf = new Trsf(nextRot, nextPos.ToVec());
        var localCorners = _GetLocalCorners(_StartDimX, _StartDimY, _StartSkewAngle, _StartSkewAngleY);
        var worldCorners = new Pnt[4];
        for (var i = 0; i < 4; i++)
        {
            worldCorners[i] = localCorners[i].Transformed(rotTrsf);
        }
        _PreviewCorners = worldCorners;
        _UpdatePreviewLines(worldCorners);

        _ScaleAction.RotationCenter = center;

        if (_HudElements[0] == null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]);
        }
        _HudElements[0].SetValue($"Rotation: {angle * 180.0 / Math.PI:F1}°");
    }

    private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        _IsRotating = false;
        _LastRotatePreviewAngle = double.NaN;
        if (!args.DeltaSum.IsEqual(0, 1E-10))
        {
            _ApplyPreviewParameters();
            CommitChanges();
        }

        _RemovePreviewLines();
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();
        _UpdateActions();
    }

    private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        if (!_IsSkewing)
        {
            // The first event fixes the handle and captures the world corners at the start
            // transform, along with their bounds, which the shear formulas need.
            _IsSkewing = true;
            _SkewHandleIndex = args.HandleIndex;
            var trsf = new Trsf(_StartRotation, _StartPosition.ToVec());
            var localCorners = _GetLocalCorners(_StartDimX, _StartDimY, _StartSkewAngle, _StartSkewAngleY);
            _StartCorners = new Pnt[4];
            _StartBox = new Bnd_Box();
            for (var i = 0; i < 4; i++)
            {
                _StartCorners[i] = localCorners[i].Transformed(trsf);
                _StartBox.Add(_StartCorners[i]);
            }

            _SkewObbLines = new Visual.HintLine[4];
            for (var i = 0; i < 4; i++)
            {
                _SkewObbLines[i] = new Visual.HintLine(WorkspaceController, Visual.HintStyle.Solid)
                {
                    Color = Core.Colors.ActionBlue
                };
                Add(_SkewObbLines[i]);
            }
        }

        SetHintMessage(Strings.Hint_SkewImage);
        var angle = args.DeltaSum;

        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
        {
            // Shift snaps skew to 5° steps.
            const double skewSnap = Math.PI * 5.0 / 180.0;
            angle = Math.Round(angle / skewSnap) * skewSnap;
        }

        // Flip sign for handles on West and North sides so dragging outward increases skew
        if (args.HandleIndex == 5 || args.HandleIndex == 6)
        {
            angle = -angle;
        }

        _CurrentSkewAngle = angle;

        var min = _StartBox.CornerMin();
        var max = _StartBox.CornerMax();
        var tan = Math.Tan(angle);
        var newCorners = new Pnt[4];

        // Each handle shears one coordinate in proportion to the distance from an edge of the
        // start box. For East, x shifts by (max.Y - y)*tan. With Y bounds 0 to 50 and tan 0.1, the
        // bottom corners move 5 and the top corners stay fixed.
        for (var i = 0; i < 4; i++)
        {
            var p = _StartCorners[i];
            var x = p.X;
            var y = p.Y;
            switch (args.HandleIndex)
            {
                case 4: // East
                    x = p.X + (max.Y - p.Y) * tan;
                    break;
                case 5: // West
                    y = p.Y + (max.X - p.X) * tan;
                    break;
                case 6: // North
                    x = p.X + (p.Y - min.Y) * tan;
                    break;
                case 7: // South
                    y = p.Y + (p.X - min.X) * tan;
                    break;
                default:
                    break;
            }

            newCorners[i] = new Pnt(x, y, 0);
        }

        for (var i = 0; i < 4; i++)
        {
            _SkewObbLines[i].Set(newCorners[i], newCorners[(i + 1) % 4]);
        }

        // The handles take the bounds of the sheared corners with an identity transform.
        var yBox = new Bnd_Box();
        foreach (var p in newCorners)
        {
            yBox.Add(p);
        }

        _ScaleAction.SetBoxState(yBox, new Trsf(), 0, 0, false);

        if (_HudElements[0] == null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]);
        }
        _HudElements[0].SetValue($"Skew: {angle * 180.0 / Math.PI:F1}°");

        // Turns the sheared world corners into preview size, skew and position, which are applied
        // when the skew finishes.
        _ApplySkewTransform(newCorners, true);
    }

    private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        _IsSkewing = false;

        // _StartCorners is only set by a skew preview, so a finish without any preview commits
        // nothing.
        if (!args.DeltaSum.IsEqual(0, 1E-10) && _StartCorners != null)
        {
            _ApplyPreviewParameters();
            CommitChanges();
        }

        _StartCorners = null;
        if (_SkewObbLines != null)
        {
            foreach (var line in _SkewObbLines)
            {
                if (line != null)
                {
                    Remove(line);
                }
            }

            _SkewObbLines = null;
        }

        _RemovePreviewLines();
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();
        _UpdateActions();
    }

    /// <summary>
    /// Uses the same inverse mapping as _CalculatePreviewParameters. isPreview selects whether the
    /// results go to the preview fields or straight to the entity and its body.
    /// </summary>
    private void _ApplySkewTransform(Pnt[] skewedCorners, bool isPreview)
    {
        var newWorld = new Pnt[4];
        for (var i = 0; i < 4; i++)
        {
            newWorld[i] = skewedCorners[i];
        }

        // Transform corners to local space
        var trsfInv = new Trsf(_StartRotation, Vec.Zero).Inverted();
        var localCorners = new Pnt[4];
        for (var i = 0; i < 4; i++)
        {
            localCorners[i] = newWorld[i].Translated(_StartPosition.ToVec().Reversed()).Transformed(trsfInv);
        }

        var vecX = new Vec(localCorners[0], localCorners[1]);
        var vecY = new Vec(localCorners[0], localCorners[3]);

        var newPhysicalWidth = Math.Max(vecX.X, 0.001);
        var newSkewY = vecX.Y / (Math.Abs(newPhysicalWidth) > 1e-9 ? newPhysicalWidth : 1.0);
        if (Math.Abs(newPhysicalWidth) < 1e-9) newSkewY = 0;

        var newPhysicalHeight = Math.Max(vecY.Y, 0.001);
        var newSkewX = vecY.X / (Math.Abs(newPhysicalHeight) > 1e-9 ? newPhysicalHeight : 1.0);
        if (Math.Abs(newPhysicalHeight) < 1e-9) newSkewX = 0;

        if (isPreview)
        {
            _PreviewPhysicalWidth = newPhysicalWidth;
            _PreviewPhysicalHeight = newPhysicalHeight;
            _PreviewSkewAngle = Math.Atan(newSkewX);
            _PreviewSkewAngleY = Math.Atan(newSkewY);
            _PreviewBodyPosition = newWorld[0];
            _PreviewBodyRotation = _StartRotation;
            _PreviewCorners = skewedCorners;
        }
        else
        {
            Entity.PhysicalWidth = newPhysicalWidth;
            Entity.PhysicalHeight = newPhysicalHeight;
            Entity.SkewAngle = Math.Atan(newSkewX);
            Entity.SkewAngleY = Math.Atan(newSkewY);
            Entity.Body.Position = newWorld[0];
            Entity.Body.Rotation = _StartRotation;
        }
    }

    /// <summary>
    /// Registers ImageEditor as an editor through RegisterEditor.
    /// </summary>
    [AutoRegister]
    internal static void Register()
    {
        RegisterEditor<ImageEditor>();
    }
}
