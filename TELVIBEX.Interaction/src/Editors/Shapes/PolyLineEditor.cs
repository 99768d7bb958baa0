/*
 * Edits a polyline's points and body placement through one BoxScaleLiveAction overlay that offers
 * scale (in world-axis AABB or oriented OBB form), move, rotate and skew. While no drag is
 * running, _UpdateActions caches the start state and sizes the overlay from it. That state is the
 * body position and rotation, the local and world points, their boxes, and the oriented corners
 * kept in the entity's FrameworkCorners. Each preview handler computes candidate points or a
 * candidate placement from those cached values, draws hint lines and a HUD label, and stores the
 * result in preview fields. The matching finished handler writes the result to the entity, may
 * commit it to history, clears the state and calls _UpdateActions to re-cache. The busy flags must
 * be cleared before that call, because _UpdateActions does nothing while any of them is set.
 */
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public sealed class PolyLineEditor : Editor<PolyLine>
{
    /// <summary>
    /// Smallest width, height or side length used for interaction, 0.001. Bounds, corners and scale
    /// divisors are widened or clamped to it, so a straight or single-point polyline still yields
    /// an overlay box of non-zero size.
    /// </summary>
    private const double MinInteractionExtent = 0.001;

    /// <summary>
    /// Label slots for the heads-up display. The methods here only fill slot 0, and every cleanup
    /// removes all slots and then nulls them, so the next preview creates a fresh label.
    /// </summary>
    private LabelHudElement?[] _HudElements = new LabelHudElement?[2];
    /// <summary>
    /// The single overlay action, created by _ShowActions and torn down in OnToolsStop; it is null
    /// while the polyline has no body or fewer than two points.
    /// </summary>
    private BoxScaleLiveAction? _ScaleAction;
    /// <summary>
    /// Set on the first scale preview frame of a drag and cleared by _UpdateActions, so the
    /// inversion flags below are latched once per drag from the first frame's handle direction.
    /// </summary>
    private bool _IsDragInitialized;
    /// <summary>
    /// True when the dragged handle points toward negative X. It flips the sign of the delta so
    /// that growing is positive from either side, and in AABB mode it moves the pivot to the
    /// maximum edge.
    /// </summary>
    private bool _IsDragInvertedX;
    private bool _IsDragInvertedY;

    /// <summary>
    /// Start-of-operation snapshot in the body's local frame. Every scale and skew preview works
    /// from these values rather than from the last frame, so preview error does not accumulate from
    /// frame to frame.
    /// </summary>
    private Pnt[]? _StartLocalPoints;
    private Bnd_Box? _StartLocalBox;
    /// <summary>
    /// _StartObbCorners is the oriented box fixed at the start, and _CurrentObbCorners tracks the
    /// box as edited and is persisted through FrameworkCorners. Corner order is 0 origin, 1 along
    /// the first edge, 2 opposite, 3 along the second edge.
    /// </summary>
    private Pnt[]? _StartObbCorners;
    private Pnt[]? _CurrentObbCorners;

    /// <summary>
    /// The same snapshot transformed to world space by the body transformation at the start; AABB
    /// scaling scales these points about a world pivot.
    /// </summary>
    private Pnt[]? _StartWorldPoints;
    private Bnd_Box? _StartWorldBox;

    // Cached world AABB at operation start. Protected from OBB rotation drift
    // because every preview computes scaling relative to these fixed values.
    private Pnt _StartAabbMin;
    private Pnt _StartAabbMax;
    /// <summary>
    /// Derived from the normalized bounds, so neither is below MinInteractionExtent; a straight
    /// horizontal line still has a height of 0.001 here.
    /// </summary>
    private double _StartAabbW;
    private double _StartAabbH;

    /// <summary>
    /// Body placement at operation start. Move and rotate previews offset it, and AABB scaling
    /// rebuilds the start OBB in world space from it.
    /// </summary>
    private Pnt _StartPosition;
    private Quaternion _StartRotation;
    /// <summary>
    /// Busy flags for the four operations. While any is set, _UpdateActions skips re-caching, so a
    /// shape change fired during a drag does not move the reference values.
    /// </summary>
    private bool _IsScaling;
    private bool _IsMoving;
    private bool _IsRotating;
    private bool _IsSkewing;
    private double _CurrentSkewAngle;
    /// <summary>
    /// World-space AABB and corners of the oriented box captured on the first skew frame; the shear
    /// is measured against these and against the edges named in the handle cases.
    /// </summary>
    private Bnd_Box? _StartSkewBox;
    private Pnt[]? _StartSkewCorners;
    /// <summary>
    /// Separate outline drawn during skew, created on the first skew frame and removed by
    /// SkewFinished or OnToolsStop.
    /// </summary>
    private HintLine[]? _SkewObbLines;

    /// <summary>
    /// Latest preview results, read by the finished handlers: corners for the outline, placement
    /// for move and rotate, and local points for scale and skew. The corners are in world space
    /// except in OBB scaling, which stores local corners.
    /// </summary>
    private Pnt[]? _PreviewCorners;
    private HintLine[]? _PreviewObbLines;
    private Pnt? _PreviewBodyPosition;
    private Quaternion? _PreviewBodyRotation;
    private Pnt[]? _PreviewLocalPoints;
    /// <summary>
    /// Creates the four outline lines on demand and reuses them across frames. When the action has
    /// a surface projection, no lines are created and _UpdatePreviewLines then does nothing.
    /// </summary>
    private void _EnsurePreviewLines()
    {
        if (_ScaleAction?.SurfaceProjection != null)
        {
            return;
        }
        if (_PreviewObbLines == null)
        {
            _PreviewObbLines = new HintLine[4];
            for (int i = 0; i < 4; i++)
            {
                _PreviewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
                {
                    Color = Colors.ActionBlue
                };
                Add(_PreviewObbLines[i]);
            }
        }
    }

    /// <summary>
    /// Draws the closed quad corners[0]→1→2→3→0, so corners must be given in order around the box;
    /// it does nothing when the lines are absent or corners is null.
    /// </summary>
    private void _UpdatePreviewLines(Pnt[]? corners)
    {
        if (_PreviewObbLines == null || corners == null)
        {
            return;
        }
        for (int i = 0; i < 4; i++)
        {
            _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
        }
    }

    /// <summary>
    /// Removes the outline and also drops _PreviewCorners, so callers need not clear that field
    /// separately.
    /// </summary>
    private void _RemovePreviewLines()
    {
        if (_PreviewObbLines != null)
        {
            foreach (HintLine? line in _PreviewObbLines)
            {
                if (line != null)
                {
                    Remove(line);
                }
            }
            _PreviewObbLines = null;
        }
        _PreviewCorners = null;
    }

    /// <summary>
    /// Adds the curve property panel for the entity when the editor starts, independent of the tool
    /// overlay.
    /// </summary>
    protected override void OnStart()
    {
        CreatePanel<CurvePropertyPanel>(Entity, Panels.PropertyPanelSortingKey.Shapes);
    }

    /// <summary>
    /// ShapeChanged is a static event on Shape, so the handler sees every shape and must filter by
    /// Entity; it is removed again in OnToolsStop.
    /// </summary>
    protected override void OnToolsStart()
    {
        Shape.ShapeChanged += _Shape_ShapeChanged;
        _ShowActions();
    }

    /// <summary>
    /// Tears down in the reverse of setup: HUD, preview and skew lines, busy flags, the ten event
    /// subscriptions added in _ShowActions, the action itself and finally the static shape
    /// subscription. Clearing the flags lets a later _UpdateActions re-cache.
    /// </summary>
    protected override void OnToolsStop()
    {
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        _RemovePreviewLines();
        _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
        if (_SkewObbLines != null)
        {
            foreach (HintLine? line in _SkewObbLines)
            {
                if (line != null)
                {
                    Remove(line);
                }
            }
            _SkewObbLines = null;
        }
        if (_ScaleAction != null)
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
    /// Creates the overlay if an earlier call found the polyline unusable, and otherwise refreshes
    /// the cached state; _UpdateActions ignores the call while a drag is running.
    /// </summary>
    private void _Shape_ShapeChanged(Shape shape)
    {
        if (shape == Entity)
        {
            if (_ScaleAction == null)
                _ShowActions();
            else
                _UpdateActions();
        }
    }

    /// <summary>
    /// Needs a body and at least two points. Otherwise all actions are stopped and the reference is
    /// dropped, so a later shape change retries. The action is built and subscribed only once,
    /// while _UpdateActions runs on every call.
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
            _UpdateHintMessage();
            StartAction(_ScaleAction);
        }
        _UpdateActions();
    }

    /// <summary>
    /// Rebuilds the start snapshot and resizes the overlay, but only when no operation is in
    /// progress. The snapshot must stay fixed during a drag because every preview computes against
    /// it.
    /// </summary>
    private void _UpdateActions()
    {
        if (_ScaleAction == null || Entity!.Points.Count < 2)
        {
            return;
        }

        if (!_IsScaling && !_IsMoving && !_IsRotating && !_IsSkewing)
        {
            _StartPosition = Entity.Body!.Position;
            _StartRotation = Entity.Body.Rotation;
            _IsDragInitialized = false;

            // Cache all original coordinates before starting to edit
            _StartLocalPoints = _GetLocalPoints(Entity.Points);
            _StartLocalBox = new Bnd_Box();
            foreach (Pnt p in _StartLocalPoints)
            {
                _StartLocalBox.Add(p);
            }

            // Corners stored on the entity take precedence when there are exactly four. Without
            // them the last _CurrentObbCorners is kept, and only if that is also null does the
            // start OBB fall back to the axis-aligned local bounds.
            Pnt[]? frameworkCorners = _ReadFrameworkCorners();
            if (frameworkCorners != null)
            {
                _CurrentObbCorners = _NormalizeInteractionCorners(frameworkCorners);
            }
            _StartObbCorners = _NormalizeInteractionCorners(_CurrentObbCorners
                ?? _GetObbCornersFromBox(_StartLocalBox));
            if (_CurrentObbCorners == null)
            {
                _CurrentObbCorners = _StartObbCorners;
            }

            // The world snapshot uses the transformation at this moment; AABB scaling later maps
            // results back with the inverse of the transformation current then.
            Trsf startTransform = Entity.Body.GetTransformation();
            _StartWorldPoints = new Pnt[_StartLocalPoints.Length];
            _StartWorldBox = new Bnd_Box();
            for (int i = 0; i < _StartLocalPoints.Length; i++)
            {
                _StartWorldPoints[i] = _StartLocalPoints[i].Transformed(startTransform);
                _StartWorldBox.Add(_StartWorldPoints[i]);
            }

            // Example: a horizontal world line from (0,0) to (10,0) gives min (0,-0.0005) and max
            // (10,0.0005) after normalization, so W is 10 and H is 0.001.
            Pnt aabbMin = _StartWorldBox.CornerMin();
            Pnt aabbMax = _StartWorldBox.CornerMax();
            _NormalizeInteractionBounds(ref aabbMin, ref aabbMax);
            _StartAabbMin = aabbMin;
            _StartAabbMax = aabbMax;
            _StartAabbW = aabbMax.X - aabbMin.X;
            _StartAabbH = aabbMax.Y - aabbMin.Y;

            // Rotate mode shows the raw world box with no transformation and puts the rotation
            // center at the box center. Normalization leaves that center unchanged because it
            // widens symmetrically.
            if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
            {
                _ScaleAction.Box = _StartWorldBox;
                _ScaleAction.Transformation = new Trsf();
                _ScaleAction.SkewX = 0.0;
                _ScaleAction.SkewY = 0.0;
                _ScaleAction.RotationCenter = new Pnt((aabbMin.X + aabbMax.X) / 2.0, (aabbMin.Y + aabbMax.Y) / 2.0, 0.0);
            }
            else
            {
                if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
                {
                    _UpdateActionsForAABB();
                }
                else
                {
                    _UpdateActionsForOBB();
                }
            }
        }
    }

    /// <summary>
    /// Uses the current oriented corners, falling back to the start local bounds.
    /// </summary>
    private void _UpdateActionsForOBB()
    {
        _UpdateActionsForOBB(_GetLocalCorners());
    }

    /// <summary>
    /// Encodes a parallelogram, given by local corners 0, 1 and 3, as the action's axis-aligned box
    /// plus a transformation and an X skew. The first edge sets the rotation angle; after undoing
    /// that angle, the second edge splits into height (Y) and shear (X). Example: corners
    /// (0,0),(10,0),(12,5),(2,5) give angle 0, a 10 by 5 box, skew factor 2 and SkewX = atan(2/5) ≈
    /// 0.381 rad.
    /// </summary>
    private void _UpdateActionsForOBB(Pnt[] corners, bool usePreviewTransform = false)
    {
        // In live preview, corners are in Local Space. We calculate the dynamic OBB box.
        Pnt p0 = corners[0];
        Pnt p1 = corners[1];
        Pnt p3 = corners[3];

        Vec eX = new Vec(p0, p1);
        Vec eY = new Vec(p0, p3);

        // Compute orientation angle
        double angle = Math.Atan2(eX.Y, eX.X);

        // Un-rotate the vectors to calculate required local scale factors along axes
        Vec rotEX = eX.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
        Vec rotEY = eY.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);

        double scaleX = rotEX.X;
        double scaleY = rotEY.Y;
        double skewFactor = rotEY.X;

        // A negative height means corner 3 lies clockwise of the first edge. The box keeps a
        // positive height, and a mirror through the ZOX plane, which negates Y, restores the
        // orientation.
        bool isMirroredY = scaleY < 0;
        if (isMirroredY)
        {
            scaleY = -scaleY;
        }

        // Clamping stops a zero-length edge from producing an empty box and keeps the division by
        // safeScaleY finite.
        double safeScaleX = Math.Max(scaleX, MinInteractionExtent);
        double safeScaleY = Math.Max(scaleY, MinInteractionExtent);

        // Base (unit) box, scaled along X and Y
        Bnd_Box unitBox = new Bnd_Box(Pnt.Origin, new Pnt(safeScaleX, safeScaleY, 0.1));

        // Position alignment matrices
        double actualSkew = skewFactor / safeScaleY;

        // Build live preview transformation: Trsf = T * R(angle) * Mz * Sk(atan(actualSkew)) * S
        Trsf mirrorTrsf = new Trsf();
        if (isMirroredY)
        {
            mirrorTrsf.SetMirror(Ax2.ZOX);
        }

        // skewTrsf holds the rotation by angle. With the next step the product is translation(p0)
        // × rotation × mirror, applied to box coordinates mirror first.
        Trsf skewTrsf = new Trsf();
        skewTrsf.SetRotation(Ax1.OZ, angle);
        mirrorTrsf = skewTrsf.Multiplied(mirrorTrsf);

        Trsf transTrsf = new Trsf();
        transTrsf.SetTranslation(p0.ToVec());
        mirrorTrsf = transTrsf.Multiplied(mirrorTrsf);

        Trsf currentObjTrsf;
        // During a move drag the body has not moved yet, so the preview position replaces its
        // translation while its rotation is kept.
        if (usePreviewTransform && _PreviewBodyPosition.HasValue)
        {
            currentObjTrsf = new Trsf(Entity!.Body!.Rotation);
            currentObjTrsf.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());
        }
        else
        {
            currentObjTrsf = Entity!.Body!.GetTransformation();
        }

        // During a drag the state goes through SetBoxStateDuringDrag in one call; otherwise the
        // four properties are set one by one.
        if (usePreviewTransform)
        {
            _ScaleAction.SetBoxStateDuringDrag(unitBox, currentObjTrsf.Multiplied(mirrorTrsf), Math.Atan(actualSkew), 0.0);
        }
        else
        {
            _ScaleAction.Box = unitBox;
            _ScaleAction.Transformation = currentObjTrsf.Multiplied(mirrorTrsf);
            _ScaleAction.SkewX = Math.Atan(actualSkew);
            _ScaleAction.SkewY = 0.0;
        }
    }

    /// <summary>
    /// Overlay for AABB mode: a box of the cached start size with its origin at the start minimum,
    /// so it covers the polyline's world bounds at operation start.
    /// </summary>
    private void _UpdateActionsForAABB()
    {
        // Live preview: AABB box of the start size, placed at StartAabbMin with no rotation.
        _ScaleAction!.Box = new Bnd_Box(Pnt.Origin, new Pnt(_StartAabbW, _StartAabbH, 0.0));
        _ScaleAction.Transformation = new Trsf(_StartAabbMin.ToVec());
        _ScaleAction.SkewX = 0.0;
        _ScaleAction.SkewY = 0.0;
    }

    /// <summary>
    /// Picks the idle hint from the mode first, then from the box type. Preview handlers replace
    /// the hint while dragging, and the finished handlers call this method to restore it.
    /// </summary>
    private void _UpdateHintMessage()
    {
        if (_ScaleAction == null)
        {
            return;
        }
        if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
        {
            SetHintMessage(Strings.Hint_Rotate_Black_Skew);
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
    /// Marks scaling busy before anything else so that a shape change during the preview cannot
    /// re-cache the start snapshot, then dispatches by box type.
    /// </summary>
    private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
    {
        _IsScaling = true;

        if (_ScaleAction!.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
        {
            _ProcessAABBScale(args);
        }
        else
        {
            _ProcessOBBScale(args);
        }
    }

    /// <summary>
    /// Scales the start oriented box in its own frame, keeping the side opposite the dragged handle
    /// fixed, then moves the polyline points by the same corner mapping. All work is in local
    /// space; only the outline is converted to world. Example: start corners
    /// (0,0),(10,0),(10,5),(0,5), Direction (1,0) and DeltaSum 2 give delta (2,0), newW 12, ratioX
    /// 1.2 and pivot (0,2.5), so corner 1 moves to (12,0).
    /// </summary>
    private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
    {
        SetHintMessage(Strings.Hint_OBB_Mode_Snap);

        Pnt[] startCorners = _GetStartLocalCorners();
        Pnt ip0 = startCorners[0];
        Pnt ip1 = startCorners[1];
        Pnt ip3 = startCorners[3];

        Vec eX = new Vec(ip0, ip1);
        Vec eY = new Vec(ip0, ip3);

        // Always compute the OBB's INTRINSIC dimensions from the start corners
        double startWidth = eX.Magnitude();
        double startHeight = eY.Magnitude();
        double safeWidth = Math.Max(startWidth, MinInteractionExtent);
        double safeHeight = Math.Max(startHeight, MinInteractionExtent);

        // Initialize drag state on the first preview frame
        if (!_IsDragInitialized)
        {
            _IsDragInvertedX = args.Direction.X < 0;
            _IsDragInvertedY = args.Direction.Y < 0;
            _IsDragInitialized = true;
        }

        // Compute delta differences multiplied by the original drag directions and flip modifiers
        XY delta = new XY(args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
                          args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));

        // Apply Mirror modifier (Shift)
        bool isMirror = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
        // With Shift the box grows on both sides about its center, so the delta is doubled to keep
        // the dragged edge moving by the full pointer distance.
        if (isMirror)
        {
            delta.Multiply(2.0);
        }

        // Apply Snap modifier (LeftCtrl) before computing the new dimensions
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            // Snapping rounds the resulting size, not the delta, by the workspace grid step, and
            // it is skipped on an axis the handle does not move.
            if (delta.X != 0.0)
            {
                double targetW = safeWidth + delta.X;
                targetW = targetW.RoundToNearest(WorkspaceController!.Workspace.GridStep);
                delta.X = targetW - safeWidth;
            }
            if (delta.Y != 0.0)
            {
                double targetH = safeHeight + delta.Y;
                targetH = targetH.RoundToNearest(WorkspaceController!.Workspace.GridStep);
                delta.Y = targetH - safeHeight;
            }
        }

        // Calculate new target dimensions
        double newW = safeWidth + delta.X;
        double newH = safeHeight + delta.Y;

        // Sizes closer to zero than the minimum keep their sign, so a flip in progress stays
        // flipped. An exact zero has no sign and is set to the positive minimum by the next
        // checks. Negative sizes give negative ratios, which mirror the box across the pivot.
        if (Math.Abs(newW) < MinInteractionExtent)
        {
            newW = MinInteractionExtent * Math.Sign(newW);
        }
        if (Math.Abs(newH) < MinInteractionExtent)
        {
            newH = MinInteractionExtent * Math.Sign(newH);
        }

        if (newW == 0.0)
        {
            newW = MinInteractionExtent;
        }
        if (newH == 0.0)
        {
            newH = MinInteractionExtent;
        }

        // Calculate scale ratios
        double ratioX = newW / safeWidth;
        double ratioY = newH / safeHeight;

        // Pivot selection:
        // Normal: opposite corner to the dragged handle.
        // Mirror: exact center of the OBB.
        double pivotX, pivotY;
        if (isMirror)
        {
            pivotX = 0.5;
            pivotY = 0.5;
        }
        else
        {
            // Pivot fractions are measured along the two edges, with 0 on corner 0's side and 1 on
            // the far side. A handle moving toward positive X pins the side at fraction 0, and a
            // handle with no X component pins the middle.
            if (args.Direction.X > 0)
            {
                pivotX = 0.0;
            }
            else if (args.Direction.X < 0)
            {
                pivotX = 1.0;
            }
            else
            {
                pivotX = 0.5;
            }

            if (args.Direction.Y > 0)
            {
                pivotY = 0.0;
            }
            else if (args.Direction.Y < 0)
            {
                pivotY = 1.0;
            }
            else
            {
                pivotY = 0.5;
            }
        }

        // Calculate local vectors
        Vec startEX = new Vec(ip0, ip1);
        Vec startEY = new Vec(ip0, ip3);
        // Signed area of the start parallelogram. A near-zero value means the edges are parallel,
        // so a point cannot be expressed in the edge basis.
        double cross = (startEX.X * startEY.Y) - (startEX.Y * startEY.X);
        Pnt pivotPoint = ip0.Translated(startEX.Multiplied(pivotX).Added(startEY.Multiplied(pivotY)));

        // Transform all local points from start OBB to current OBB local coordinates (axis-aligned)
        Pnt[] currentLocalObbCorners = new Pnt[4];
        // Falls back to an orthonormal frame built from the first edge, or from the X axis when
        // that edge is also zero-length, and scales the projections onto it.
        if (Math.Abs(cross) < 1e-10)
        {
            // Degenerate OBB, use safe fallback
            Vec eXNorm = startEX.Magnitude() > 1e-10 ? startEX.Normalized() : new Vec(1, 0, 0);
            Vec eYNorm = new Vec(-eXNorm.Y, eXNorm.X, 0.0);
            for (int i = 0; i < 4; i++)
            {
                Vec v = new Vec(pivotPoint, startCorners[i]);
                double x = v.Dot(eXNorm) * ratioX;
                double y = v.Dot(eYNorm) * ratioY;
                currentLocalObbCorners[i] = pivotPoint.Translated(eXNorm.Multiplied(x).Added(eYNorm.Multiplied(y)));
            }
        }
        else
        {
            // Cramer's rule gives each corner's coordinates in the (startEX, startEY) basis
            // relative to the pivot. Scaling those coordinates and rebuilding the corner keeps the
            // box's shear and rotation while resizing it.
            for (int i = 0; i < 4; i++)
            {
                Vec v = new Vec(pivotPoint, startCorners[i]);
                double coordX = ((v.X * startEY.Y) - (v.Y * startEY.X)) / cross;
                double coordY = ((startEX.X * v.Y) - (startEX.Y * v.X)) / cross;
                Vec scaledV = startEX.Multiplied(coordX * ratioX).Added(startEY.Multiplied(coordY * ratioY));
                currentLocalObbCorners[i] = pivotPoint.Translated(scaledV);
            }
        }

        // Transform starting local points to current local space using the mapping of corners
        Pnt[] previewLocalPoints = _TransformPointsByCorners(startCorners, currentLocalObbCorners, _StartLocalPoints!);

        // Store for final commit
        _PreviewLocalPoints = previewLocalPoints;
        // These corners are local, unlike the world corners stored by the other handlers.
        _PreviewCorners = currentLocalObbCorners;

        // Calculate World Space corners for the hint visual lines
        Trsf startTransform = Entity!.Body!.GetTransformation();
        Pnt[] previewWorldCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            // Scaling changes only points, never the body placement, so this transformation equals
            // the one at the start of the drag.
            previewWorldCorners[i] = currentLocalObbCorners[i].Transformed(startTransform);
        }

        _EnsurePreviewLines();
        _UpdatePreviewLines(previewWorldCorners);

        // Updating _CurrentObbCorners on every frame is what Finished persists to
        // FrameworkCorners; the overlay is rebuilt from the same corners.
        _CurrentObbCorners = currentLocalObbCorners;

        // Update ScaleAction overlay corners
        _UpdateActionsForOBB(currentLocalObbCorners);

        // Update the HUD dimensions text directly using the preview OBB dimensions
        _UpdateHudForOBB(Math.Abs(newW), Math.Abs(newH));
    }

    /// <summary>
    /// Shows the width and height of the scaled oriented box. They arrive as absolute values, so a
    /// flipped box still reads positive.
    /// </summary>
    private void _UpdateHudForOBB(double w, double h)
    {
        if (_HudElements[0] == null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]!);
        }
        _HudElements[0]!.SetValue($"W: {w:F2}, H: {h:F2}");
    }

    /// <summary>
    /// Scales in world space about an axis-aligned pivot, which is the start AABB's opposite edge,
    /// or its center with Shift. Points and start corners are scaled in world and then mapped into
    /// local space, so a rotated body still scales along world axes. Example: start min X 0, width
    /// 10, left handle and DeltaSum 2 give delta.X 2, newW 12 and worldDelta.X −2, so the overlay
    /// spans −2 to 10 and pivotX is 10.
    /// </summary>
    private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
    {
        SetHintMessage(Strings.Hint_AABB_Mode_Flip);
        // Initialize drag state on the first preview frame
        if (!_IsDragInitialized)
        {
            _IsDragInvertedX = args.Direction.X < 0;
            _IsDragInvertedY = args.Direction.Y < 0;
            _IsDragInitialized = true;
        }

        // Compute delta differences multiplied by the original drag directions and flip modifiers
        XY delta = new XY(args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
                          args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));

        // Apply Mirror modifier (Shift)
        bool isMirror = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
        if (isMirror)
        {
            delta.Multiply(2.0);
        }

        // Apply Snap modifier (LeftCtrl) before computing the new dimensions
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            if (delta.X != 0.0)
            {
                double targetW = _StartAabbW + delta.X;
                targetW = targetW.RoundToNearest(WorkspaceController!.Workspace.GridStep);
                delta.X = targetW - _StartAabbW;
            }
            if (delta.Y != 0.0)
            {
                double targetH = _StartAabbH + delta.Y;
                targetH = targetH.RoundToNearest(WorkspaceController!.Workspace.GridStep);
                delta.Y = targetH - _StartAabbH;
            }
        }

        // AABB scale works in World Space with startAabbW/startAabbH and startAabbMin (World Space coordinates).
        // Calculate delta in World Space.
        double newW = _StartAabbW + delta.X;
        double newH = _StartAabbH + delta.Y;

        // In normal mode, if the drag is inverted on X, we shift the AABB center by the delta to prevent drift.
        Vec worldDelta = new Vec(0.0, 0.0, 0.0);
        // The minimum edge moves by −delta when the handle is on the minimum side. With Shift the
        // doubled delta is halved back, so the box grows evenly about its center. Example: Shift
        // and DeltaSum 2 give delta 4, newW 14 and an offset of −2, spanning −2 to 12 around
        // center 5.
        if (delta.X != 0.0 && (_IsDragInvertedX || isMirror))
        {
            worldDelta.X -= delta.X;
        }
        if (delta.Y != 0.0 && (_IsDragInvertedY || isMirror))
        {
            worldDelta.Y -= delta.Y;
        }
        if (isMirror)
        {
            worldDelta.Scale(0.5);
        }

        // A negative size means the dragged edge passed the pivot. The box is drawn with its
        // absolute size and its minimum moved by the negative size. Example: width 10, right
        // handle and DeltaSum −14 give newW −4, so the overlay spans −4 to 0.
        bool flipX = newW < 0.0;
        bool flipY = newH < 0.0;

        double safeWidth = Math.Max(Math.Abs(newW), MinInteractionExtent);
        double safeHeight = Math.Max(Math.Abs(newH), MinInteractionExtent);

        // Step 1: Position transformation (moving the overlay bounding box, World space)
        Pnt previewAabbMin = _StartAabbMin.Translated(worldDelta);
        if (flipX)
        {
            previewAabbMin = new Pnt(previewAabbMin.X + newW, previewAabbMin.Y, previewAabbMin.Z);
        }
        if (flipY)
        {
            previewAabbMin = new Pnt(previewAabbMin.X, previewAabbMin.Y + newH, previewAabbMin.Z);
        }

        // Step 2: Set scale activity overlay bounding box (Local Space representation, World Position and Scale)
        _ScaleAction!.Box = new Bnd_Box(Pnt.Origin, new Pnt(safeWidth, safeHeight, 0.0));
        _ScaleAction.Transformation = new Trsf(previewAabbMin.ToVec());

        // Step 3: Scale calculation points (Proportional Point Mapping)
        // Keep divisors strictly positive so flipping below zero leaves the pivot fixed.
        double divisorW = Math.Abs(_StartAabbW) < MinInteractionExtent ? MinInteractionExtent
                        : _StartAabbW;
        double divisorH = Math.Abs(_StartAabbH) < MinInteractionExtent ? MinInteractionExtent
                        : _StartAabbH;

        double ratioX = newW / divisorW;
        double ratioY = newH / divisorH;
        double pivotX = _IsDragInvertedX ? _StartAabbMax.X : _StartAabbMin.X;
        double pivotY = _IsDragInvertedY ? _StartAabbMax.Y : _StartAabbMin.Y;

        if (isMirror)
        {
            pivotX = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
            pivotY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
        }

        // Z is set to 0 for every scaled point, placing the results on the world XY plane before
        // the inverse transform.
        Pnt[] scaledWorldPoints = new Pnt[_StartWorldPoints!.Length];
        for (int i = 0; i < _StartWorldPoints.Length; i++)
        {
            Pnt p = _StartWorldPoints[i];
            double newX = pivotX + (p.X - pivotX) * ratioX;
            double newY = pivotY + (p.Y - pivotY) * ratioY;
            scaledWorldPoints[i] = new Pnt(newX, newY, 0.0);
        }

        // Transform world points to Local Space
        Trsf finalTrsfInv = Entity!.Body!.GetTransformation().Inverted();
        Pnt[] localPoints = new Pnt[scaledWorldPoints.Length];
        for (int i = 0; i < scaledWorldPoints.Length; i++)
        {
            // Points go back through the current inverse body transformation, which the scale drag
            // does not change.
            localPoints[i] = scaledWorldPoints[i].Transformed(finalTrsfInv);
        }

        // Store for final commit
        _PreviewLocalPoints = localPoints;

        Pnt[] previewCorners = new Pnt[4];

        // Transform OBB corners to obtain its new world position along with the OBB
        if (_StartObbCorners != null && _StartObbCorners.Length == 4)
        {
            // The start OBB corners are moved to world with the cached start placement and scaled
            // with the same pivot and ratios as the points. They are then returned to local space
            // to become the new current oriented box.
            Trsf startTrsf = new Trsf(_StartRotation!, _StartPosition!.ToVec());
            Pnt[] worldStartCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                worldStartCorners[i] = _StartObbCorners[i].Transformed(startTrsf);
            }

            for (int i = 0; i < 4; i++)
            {
                Pnt worldP = worldStartCorners[i];
                double newX = pivotX + (worldP.X - pivotX) * ratioX;
                double newY = pivotY + (worldP.Y - pivotY) * ratioY;
                previewCorners[i] = new Pnt(newX, newY, 0.0);
            }

            // Transform World corners to Local Space using finalTrsfInv
            _CurrentObbCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                _CurrentObbCorners[i] = previewCorners[i].Transformed(finalTrsfInv);
            }
        }

        // Store World preview corners to draw on the temporary screen
        _PreviewCorners = previewCorners;

        _EnsurePreviewLines();
        _UpdatePreviewLines(previewCorners);

        // Update HUD
        _UpdateHudForAABB(safeWidth, safeHeight, flipX, flipY);
    }

    /// <summary>
    /// Replaces the entity's point collection with the X and Y of each local point, dropping Z; an
    /// empty array leaves the entity unchanged.
    /// </summary>
    private void _UpdateEntityFromLocalPoints(Pnt[] localPoints)
    {
        if (localPoints.Length == 0)
        {
            return;
        }
        var newPoints = new System.Collections.ObjectModel.ObservableCollection<Pnt2d>();
        for (int i = 0; i < localPoints.Length; i++)
        {
            newPoints.Add(new Pnt2d(localPoints[i].X, localPoints[i].Y));
        }
        Entity!.Points = newPoints;
    }

    /// <summary>
    /// Shows the open path length, the sum of consecutive segment distances without closing back to
    /// the first point. Example: (0,0), (3,4), (3,10) gives 5 + 6 = 11, shown as "Length: 11.00
    /// mm".
    /// </summary>
    private void _UpdateHud(Pnt[] localPoints)
    {
        double totalLength = 0.0;
        for (int i = 1; i < localPoints.Length; i++)
        {
            totalLength += localPoints[i].Distance(localPoints[i - 1]);
        }

        if (_HudElements[0] == null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]!);
        }
        _HudElements[0]!.SetValue("Length: " + totalLength.ToInvariantString("F2") + " mm");
    }

    /// <summary>
    /// Adds a localized flip suffix when either size went negative, using the combined text when
    /// both did; w and h arrive as absolute sizes.
    /// </summary>
    private void _UpdateHudForAABB(double w, double h, bool flipX, bool flipY)
    {
        string flipStr = "";
        if (flipX && flipY)
        {
            flipStr = " " + Tr.T("Common_FlipXY");
        }
        else if (flipX)
        {
            flipStr = " " + Tr.T("Common_FlipX");
        }
        else if (flipY)
        {
            flipStr = " " + Tr.T("Common_FlipY");
        }

        if (_HudElements[0] == null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]!);
        }
        _HudElements[0]!.SetValue($"AABB: {w:F2} x {h:F2} mm{flipStr}");
    }

    /// <summary>
    /// Applies the stored preview points, persists the current oriented corners and clears the
    /// start snapshot, committing only when DeltaSum differs from zero by more than 1e-6.
    /// _IsScaling is cleared first because _UpdateActions, called last, re-caches only when idle,
    /// building the new snapshot from the points just written.
    /// </summary>
    private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
    {
        _IsScaling = false;

        if (_PreviewLocalPoints != null)
        {
            Entity!.Points = new System.Collections.ObjectModel.ObservableCollection<Pnt2d>(
                _PreviewLocalPoints.Select(p => new Pnt2d(p.X, p.Y)));
        }

        // Writes null instead when the current corners are not four points, which removes any
        // stored orientation.
        _WriteFrameworkCorners(_CurrentObbCorners);

        _RemovePreviewLines();
        _PreviewLocalPoints = null;

        _StartLocalPoints = null;
        _StartLocalBox = null;
        _StartWorldPoints = null;
        _StartWorldBox = null;

        // Commit changes to history (undo/redo)
        if (!args.DeltaSum.IsEqual(0.0, 1e-6))
        {
            CommitChanges();
        }

        // Cleanup and Restore
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();

        _UpdateHintMessage();

        // Restore the actions bar and reset the state so everything is refreshed
        _UpdateActions();
    }

    /// <summary>
    /// Cancellation callback handed to UpdateSurfaceArtworkPreview. It drops the move or rotate
    /// preview without touching the body, clears the outline and HUD, and re-caches through
    /// _UpdateActions.
    /// </summary>
    private void _CancelSurfaceArtwork()
    {
        _IsMoving = _IsRotating = false;
        _PreviewBodyPosition = null;
        _PreviewBodyRotation = null;

        _RemovePreviewLines();

        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();

        _UpdateActions();
    }

    /// <summary>
    /// Offsets the cached start position by the drag delta; the body itself moves only in
    /// MoveFinished. With Ctrl, the resulting position, not the delta, snaps to the grid on X and
    /// Y, and the Z of the delta is dropped.
    /// </summary>
    private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
    {
        _IsMoving = true;
        SetHintMessage(Strings.Hint_DragInsideBBox_Move);
        Vec delta = args.DeltaSum;

        // Snap target position if Snap mode (LeftCtrl) is pressed
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            double gridStep = WorkspaceController!.Workspace.GridStep;
            double targetX = (_StartPosition!.X + delta.X).RoundToNearest(gridStep);
            double targetY = (_StartPosition.Y + delta.Y).RoundToNearest(gridStep);
            delta = new Vec(targetX - _StartPosition.X, targetY - _StartPosition.Y, 0.0);
        }

        // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
        Vec worldDelta = delta;

        // Calculate preview position
        _PreviewBodyPosition = _StartPosition!.Translated(worldDelta);

        // The surface preview receives only the translation delta, together with
        // _CancelSurfaceArtwork.
        sender.UpdateSurfaceArtworkPreview(new Trsf(worldDelta), _CancelSurfaceArtwork);

        // Compute World Corners for preview belt
        Pnt[] startCorners = _GetStartLocalCorners();
        // Outline corners are the start local corners placed with the body's rotation and the
        // preview position.
        Trsf moveTrsf = new Trsf(Entity!.Body!.Rotation);
        moveTrsf.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());

        Pnt[] worldCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            worldCorners[i] = startCorners[i].Transformed(moveTrsf);
        }

        _PreviewCorners = worldCorners;

        _EnsurePreviewLines();
        _UpdatePreviewLines(worldCorners);

        // Move the action bar position
        if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
        {
            // In AABB mode the overlay is just translated by the same delta. In OBB mode it is
            // rebuilt from the preview position through the drag-time path.
            Pnt actionPos = _StartAabbMin.Translated(worldDelta);
            _ScaleAction.SetTransformationDuringDrag(new Trsf(actionPos.ToVec()));
        }
        else
        {
            _UpdateActionsForOBB(startCorners, true);
        }
    }

    /// <summary>
    /// If surface placement handles the preview position, the body and history are left to it.
    /// Otherwise the position is applied and committed when the delta is non-zero.
    /// </summary>
    private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
    {
        _IsMoving = false;

        bool committedBySurface = _PreviewBodyPosition.HasValue &&
            sender.HandleSurfacePlacement(_PreviewBodyPosition.Value, Entity!.Body!.Rotation);
        if (!committedBySurface && _PreviewBodyPosition.HasValue)
        {
            Entity!.Body!.Position = _PreviewBodyPosition.Value;
        }

        _RemovePreviewLines();
        _PreviewBodyPosition = null;

        // Commit changes to history
        if (!committedBySurface && !args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
        {
            CommitChanges();
        }

        // Cleanup and Restore
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();

        _UpdateHintMessage();

        // Restore the actions bar and reset the state so everything is refreshed
        _UpdateActions();
    }

    /// <summary>
    /// Captures the start placement on the first frame only, so later frames rotate from a fixed
    /// reference instead of compounding. The body position is rotated about the Z axis through
    /// args.RotationCenter, and the rotation is pre-multiplied by the same Z turn.
    /// </summary>
    private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        if (!_IsRotating)
        {
            _IsRotating = true;
            _StartPosition = Entity!.Body!.Position;
            _StartRotation = Entity.Body.Rotation;
        }
        SetHintMessage(Strings.Hint_DragCorners_Rotate15);

        double angle = args.DeltaSum;

        // Snap rotation angle to 15-degree increments if Shift key is pressed
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
        {
            // Shift snaps to multiples of 15°. For example, 0.3 rad (about 17.2°) divided by
            // 0.2618 is about 1.15, which rounds to 1, so 0.2618 rad (15°) is used.
            double step = 15.0 * Math.PI / 180.0;
            angle = Math.Round(angle / step) * step;
        }

        Pnt rotationCenter = args.RotationCenter;
        Ax1 previewAxis = new Ax1(rotationCenter, Dir.DZ);

        Trsf previewTransform = new Trsf();
        previewTransform.SetRotation(previewAxis, angle);

        sender.UpdateSurfaceArtworkPreview(previewTransform, _CancelSurfaceArtwork);

        Pnt newPos = _StartPosition!.Transformed(previewTransform);
        Quaternion newRot = new Quaternion(Dir.DZ.ToVec(), angle).Multiplied(_StartRotation!);

        _PreviewBodyPosition = newPos;
        _PreviewBodyRotation = newRot;

        // Preview Corners
        Trsf currentTrsf = Entity!.Body!.GetTransformation();
        // Corners go from local to world with the current body transformation, which stays at the
        // start placement during the drag, and then through the preview rotation.
        Pnt[] localCorners = _GetStartLocalCorners();
        Pnt[] worldCorners = new Pnt[4];
        Bnd_Box previewBox = new Bnd_Box();
        for (int i = 0; i < 4; i++)
        {
            Pnt lp = localCorners[i].Transformed(currentTrsf);
            worldCorners[i] = lp.Transformed(previewTransform);
            previewBox.Add(worldCorners[i]);
        }

        _PreviewCorners = worldCorners;

        _EnsurePreviewLines();
        _UpdatePreviewLines(worldCorners);

        double degrees = angle * 180.0 / Math.PI;
        if (_HudElements[0] == null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]!);
        }
        _HudElements[0]!.SetValue("Rotation: " + degrees.ToInvariantString("F1") + "°");
    }

    /// <summary>
    /// Offers the previewed placement, or the current one when no preview was made, to surface
    /// placement. Otherwise it applies position and rotation separately and commits if the angle is
    /// non-zero.
    /// </summary>
    private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        _IsRotating = false;

        bool committedBySurface = sender.HandleSurfacePlacement(
            _PreviewBodyPosition ?? Entity!.Body!.Position,
            _PreviewBodyRotation ?? Entity!.Body!.Rotation);
        if (!committedBySurface && _PreviewBodyPosition.HasValue)
        {
            Entity!.Body!.Position = _PreviewBodyPosition.Value;
        }
        if (!committedBySurface && _PreviewBodyRotation.HasValue)
        {
            Entity!.Body!.Rotation = _PreviewBodyRotation.Value;
        }

        _RemovePreviewLines();
        _PreviewBodyPosition = null;
        _PreviewBodyRotation = null;

        // Commit changes to history
        if (!committedBySurface && !args.DeltaSum.IsEqual(0.0, 1e-10))
        {
            CommitChanges();
        }

        // Cleanup and Restore
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();

        _UpdateHintMessage();

        // Restore the actions bar and reset the state so everything is refreshed
        _UpdateActions();
    }

    /// <summary>
    /// Switching mode or box type recomputes the hint and the overlay; with a drag in progress,
    /// _UpdateActions leaves the overlay as it is.
    /// </summary>
    private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode)
    {
        _UpdateHintMessage();
        _UpdateActions();
    }

    private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType boxType)
    {
        _UpdateHintMessage();
        _UpdateActions();
    }

    /// <summary>
    /// On the first frame it rebuilds the start snapshot, captures the current oriented corners in
    /// world space with their AABB, and creates the skew outline. Each frame shears those world
    /// corners against the AABB edges, maps them to local space, and moves the points by the
    /// resulting corner mapping.
    /// </summary>
    private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        if (!_IsSkewing)
        {
            _IsSkewing = true;
            _StartPosition = Entity!.Body!.Position;
            _StartRotation = Entity!.Body!.Rotation;

            // Initialize start points and bounding boxes
            _StartLocalPoints = _GetLocalPoints(Entity!.Points);
            _StartLocalBox = new Bnd_Box();
            foreach (Pnt p in _StartLocalPoints)
            {
                _StartLocalBox.Add(p);
            }

            // Corner precedence here differs from _UpdateActions: the current corners are used
            // unnormalized, with the local bounds as the fallback.
            _StartObbCorners = _CurrentObbCorners ?? _GetObbCornersFromBox(_StartLocalBox);
            Trsf startTransform = Entity!.Body!.GetTransformation();
            _StartWorldPoints = new Pnt[_StartLocalPoints.Length];
            _StartWorldBox = new Bnd_Box();
            for (int i = 0; i < _StartLocalPoints.Length; i++)
            {
                _StartWorldPoints[i] = _StartLocalPoints[i].Transformed(startTransform);
                _StartWorldBox.Add(_StartWorldPoints[i]);
            }

            Pnt[] localCorners = _GetLocalCorners();
            _StartSkewCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                _StartSkewCorners[i] = localCorners[i].Transformed(startTransform);
            }
            _StartSkewBox = new Bnd_Box();
            for (int i = 0; i < 4; i++)
            {
                _StartSkewBox.Add(_StartSkewCorners[i]);
            }

            _SkewObbLines = new HintLine[4];
            for (int i = 0; i < 4; i++)
            {
                _SkewObbLines[i] = new HintLine(WorkspaceController!, HintStyle.Solid)
                {
                    Color = Colors.ActionBlue
                };
                Add(_SkewObbLines[i]);
            }
        }
        SetHintMessage(Strings.Hint_DragMidpoints_Skew);

        double deltaSum = args.DeltaSum;

        // Snap skew angle to 5-degree increments if Shift key is pressed
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
        {
            double step = 5.0 * Math.PI / 180.0;
            deltaSum = Math.Round(deltaSum / step) * step;
        }

        // Inverted mapping for X-axis handles to feel direct under the mouse
        if (args.HandleIndex == 5 || args.HandleIndex == 6)
        {
            deltaSum = -deltaSum;
        }

        _CurrentSkewAngle = deltaSum;

        Pnt minPoint = _StartSkewBox!.CornerMin();
        Pnt maxPoint = _StartSkewBox!.CornerMax();

        // Each case adds tan(angle) times the distance from the fixed edge. Example: handle 4 at
        // 45° (tan 1) on a box spanning Y 0 to 10 shifts corners at Y 0 by 10 along X and leaves
        // corners at Y 10 in place. Other handle indices leave the corners unchanged.
        double tan = Math.Tan(deltaSum);

        // Calculate preview corners dynamically
        Pnt[] previewCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            Pnt p = _StartSkewCorners![i];
            double x = p.X;
            double y = p.Y;

            switch (args.HandleIndex)
            {
                case 4: // Horizontal skew - keeps the top edge fixed
                    x = p.X + (maxPoint.Y - p.Y) * tan;
                    break;
                case 5: // Vertical skew - keeps the right edge fixed
                    y = p.Y + (maxPoint.X - p.X) * tan;
                    break;
                case 6: // Horizontal skew - keeps the bottom edge fixed
                    x = p.X + (p.Y - minPoint.Y) * tan;
                    break;
                case 7: // Vertical skew - keeps the left edge fixed
                    y = p.Y + (p.X - minPoint.X) * tan;
                    break;
            }
            previewCorners[i] = new Pnt(x, y, 0.0);
        }

        // Update local points during live drag on corners
        Trsf finalTrsf = Entity!.Body!.GetTransformation();
        // The inverse body transformation takes both the sheared and the start world corners back
        // to the local frame, where the points are mapped. Both arrays below therefore hold local
        // coordinates.
        Trsf finalTrsfInv = finalTrsf.Inverted();

        Pnt[] worldPreviewCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            worldPreviewCorners[i] = previewCorners[i].Transformed(finalTrsfInv);
        }

        Pnt[] worldStartCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            worldStartCorners[i] = _StartSkewCorners![i].Transformed(finalTrsfInv);
        }

        Pnt[] localPoints = _TransformPointsByCorners(worldStartCorners, worldPreviewCorners, _StartLocalPoints!);

        _PreviewLocalPoints = localPoints;
        _PreviewCorners = previewCorners;

        // Update visual HintLines in live preview
        for (int i = 0; i < 4; i++)
        {
            // The skew outline is drawn in world coordinates, separately from the preview lines
            // used by the other operations.
            _SkewObbLines![i].Set(previewCorners[i], previewCorners[(i + 1) % 4]);
        }

        // Update ScaleAction overlay bounds to show the Green interactive BBox during skew drag!
        Bnd_Box previewBox = new Bnd_Box();
        foreach (Pnt p in previewCorners)
        {
            previewBox.Add(p);
        }
        // The overlay becomes the world AABB of the sheared corners with an identity
        // transformation and no skew, so it encloses the sheared shape.
        _ScaleAction!.Box = previewBox;
        _ScaleAction.Transformation = new Trsf();
        _ScaleAction.SkewX = 0.0;
        _ScaleAction.SkewY = 0.0;

        if (_HudElements[0] == null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]!);
        }
        _HudElements[0]!.SetValue($"Skew: {(deltaSum * 180.0 / Math.PI):F1}°");
    }

    /// <summary>
    /// Commits whenever a skew preview produced points, even for a zero angle. Before persisting,
    /// it converts the world preview corners into the new local oriented box. The outline, skew
    /// lines and HUD are then cleared and the snapshot is rebuilt.
    /// </summary>
    private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        _IsSkewing = false;

        if (_PreviewLocalPoints != null)
        {
            Entity!.Points = new System.Collections.ObjectModel.ObservableCollection<Pnt2d>(
                _PreviewLocalPoints.Select(p => new Pnt2d(p.X, p.Y)));

            if (_PreviewCorners != null)
            {
                Trsf inv = Entity!.Body!.GetTransformation().Inverted();
                _CurrentObbCorners = new Pnt[4];
                for (int i = 0; i < 4; i++)
                {
                    _CurrentObbCorners[i] = _PreviewCorners[i].Transformed(inv);
                }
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
            foreach (HintLine? line in _SkewObbLines)
            {
                if (line != null)
                {
                    Remove(line);
                }
            }
            _SkewObbLines = null;
        }

        // Cleanup and Restore
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();

        _UpdateHintMessage();

        _UpdateActions();
    }

    /// <summary>
    /// Applies the affine map that takes corner 0 and the edges to corners 1 and 3 of fromCorners
    /// onto the same parts of toCorners; corner 2 is not used. Each point is expressed in the
    /// from-edge basis by Cramer's rule in X and Y and rebuilt in the to-edge basis. Example: from
    /// (0,0),(10,0),_,(0,5) to (0,0),(20,0),_,(0,5), point (5,2.5) gets u 0.5, v 0.5 and maps to
    /// (10,2.5).
    /// </summary>
    private static Pnt[] _TransformPointsByCorners(Pnt[] fromCorners, Pnt[] toCorners, Pnt[] points)
    {
        if (points == null || points.Length == 0)
        {
            return Array.Empty<Pnt>();
        }

        Pnt fromO = fromCorners[0];
        Pnt fromX = fromCorners[1];
        Pnt fromY = fromCorners[3];

        Pnt toO = toCorners[0];
        Pnt toX = toCorners[1];
        Pnt toY = toCorners[3];

        Vec fromVecX = new Vec(fromO, fromX);
        Vec fromVecY = new Vec(fromO, fromY);
        Vec toVecX = new Vec(toO, toX);
        Vec toVecY = new Vec(toO, toY);

        double cross = (fromVecX.X * fromVecY.Y) - (fromVecX.Y * fromVecY.X);
        Pnt[] result = new Pnt[points.Length];

        // With parallel from-edges, the basis is replaced by the unit first edge and its
        // perpendicular, and each axis is scaled by the ratio of target to source edge
        // projections. Results stay on those source axes, anchored at the target origin.
        if (Math.Abs(cross) < 1e-12)
        {
            // Fallback linear projection
            Vec fX = fromVecX.Magnitude() > 1e-12 ? fromVecX.Normalized() : new Vec(1.0, 0.0, 0.0);
            Vec fY = new Vec(-fX.Y, fX.X, 0.0);

            double fLenX = fromVecX.Dot(fX);
            double fLenY = fromVecY.Dot(fY);
            // Zero-length projections are replaced by 1 to keep the ratios finite.
            if (Math.Abs(fLenX) < 1e-12)
            {
                fLenX = 1.0;
            }

            if (Math.Abs(fLenY) < 1e-12)
            {
                fLenY = 1.0;
            }

            double s1 = toVecX.Dot(fX) / fLenX;
            double s2 = toVecY.Dot(fY) / fLenY;

            for (int i = 0; i < points.Length; i++)
            {
                Vec vp = new Vec(fromO, points[i]);
                double cx = vp.Dot(fX) * s1;
                double cy = vp.Dot(fY) * s2;
                result[i] = toO.Translated(fX.Multiplied(cx).Added(fY.Multiplied(cy)));
            }
        }
        else
        {
            for (int i = 0; i < points.Length; i++)
            {
                Vec vp = new Vec(fromO, points[i]);
                double u = ((vp.X * fromVecY.Y) - (vp.Y * fromVecY.X)) / cross;
                double v = ((fromVecX.X * vp.Y) - (fromVecX.Y * vp.X)) / cross;
                Vec shift = toVecX.Multiplied(u).Added(toVecY.Multiplied(v));
                result[i] = toO.Translated(shift);
            }
        }

        return result;
    }

    /// <summary>
    /// Accepts stored corners only when exactly four are present; any other count is treated as
    /// absent.
    /// </summary>
    private Pnt[]? _ReadFrameworkCorners()
    {
        if (Entity?.FrameworkCorners == null ||
            Entity.FrameworkCorners.Count != 4)
        {
            return null;
        }

        return Entity.FrameworkCorners.ToArray();
    }

    /// <summary>
    /// Stores a new collection built from the array, or clears the stored corners for null or a
    /// wrong length.
    /// </summary>
    private void _WriteFrameworkCorners(Pnt[]? corners)
    {
        if (corners == null || corners.Length != 4)
        {
            Entity!.FrameworkCorners = null;
            return;
        }

        Entity!.FrameworkCorners = new System.Collections.ObjectModel.ObservableCollection<Pnt>(corners);
    }

    /// <summary>
    /// Lifts 2D points into 3D with Z 0; null or empty input gives an empty array.
    /// </summary>
    private Pnt[] _GetLocalPoints(System.Collections.ObjectModel.ObservableCollection<Pnt2d>? points)
    {
        if (points == null || points.Count == 0)
        {
            return Array.Empty<Pnt>();
        }

        Pnt[] pts = new Pnt[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            pts[i] = new Pnt(points[i].X, points[i].Y, 0.0);
        }

        return pts;
    }

    /// <summary>
    /// Returns the current corners, falling back to the start local bounds, normalized so that no
    /// edge from corner 0 is shorter than MinInteractionExtent.
    /// </summary>
    private Pnt[] _GetLocalCorners()
    {
        return _NormalizeInteractionCorners(_CurrentObbCorners
            ?? _GetObbCornersFromBox(_StartLocalBox));
    }

    /// <summary>
    /// Start corners for scaling and for the move and rotate outlines, with the same fallback and
    /// normalization.
    /// </summary>
    private Pnt[] _GetStartLocalCorners()
    {
        return _NormalizeInteractionCorners(_StartObbCorners
            ?? _GetObbCornersFromBox(_StartLocalBox));
    }

    /// <summary>
    /// Returns the bounds as corners in the order min, (max X, min Y), max, (min X, max Y), so
    /// corner 0 is the origin, edge 0→1 runs along X and edge 0→3 along Y. An empty box gives a 10
    /// by 10 square at the origin.
    /// </summary>
    private static Pnt[] _GetObbCornersFromBox(Bnd_Box box)
    {
        if (box.IsVoid())
        {
            return new Pnt[]
            {
                new Pnt(0.0, 0.0, 0.0),
                new Pnt(10.0, 0.0, 0.0),
                new Pnt(10.0, 10.0, 0.0),
                new Pnt(0.0, 10.0, 0.0)
            };
        }

        Pnt min = box.CornerMin();
        Pnt max = box.CornerMax();
        _NormalizeInteractionBounds(ref min, ref max);
        return new Pnt[]
        {
            new Pnt(min.X, min.Y, 0.0),
            new Pnt(max.X, min.Y, 0.0),
            new Pnt(max.X, max.Y, 0.0),
            new Pnt(min.X, max.Y, 0.0)
        };
    }

    /// <summary>
    /// Orders each axis and widens any extent under MinInteractionExtent symmetrically about its
    /// center; Z is kept. Example: X from 5 to 5 becomes 4.9995 to 5.0005.
    /// </summary>
    private static void _NormalizeInteractionBounds(ref Pnt min, ref Pnt max)
    {
        double xMin = Math.Min(min.X, max.X);
        double xMax = Math.Max(min.X, max.X);
        double yMin = Math.Min(min.Y, max.Y);
        double yMax = Math.Max(min.Y, max.Y);

        if ((xMax - xMin) < MinInteractionExtent)
        {
            double center = (xMin + xMax) * 0.5;
            xMin = center - (MinInteractionExtent * 0.5);
            xMax = center + (MinInteractionExtent * 0.5);
        }

        if ((yMax - yMin) < MinInteractionExtent)
        {
            double center = (yMin + yMax) * 0.5;
            yMin = center - (MinInteractionExtent * 0.5);
            yMax = center + (MinInteractionExtent * 0.5);
        }

        min = new Pnt(xMin, yMin, min.Z);
        max = new Pnt(xMax, yMax, max.Z);
    }

    /// <summary>
    /// Returns the corners unchanged when both edges from corner 0 reach MinInteractionExtent;
    /// arrays that are null or do not hold four points also come back as given. Otherwise it
    /// rebuilds a box around the average of the corners with each short edge set to the minimum.
    /// </summary>
    private static Pnt[] _NormalizeInteractionCorners(Pnt[] corners)
    {
        if (corners == null || corners.Length != 4)
        {
            return corners;
        }

        Vec sideU = new Vec(corners[0], corners[1]);
        Vec sideV = new Vec(corners[0], corners[3]);
        double lengthU = sideU.Magnitude();
        double lengthV = sideV.Magnitude();
        if (lengthU >= MinInteractionExtent && lengthV >= MinInteractionExtent)
        {
            return corners;
        }

        // The first axis is the first edge's direction, else the perpendicular of the second edge,
        // else world X. The second axis is the second edge's direction, else the perpendicular of
        // the first axis. Example: corners (0,0),(10,0),(10,0),(0,0) give center (5,0) and corners
        // (0,−0.0005),(10,−0.0005),(10,0.0005),(0,0.0005).
        Vec axisU;
        if (lengthU > 1e-12)
        {
            axisU = sideU.Normalized();
        }
        else if (lengthV > 1e-12)
        {
            Vec normal = sideV.Normalized();
            axisU = new Vec(normal.Y, -normal.X, 0.0);
        }
        else
        {
            axisU = new Vec(1.0, 0.0, 0.0);
        }

        Vec axisV = lengthV > 1e-12
            ? sideV.Normalized()
            : new Vec(-axisU.Y, axisU.X, 0.0);
        double safeU = Math.Max(lengthU, MinInteractionExtent);
        double safeV = Math.Max(lengthV, MinInteractionExtent);
        Pnt center = new Pnt(
            (corners[0].X + corners[1].X + corners[2].X + corners[3].X) / 4.0,
            (corners[0].Y + corners[1].Y + corners[2].Y + corners[3].Y) / 4.0,
            (corners[0].Z + corners[1].Z + corners[2].Z + corners[3].Z) / 4.0);
        double halfU = safeU * 0.5;
        double halfV = safeV * 0.5;

        return new[]
        {
            center.Translated(axisU.Multiplied(-halfU).Added(axisV.Multiplied(-halfV))),
            center.Translated(axisU.Multiplied(halfU).Added(axisV.Multiplied(-halfV))),
            center.Translated(axisU.Multiplied(halfU).Added(axisV.Multiplied(halfV))),
            center.Translated(axisU.Multiplied(-halfU).Added(axisV.Multiplied(halfV)))
        };
    }


    /// <summary>
    /// Registers PolyLineEditor through RegisterEditor; the AutoRegister attribute marks this
    /// method.
    /// </summary>
    [AutoRegister]
    internal static void Register()
    {
        RegisterEditor<PolyLineEditor>();
    }
}
