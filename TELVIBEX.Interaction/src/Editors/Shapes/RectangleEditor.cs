/*
 * Edits a rectangle shape through one BoxScaleLiveAction, which offers scaling in a world-aligned
 * (AABB) or shape-aligned (OBB) box, free move, rotation about world Z and edge skew, alongside a
 * property panel. _UpdateActions takes a snapshot of the rectangle at rest: its normalized
 * corners, body position and rotation, world corners and world box. From that snapshot it
 * configures the action's box for the current mode. Each Preview handler sets its _Is* flag and
 * draws overlays, a HUD label and a box from the snapshot, leaving the rectangle's points and body
 * untouched. Each Finished handler writes the new points or body pose, commits, clears its flag
 * and calls _UpdateActions again, which returns early while any flag or the projection-rebuild
 * guard is set.
 */
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using System;
using System.Linq;
using System.Windows.Input;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// OnStart opens the panel, OnToolsStart wires the live action and the static shape-change event,
/// and OnToolsStop undoes all of that wiring.
/// </summary>
public sealed class RectangleEditor : Editor<TELVIBEX.Core.Shapes.Rectangle>
{
    /// <summary>
    /// HUD labels; the previews here create and fill slot 0, while the clean-up paths remove and
    /// null every slot.
    /// </summary>
    private LabelHudElement[] _HudElements = new LabelHudElement[2];
    /// <summary>
    /// Created in _ShowActions with every event handler attached; OnToolsStop detaches them, stops
    /// the action and nulls this field.
    /// </summary>
    private BoxScaleLiveAction? _ScaleAction;
    /// <summary>
    /// Analytic projection onto a 3D engraving model; while it is set, _EnsurePreviewLines draws no
    /// overlay and the AABB comes from the corner box instead of the BRep.
    /// </summary>
    private ProjectedTextSurface? _SurfaceProjection;
    /// <summary>
    /// Re-entrancy guard that is set while _RefreshSurfaceProjection swaps projections, so a nested
    /// _UpdateActions returns at once.
    /// </summary>
    private bool _RefreshingSurfaceProjection;

    // Drag tracking state
    private Pnt2d[]? _StartPoints;
    /// <summary>
    /// OBB unit-box transform captured at rest; MovePreview multiplies the moved body transform by
    /// it to drag the box without rebuilding it.
    /// </summary>
    private Trsf _StartLocalTrsf;
    /// <summary>
    /// World positions of the normalized corners at rest; AABB scaling scales these about its
    /// anchor.
    /// </summary>
    private Pnt[]? _StartWorldPoints;
    /// <summary>
    /// Box around those world corners, used as the AABB fallback and as the rotate-mode frame.
    /// </summary>
    private Bnd_Box? _StartWorldBox;
    /// <summary>
    /// World AABB captured by _UpdateActionsForAABB; min and max give the scale anchor, and width
    /// and height give the start size.
    /// </summary>
    private Pnt _StartAabbMin;
    private Pnt _StartAabbMax;
    private double _StartAabbW;
    private double _StartAabbH;
    /// <summary>
    /// Body pose at rest; move snapping and the rotate preview are measured from these.
    /// </summary>
    private Pnt _StartPosition;
    private Quaternion _StartRotation;
    /// <summary>
    /// Drag-in-progress flags; if any is set, _UpdateActions leaves the snapshot alone for the
    /// whole drag.
    /// </summary>
    private bool _IsScaling;
    private bool _IsMoving;
    private bool _IsRotating;
    private bool _IsSkewing;

    /// <summary>
    /// Set by the first scale event and reset only in _UpdateActions, so the sign convention chosen
    /// when a drag starts holds for the rest of that drag.
    /// </summary>
    private bool _IsDragInitialized = false;
    /// <summary>
    /// True when the first event's handle direction is negative on that axis; delta is then
    /// negated, so it equals DeltaSum times the absolute direction, e.g. Direction.X -1 and
    /// DeltaSum 3 give delta.X 3.
    /// </summary>
    private bool _IsDragInvertedX = false;
    private bool _IsDragInvertedY = false;

    // Skew state
    private double _CurrentSkewAngle;
    /// <summary>
    /// World box of the corners frozen on the first skew event; its edges are the fixed lines the
    /// skew formulas measure from.
    /// </summary>
    private Bnd_Box? _StartSkewBox;
    /// <summary>
    /// World corners frozen at skew start; every skew event is computed from these, not from the
    /// previous event's result.
    /// </summary>
    private Pnt[]? _StartSkewCorners;
    /// <summary>
    /// Inverse body transform frozen at skew start, used to bring skewed world corners back into
    /// the rectangle's local plane.
    /// </summary>
    private Trsf _StartSkewBodyTrsfInv;
    /// <summary>
    /// Separate skew outline, created at skew start and removed in SkewFinished or OnToolsStop.
    /// </summary>
    private HintLine[]? _SkewObbLines;

    // Active preview overlay for non-AABB scale
    private Pnt[]? _PreviewCorners;
    /// <summary>
    /// Outline shared by the scale, move and rotate previews; created on demand and torn down by
    /// _RemovePreviewLines.
    /// </summary>
    private HintLine[]? _PreviewObbLines;

    // Temporary preview overrides for Move/Rotate
    private Pnt? _PreviewBodyPosition;
    /// <summary>
    /// Pending rotation set by RotatePreview and applied in RotateFinished unless surface placement
    /// accepts the pose.
    /// </summary>
    private Quaternion? _PreviewBodyRotation;

    /// <summary>
    /// Creates the four overlay lines once and reuses them afterwards. While a surface projection
    /// is active none are created, and _UpdatePreviewLines then returns because the array is null.
    /// </summary>
    private void _EnsurePreviewLines()
    {
        if (_SurfaceProjection != null)
            return; // Skip overlay drawing if active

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
    /// Draws a closed quadrilateral by joining corner i to corner (i+1) mod 4, so corners must hold
    /// four points in perimeter order.
    /// </summary>
    private void _UpdatePreviewLines(Pnt[] corners)
    {
        if (_PreviewObbLines == null || corners == null) return;
        for (int i = 0; i < 4; i++)
        {
            _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
        }
    }

    /// <summary>
    /// Also clears _PreviewCorners, so nothing stale is written back after a cancel or a finish.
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

    /// <summary>
    /// Only opens the property panel; the interactive tools are set up in OnToolsStart.
    /// </summary>
    protected override void OnStart()
    {
        CreatePanel<RectanglePropertyPanel>(Entity);
    }

    protected override void OnToolsStart()
    {
        // Static event that reports every shape change; the handler filters for this editor's
        // entity. It is detached in OnToolsStop, because a static event keeps its subscribers
        // referenced.
        Core.Shapes.Shape.ShapeChanged += _Shape_ShapeChanged;
        _ShowActions();
    }

    protected override void OnToolsStop()
    {
        // Removes every HUD label, then nulls the slots so the next preview creates fresh labels.
        Array.ForEach(_HudElements, Remove);
        _HudElements.Fill(null);

        _RemovePreviewLines();
        // Clears the drag flags so that a drag interrupted here cannot keep later _UpdateActions
        // calls blocked.
        _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;

        if (_SkewObbLines != null)
        {
            foreach (var line in _SkewObbLines)
            {
                if (line != null) Remove(line);
            }
            _SkewObbLines = null;
        }

        // Detaches the same ten handlers that _ShowActions attached, so that after Stop the
        // action's events no longer reach this editor.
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

        // Runs while _ScaleAction still exists, so the action is told to drop the projection
        // before it is disposed.
        _ReleaseSurfaceProjection();
        _ScaleAction = null;
        Core.Shapes.Shape.ShapeChanged -= _Shape_ShapeChanged;
    }

    /// <summary>
    /// Rebuilds the action state only for the edited rectangle; during a drag, _UpdateActions
    /// ignores the call.
    /// </summary>
    private void _Shape_ShapeChanged(Core.Shapes.Shape shape)
    {
        if (shape == Entity)
        {
            _UpdateActions();
        }
    }

    private void _ShowActions()
    {
        // Without a body there is nothing to frame, so all actions stop and the field is cleared;
        // a later call creates a fresh action.
        if (Entity?.Body == null)
        {
            StopAllActions();
            _ScaleAction = null;
            return;
        }

        if (_ScaleAction == null)
        {
            // Created once per tool session and wired to every preview and finish event; later
            // calls only refresh its state.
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
    /// Keeps _SurfaceProjection in step with the viewport and the engraving settings. A projection
    /// is wanted only in normal 3D mode, with the view not locked to a plane, 3D engraving enabled,
    /// and a cylinder or custom backing model. An existing projection that is still current for the
    /// body only has its preview reset to identity; otherwise the projection is rebuilt or, when no
    /// longer wanted, dropped.
    /// </summary>
    private void _RefreshSurfaceProjection()
    {
        var viewport = WorkspaceController?.IsNormalThreeDModeActive == true
            ? WorkspaceController.ActiveViewControlller
            : null;
        var engraving = Entity?.Engraving;
        bool useAnalyticProjection = viewport != null && !viewport.LockedToPlane &&
            engraving?.Enable3D == true &&
            engraving.Model3D is CylinderModel or CustomBackingModel;

        if (useAnalyticProjection && _SurfaceProjection?.IsCurrent(Entity.Body) == true)
        {
            _SurfaceProjection.SetAnalyticBodyPreview(Trsf.Identity);
            return;
        }
        // No projection is wanted and none exists, so there is nothing to create or drop.
        if (!useAnalyticProjection && _SurfaceProjection == null)
            return;

        // Blocks _UpdateActions from re-entering while the projection is swapped.
        _RefreshingSurfaceProjection = true;
        try
        {
            var old = _SurfaceProjection;
            _SurfaceProjection = useAnalyticProjection
                ? Entity!.Engraving!.Model3D is CylinderModel
                    ? ProjectedTextSurface.TryCreateCylinder(Entity.Body)
                    : ProjectedTextSurface.TryCreateMapped(Entity.Body)
                : null;
            // The new projection is handed to the action before the old one is disposed, so the
            // action is not left holding a disposed object.
            _ScaleAction!.SetSurfaceProjection(_SurfaceProjection, false);
            old?.Dispose();
        }
        finally
        {
            // Cleared in finally, so an exception while creating the projection cannot leave
            // _UpdateActions blocked.
            _RefreshingSurfaceProjection = false;
        }
    }

    /// <summary>
    /// Detaches the projection from the action, then disposes it; the null-conditional calls let
    /// either object be absent.
    /// </summary>
    private void _ReleaseSurfaceProjection()
    {
        _ScaleAction?.SetSurfaceProjection(null, false);
        _SurfaceProjection?.Dispose();
        _SurfaceProjection = null;
    }

    /// <summary>
    /// Takes a new snapshot of the rectangle at rest and reconfigures the action box for the
    /// current mode. It returns unchanged when no action exists, during a projection rebuild, or
    /// while any drag flag is set, so notifications raised mid-drag leave the drag's start data
    /// intact.
    /// </summary>
    private void _UpdateActions()
    {
        if (_ScaleAction == null)
        {
            return;
        }

        if (_RefreshingSurfaceProjection) return;
        if (_IsScaling || _IsMoving || _IsRotating || _IsSkewing)
        {
            return;
        }

        _RefreshSurfaceProjection();

        // Normalized order puts the lowest corner first and fixes the winding, so edges 0→1 and
        // 0→3 act as the width and height edges in the OBB math.
        _StartPoints = _GetNormalizedRectanglePointOrder(new Pnt2d[] { Entity.Point0, Entity.Point1, Entity.Point2, Entity.Point3 });
        _StartPosition = Entity.Body!.Position;
        _StartRotation = Entity.Body!.Rotation;
        // Re-arms the first-event direction capture for the next scale drag.
        _IsDragInitialized = false;

        // 1. Compute world coordinates of the 4 corners
        Trsf worldTrsf = Entity.Body.GetTransformation();
        // Each local corner, with z set to 0, is placed in world space by the body transform; the
        // box around these corners serves as the AABB fallback and the rotate frame.
        _StartWorldPoints = new Pnt[4];
        _StartWorldBox = new Bnd_Box();
        for (int i = 0; i < 4; i++)
        {
            var localPt = new Pnt(_StartPoints[i].X, _StartPoints[i].Y, 0);
            _StartWorldPoints[i] = localPt.Transformed(worldTrsf);
            _StartWorldBox.Add(_StartWorldPoints[i]);
        }

        // Rotate mode frames the world corner box with an identity transform.
        if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
        {
            // Show continuous free rotation handle at the exact center
            _ScaleAction.SetBoxState(_StartWorldBox, new Trsf(), 0, 0, true);
            SetHintMessage(Resources.Localization.Strings.Hint_Rotate_Black_Tilt);
        }
        else if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
        {
            _UpdateActionsForAABB();
            SetHintMessage(Resources.Localization.Strings.Hint_AABB_Scale_Green);
        }
        else // OBB or Skew
        {
            // OBB and skew share the shape-aligned box; passing true also stores _StartLocalTrsf
            // for move previews.
            _UpdateObbActionFromLocalPoints(_StartPoints, true);
            SetHintMessage(Resources.Localization.Strings.Hint_OBB_Scale_LocalAxes);
        }
    }

    /// <summary>
    /// Computes the world AABB and shows it as a flat W×H box placed at its minimum corner. Without
    /// a surface projection the transformed BRep is measured; with one, or when that BRep is null,
    /// the box around the four world corners is used. A void box returns early and leaves the
    /// previous _StartAabb values and the action state in place.
    /// </summary>
    private void _UpdateActionsForAABB()
    {
        TopoDS_Shape? worldBrep = _SurfaceProjection == null ? Entity!.Body!.GetTransformedBRep() : null;
        Bnd_Box worldAABB = new Bnd_Box();

        if (worldBrep != null && !worldBrep.IsNull())
        {
            BRepBndLib.Add(worldBrep, worldAABB);
        }
        else
        {
            // _StartWorldBox is filled by _UpdateActions just before it calls this method.
            worldAABB = _StartWorldBox!;
        }

        if (worldAABB.IsVoid())
            return;

        double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
        worldAABB.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
        _StartAabbMin = new Pnt(xmin, ymin, zmin);
        _StartAabbMax = new Pnt(xmax, ymax, zmax);
        // Only the X and Y extents become the preview size; the Z extent is dropped and the box is
        // flat.
        _StartAabbW = xmax - xmin;
        _StartAabbH = ymax - ymin;

        // Setup Preview Box as AABB (aligned to world axes)
        var previewBox = new Bnd_Box(Pnt.Origin, new Pnt(_StartAabbW, _StartAabbH, 0));
        // The box spans the origin to (W,H,0), and the translation moves it to the world minimum;
        // e.g. min (5,2), W 10 and H 4 give a box covering x 5..15 and y 2..6.
        _ScaleAction!.SetBoxState(previewBox, new Trsf(_StartAabbMin.ToVec()), 0, 0, true);
    }

    /// <summary>
    /// Sorts four points by ascending atan2 angle around their centroid (counter-clockwise),
    /// rotates the list so the lowest point comes first, then reverses the winding unless point 1
    /// is lower than point 3. Example: (0,1),(2,1),(0,0),(2,0) have centroid (1,0.5) and sort to
    /// (0,0),(2,0),(2,1),(0,1); (0,0) is lowest, and (2,0) lies below (0,1), so that order is
    /// returned. Exactly four points are expected.
    /// </summary>
    private Pnt2d[] _GetNormalizedRectanglePointOrder(Pnt2d[] pts)
    {
        var cx = 0.0;
        var cy = 0.0; for (int j = 0; j < 4; j++) { cx += pts[j].X; cy += pts[j].Y; } cx *= 0.25; cy *= 0.25;
        var sorted = pts.Select(p => (point: p, angle: System.Math.Atan2(p.Y - cy, p.X - cx))).OrderBy(t => t.angle).Select(t => t.point).ToArray();
        int startIdx = 0;
        // Index 0 becomes the point with the smallest Y; within 1e-9 of equal height, the leftmost
        // one wins.
        for (int j = 1; j < 4; j++) { if (sorted[j].Y < sorted[startIdx].Y - 1e-9 || (System.Math.Abs(sorted[j].Y - sorted[startIdx].Y) < 1e-9 && sorted[j].X < sorted[startIdx].X)) startIdx = j; }
        var normalized = new Pnt2d[4]; for (int j = 0; j < 4; j++) normalized[j] = sorted[(startIdx + j) % 4];
        // Index 1 must be the lower neighbour of index 0, or the right one at equal height;
        // otherwise the order is mirrored to 0,3,2,1.
        var p1 = normalized[1]; var p3 = normalized[3]; if (!(p1.Y < p3.Y - 1e-9 || (System.Math.Abs(p1.Y - p3.Y) < 1e-9 && p1.X > p3.X))) { normalized = new Pnt2d[] { normalized[0], normalized[3], normalized[2], normalized[1] }; }
        return normalized;
    }

    /// <summary>
    /// Writes the normalized order back to the entity, assigning only corners that move by more
    /// than 1e-9, so corners already in place are not reassigned.
    /// </summary>
    private void _NormalizeRectanglePointOrder()
    {
        var normalized = _GetNormalizedRectanglePointOrder(new Pnt2d[] { Entity.Point0, Entity.Point1, Entity.Point2, Entity.Point3 });
        if (Entity.Point0.Distance(normalized[0]) > 0.000000001) Entity.Point0 = normalized[0];
        if (Entity.Point1.Distance(normalized[1]) > 0.000000001) Entity.Point1 = normalized[1];
        if (Entity.Point2.Distance(normalized[2]) > 0.000000001) Entity.Point2 = normalized[2];
        if (Entity.Point3.Distance(normalized[3]) > 0.000000001) Entity.Point3 = normalized[3];
    }

    /// <summary>
    /// Flags the scale drag so _UpdateActions holds still, then routes by the action's current box
    /// type.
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
    /// Scales the rectangle in its own edge frame. Edges 0→1 and 0→3 of the start corners give the
    /// width and height, floored at 1e-3. The drag becomes a size change, doubled with Shift and
    /// snapped with Ctrl. Each corner is then expressed in the edge basis relative to an anchor,
    /// scaled, and rebuilt. The result is shown as world overlay lines, an OBB box and a W/H label;
    /// the points are written only in _ScaleAction_Finished.
    /// </summary>
    private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
    {
        SetHintMessage(Resources.Localization.Strings.Hint_OBB_Mode_Snap);
        if (_StartPoints == null) return;

        var startPts = new Pnt[]
        {
            new Pnt(_StartPoints[0].X, _StartPoints[0].Y, 0),
            new Pnt(_StartPoints[1].X, _StartPoints[1].Y, 0),
            new Pnt(_StartPoints[2].X, _StartPoints[2].Y, 0),
            new Pnt(_StartPoints[3].X, _StartPoints[3].Y, 0)
        };

        var anchor = startPts[0];
        var edgeX = new Vec(anchor, startPts[1]);
        var edgeY = new Vec(anchor, startPts[3]);
        double startW = System.Math.Max(edgeX.Magnitude(), 1e-3);
        double startH = System.Math.Max(edgeY.Magnitude(), 1e-3);

        // Capture the drag direction once so the anchor stays stable for the whole drag
        if (!_IsDragInitialized)
        {
            // Only the first event decides the sign flip, so later events keep the same
            // convention.
            _IsDragInvertedX = args.Direction.X < 0;
            _IsDragInvertedY = args.Direction.Y < 0;
            _IsDragInitialized = true;
        }

        // Example: Direction (-1,0) with DeltaSum 3 gives delta (3,0), because the captured flip
        // cancels the negative direction.
        var delta = new XY(args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1), args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));

        bool isShift = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
        if (isShift)
        {
            // With a centre anchor each side moves by the drag amount, so the size changes by
            // twice the delta; doubling comes before snapping.
            delta.Multiply(2.0);
        }

        // SNAP (Ctrl), Centric (Shift doubling for centric expansion), and Negative Scale (Mirror) support
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            // Snapping targets the resulting size, not the delta: the target is rounded with the
            // grid step and the delta is recomputed from it. An axis whose delta is 0 is left as
            // is.
            if (delta.X != 0)
            {
                double targetWidth = startW + delta.X;
                targetWidth = Maths.RoundToNearest(targetWidth, WorkspaceController.Workspace.GridStep);
                delta.X = targetWidth - startW;
            }
            if (delta.Y != 0)
            {
                double targetHeight = startH + delta.Y;
                targetHeight = Maths.RoundToNearest(targetHeight, WorkspaceController.Workspace.GridStep);
                delta.Y = targetHeight - startH;
            }
        }

        double finalWidth = startW + delta.X;
        double finalHeight = startH + delta.Y;

        // Prevent zero dimension division by zero
        if (System.Math.Abs(finalWidth) < 1e-3) finalWidth = 1e-3 * System.Math.Sign(finalWidth);
        if (System.Math.Abs(finalHeight) < 1e-3) finalHeight = 1e-3 * System.Math.Sign(finalHeight);
        if (finalWidth == 0) finalWidth = 0.001;
        if (finalHeight == 0) finalHeight = 0.001;

        // A negative ratio mirrors the shape across the anchor; e.g. start width 10 and delta -15
        // give a final width of -5 and scaleX -0.5.
        double scaleX = finalWidth / startW;
        double scaleY = finalHeight / startH;

        // Anchor coordinates in local space {0,1}x{0,1}
        double anchorX;
        double anchorY;
        // Shift anchors at the centre. Otherwise the anchor is the side opposite the handle, taken
        // from this event's Direction rather than the captured flip, and an axis the handle does
        // not move stays centred.
        if (isShift)
        {
            anchorX = 0.5; // Strictly center anchor
            anchorY = 0.5;
        }
        else
        {
            // Corner anchor opposite to the dragged handle
            if (args.Direction.X > 0) anchorX = 0.0;       // Right/UpRight/DownRight -> Anchor left (0.0)
            else if (args.Direction.X < 0) anchorX = 1.0;  // Left/UpLeft/DownLeft -> Anchor right (1.0)
            else anchorX = 0.5;

            if (args.Direction.Y > 0) anchorY = 0.0;       // Up/UpRight/UpLeft -> Anchor bottom (0.0)
            else if (args.Direction.Y < 0) anchorY = 1.0;  // Down/DownRight/DownLeft -> Anchor top (1.0)
            else anchorY = 0.5;
        }

        var localVecX = new Vec(anchor, startPts[1]);
        var localVecY = new Vec(anchor, startPts[3]);

        // The z component of the cross product of the two edges; a value near zero means the edges
        // are parallel and form no 2D basis.
        double cross = localVecX.X * localVecY.Y - localVecX.Y * localVecY.X;
        // The anchor sits at fractions (anchorX, anchorY) along the two edges from corner 0; e.g.
        // (0, 0.5) is the midpoint of edge 0→3.
        var anchor2d = anchor.Translated(localVecX.Multiplied(anchorX).Added(localVecY.Multiplied(anchorY)));

        var localptsNew = new Pnt[4];
        // Fallback basis: the unit direction of edge 0→1 (world X if that edge is too short) and
        // its perpendicular, scaled independently.
        if (System.Math.Abs(cross) < 1e-10)
        {
            // Collinear/degenerate points. Fall back to proportional scaling along units
            var uX = localVecX.Magnitude() > 1e-10 ? localVecX.Normalized() : new Vec(1, 0, 0);
            var uY = new Vec(-uX.Y, uX.X, 0);
            for (int i = 0; i < 4; i++)
            {
                var relVec = new Vec(anchor2d, startPts[i]);
                double u = relVec.Dot(uX) * scaleX;
                double v = relVec.Dot(uY) * scaleY;
                localptsNew[i] = anchor2d.Translated(uX.Multiplied(u).Added(uY.Multiplied(v)));
            }
        }
        else
        {
            for (int i = 0; i < 4; i++)
            {
                var relVec = new Vec(anchor2d, startPts[i]);
                // Cramer's rule gives alpha and beta, the coordinates of relVec along localVecX
                // and localVecY. For (0,0),(10,0),(10,5),(0,5) with anchor (0,2.5) and corner
                // (10,0), cross is 50, alpha 1 and beta -0.5; with scaleX 1.5 that corner moves to
                // (15,0).
                double alpha = (relVec.X * localVecY.Y - relVec.Y * localVecY.X) / cross;
                double beta = (localVecX.X * relVec.Y - localVecX.Y * relVec.X) / cross;

                var newRelVec = localVecX.Multiplied(alpha * scaleX).Added(localVecY.Multiplied(beta * scaleY));
                localptsNew[i] = anchor2d.Translated(newRelVec);
            }
        }

        // This handler does not change the body, so its current transform places the scaled local
        // corners in world space.
        var bodyTrsf = Entity.Body!.GetTransformation();
        var worldNewCorners = new Pnt[4];
        var finalLocalPts2d = new Pnt2d[4];

        for (int i = 0; i < 4; i++)
        {
            worldNewCorners[i] = localptsNew[i].Transformed(bodyTrsf);
            finalLocalPts2d[i] = new Pnt2d(localptsNew[i].X, localptsNew[i].Y);
        }

        // Kept for _ScaleAction_Finished, which maps these back to local corners.
        _PreviewCorners = worldNewCorners;
        _EnsurePreviewLines();
        _UpdatePreviewLines(worldNewCorners);

        // Update the ActionControl
        _UpdateObbActionFromLocalPoints(finalLocalPts2d, false);

        // HUD display
        if (_HudElements[0] == null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]);
        }

        // Sizes are shown as magnitudes, so a mirrored drag reads as positive.
        _HudElements[0]!.SetValue($"W: {System.Math.Abs(finalWidth):F2}, H: {System.Math.Abs(finalHeight):F2}");
    }

    /// <summary>
    /// Turns four local corners into the action's box: a flat [0,W]×[0,H] box, a transform (mirror,
    /// then rotation to edge 0→1, then translation to corner 0) and a skew angle. Edge 0→3, rotated
    /// into that frame, gives the height h as its Y and the skew offset s as its X. Example:
    /// (0,0),(10,0),(12,5),(2,5) give angle 0, w 10, h 5, s 2. With captureStartTransform set, the
    /// local transform is also stored for move previews.
    /// </summary>
    private void _UpdateObbActionFromLocalPoints(Pnt2d[] localPoints, bool captureStartTransform = false)
    {
        if (localPoints == null || localPoints.Length != 4) return;

        var p0 = new Pnt(localPoints[0].X, localPoints[0].Y, 0);
        var p1 = new Pnt(localPoints[1].X, localPoints[1].Y, 0);
        var p3 = new Pnt(localPoints[3].X, localPoints[3].Y, 0);

        var vx = new Vec(p0, p1);
        var vy = new Vec(p0, p3);

        // Calculate in-plane local rotation angle
        double angle = System.Math.Atan2(vx.Y, vx.X);

        // Rotate local edges to unrotated local axes to compute dimensions and shear components
        var v = vx.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
        var u = vy.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);

        // v lies on +X after the rotation, so its X is the length of edge 0→1.
        double w = v.X; // Width along local X axis (always non-negative)
        double h = u.Y; // Height along local Y axis
        double s = u.X; // Lateral skew offset along local X axis

        // Detect negative height (mirror)
        var mirror = false;
        // A negative h means corner 3 lies on the clockwise side of edge 0→1; the box stays
        // positive and a mirror is added instead.
        if (h < 0)
        {
            h = -h;
            mirror = true;
        }

        // Safe positive dimensions for seamless action grips and text placement
        double previewW = System.Math.Max(w, 1e-3);
        double previewH = System.Math.Max(h, 1e-3);

        // Build the exact unit box [0, previewW] x [0, previewH]
        var unitBox = new Bnd_Box(Pnt.Origin, new Pnt(previewW, previewH, 0));

        // Tilt of the side edge from the local Y axis; e.g. s 2 over h 5 gives atan(0.4), about
        // 0.38 rad.
        double angleRad = System.Math.Atan(s / previewH);

        // Compute the exact unit-space transformation that maps [0, previewW]x[0, previewH] to the actual
        // target local configuration (anchored at localPoints[0].X, localPoints[0].Y)
        var unitTrsf = new Trsf();
        if (mirror)
        {
            // Mirroring in the ZOX plane negates Y, so the box extends towards -Y to match the
            // mirrored corner 3.
            unitTrsf.SetMirror(Ax2.ZOX); // Mirror along Y axis -> Y becomes -Y
        }

        var rotTrsf = new Trsf();
        rotTrsf.SetRotation(Ax1.OZ, angle);
        // Multiplied applies the right-hand transform first, so points are mirrored, then rotated,
        // then translated.
        unitTrsf = rotTrsf.Multiplied(unitTrsf);

        var transTrsf = new Trsf();
        transTrsf.SetTranslation(p0.ToVec());
        unitTrsf = transTrsf.Multiplied(unitTrsf);

        // Only the rest-state call from _UpdateActions passes true, so scale previews do not
        // overwrite the move reference.
        if (captureStartTransform)
        {
            _StartLocalTrsf = unitTrsf;
        }

        // Final preview state to display unit box [0, previewW] x [0, previewH] under this transform
        _ScaleAction!.SetBoxState(unitBox, Entity.Body!.GetTransformation().Multiplied(unitTrsf), angleRad, 0, true);
    }

    /// <summary>
    /// Maps the preview corners back into the body's local plane with the inverse body transform,
    /// renormalizes their order and stores them as the rectangle's points. Changes are committed
    /// only when the drag total is non-zero. The start data and HUD are then cleared, and
    /// _UpdateActions, no longer blocked, takes a snapshot of the new shape.
    /// </summary>
    private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
    {
        // Cleared first so the _UpdateActions call at the end is not blocked.
        _IsScaling = false;

        if (_PreviewCorners != null)
        {
            // Convert world coordinates back to local coordinates
            var bodyTrsfInv = Entity.Body!.GetTransformation().Inverted();
            // Renormalizing restores a consistent order after a negative scale has reversed the
            // corners' winding.
            var normalizedLocalPts = _GetNormalizedRectanglePointOrder(new Pnt2d[]
            {
                new Pnt2d(_PreviewCorners[0].Transformed(bodyTrsfInv).X, _PreviewCorners[0].Transformed(bodyTrsfInv).Y),
                new Pnt2d(_PreviewCorners[1].Transformed(bodyTrsfInv).X, _PreviewCorners[1].Transformed(bodyTrsfInv).Y),
                new Pnt2d(_PreviewCorners[2].Transformed(bodyTrsfInv).X, _PreviewCorners[2].Transformed(bodyTrsfInv).Y),
                new Pnt2d(_PreviewCorners[3].Transformed(bodyTrsfInv).X, _PreviewCorners[3].Transformed(bodyTrsfInv).Y)
            });
            Entity.Point0 = normalizedLocalPts[0];
            Entity.Point1 = normalizedLocalPts[1];
            Entity.Point2 = normalizedLocalPts[2];
            Entity.Point3 = normalizedLocalPts[3];
        }

        _RemovePreviewLines();

        if (!args.DeltaSum.IsEqual(0, double.Epsilon))
        {
            CommitChanges();
        }

        _StartPoints = null;
        _StartWorldPoints = null;
        _StartWorldBox = null;

        Array.ForEach(_HudElements, Remove);
        _HudElements.Fill((LabelHudElement?)null);

        RemoveHintMessage();
        _UpdateActions();
    }

    // --- AABB SCALING (GREEN BOX) ---
    private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
    {
            // Scales the world-aligned box of the shape. The start world corners are scaled on
            // each world axis about an anchor: the box centre with Shift, otherwise the side
            // opposite the dragged one. The action box is moved and resized to match, and it flips
            // when a size goes negative.
            SetHintMessage(Resources.Localization.Strings.Hint_AABB_Mode_FlipNoSwitch);
        if (!_IsDragInitialized)
        {
            _IsDragInvertedX = args.Direction.X < 0;
            _IsDragInvertedY = args.Direction.Y < 0;
            _IsDragInitialized = true;
        }

        var delta = new XY(args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1), args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));
        bool isShift = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
        if (isShift)
        {
            delta.Multiply(2.0);
        }

        // Divisors are floored at 1e-9 against division by zero, while the final sizes still use
        // the raw start width and height.
        double startW = System.Math.Abs(_StartAabbW) < 1e-9 ? 1e-9 : _StartAabbW;
        double startH = System.Math.Abs(_StartAabbH) < 1e-9 ? 1e-9 : _StartAabbH;

        double finalW = _StartAabbW + delta.X;
        double finalH = _StartAabbH + delta.Y;

        double scaleX = finalW / startW;
        double scaleY = finalH / startH;

        double centerX;
        double centerY;
        if (isShift)
        {
            centerX = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
            centerY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
        }
        else
        {
            // Unlocked floating flip anchor
            centerX = _IsDragInvertedX ? _StartAabbMax.X : _StartAabbMin.X;
            centerY = _IsDragInvertedY ? _StartAabbMax.Y : _StartAabbMin.Y;
        }

        var worldPoints = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            var pt = _StartWorldPoints![i];
            // Example: anchor x 0, scaleX 1.4 and a corner at x 10 give a new x of 14.
            double nx = centerX + (pt.X - centerX) * scaleX;
            double ny = centerY + (pt.Y - centerY) * scaleY;
            worldPoints[i] = new Pnt(nx, ny, pt.Z);
        }

        _PreviewCorners = worldPoints;
        _EnsurePreviewLines();
        _UpdatePreviewLines(worldPoints);

        // Determine mirror status
        bool mirrorNeeded = (finalW < 0);
        bool mirrorNeededY = (finalH < 0);

        // Calculate true geometric drag offset
        var trueDragOffset = new Vec();
        // The box origin is its min corner, so it moves only when the min side moves: by -delta
        // for an inverted drag, or by -delta/2 with Shift, where both sides move.
        if (delta.X != 0 && (_IsDragInvertedX || isShift))
        {
            trueDragOffset.X -= delta.X;
        }
        if (delta.Y != 0 && (_IsDragInvertedY || isShift))
        {
            trueDragOffset.Y -= delta.Y;
        }
        if (isShift)
        {
            trueDragOffset.Scale(0.5);
        }

        // The box size is the magnitude of the final size, floored at 1e-3.
        double absW = System.Math.Max(System.Math.Abs(finalW), 1e-3);
        double absH = System.Math.Max(System.Math.Abs(finalH), 1e-3);

        // Compute the exact native unit-space transformation that maps [0, absW]x[0, absH] to real displaced local AABB:
        // True flipped edge positions must perfectly match native negative unit-space extents
        var T_center = _StartAabbMin.Translated(trueDragOffset);
        // For a flipped axis the origin shifts by the negative size, so the positive box covers
        // the flipped range. Example: min x 0 and width 10, right handle dragged by -15: finalW is
        // -5, the origin -5 and the width 5, covering -5..0, which matches corner x 10 scaled by
        // -0.5 about 0. Dragging the left handle outward by 4 gives origin -4 and width 14
        // instead.
        if (finalW < 0) T_center.X += finalW;
        if (finalH < 0) T_center.Y += finalH;

        var unitTrsf = new Trsf(T_center.ToVec());
        _ScaleAction!.SetBoxState(new Bnd_Box(Pnt.Origin, new Pnt(absW, absH, 0)), unitTrsf, 0, 0, true);

        // HUD
        string suffix = "";
        // The suffix names each axis whose size went negative.
        if (mirrorNeeded && mirrorNeededY) suffix = " " + Resources.Localization.Tr.T("Common_FlipXY");
        else if (mirrorNeeded) suffix = " " + Resources.Localization.Tr.T("Common_FlipX");
        else if (mirrorNeededY) suffix = " " + Resources.Localization.Tr.T("Common_FlipY");

        if (_HudElements[0] == null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]);
        }

        _HudElements[0]!.SetValue($"AABB: {absW:F2} x {absH:F2}{suffix}");
    }

    // --- FREE MOVE & FREE ROTATION ---
    private void _CancelSurfaceArtwork()
    {
        // Callback handed to the action's surface-artwork preview: drops the pending move or
        // rotate state and the preview visuals, then takes a new snapshot through _UpdateActions.
        _IsMoving = _IsRotating = false;
        _PreviewBodyPosition = null;
        _PreviewBodyRotation = null;
        _RemovePreviewLines();
        Array.ForEach(_HudElements, Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();
        _UpdateActions();
    }

    /// <summary>
    /// Previews a world translation of the body from _StartPosition without moving the body; the
    /// new position is applied in MoveFinished.
    /// </summary>
    private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
    {
        _IsMoving = true;
        SetHintMessage(Resources.Localization.Strings.Hint_DragInsideBBox_Move);
        // Rebuilt when null, so the corner preview below has its input.
        if (_StartPoints == null)
        {
            _StartPoints = _GetNormalizedRectanglePointOrder(new Pnt2d[] { Entity.Point0, Entity.Point1, Entity.Point2, Entity.Point3 });
        }

        var drag_delta = args.DeltaSum;
        // Ctrl snapping
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            // Ctrl snaps the resulting X and Y position, not the delta, to the grid; the delta is
            // recomputed from the snapped target and its Z becomes 0.
            double targetX = Maths.RoundToNearest(_StartPosition.X + drag_delta.X, WorkspaceController.Workspace.GridStep);
            double targetY = Maths.RoundToNearest(_StartPosition.Y + drag_delta.Y, WorkspaceController.Workspace.GridStep);
            drag_delta = new Vec(targetX - _StartPosition.X, targetY - _StartPosition.Y, 0);
        }

        // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
        var worldDelta = drag_delta;
        _SurfaceProjection?.SetAnalyticBodyPreview(new Trsf(worldDelta));
        _PreviewBodyPosition = _StartPosition.Translated(worldDelta);
        sender.UpdateSurfaceArtworkPreview(new Trsf(worldDelta), _CancelSurfaceArtwork);

        // Corners are placed with the start rotation and the moved position, the pose the body
        // will have after the move.
        var trsf = new Trsf(_StartRotation, _PreviewBodyPosition.Value.ToVec());

        var worldNewCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            var localPt = new Pnt(_StartPoints[i].X, _StartPoints[i].Y, 0);
            worldNewCorners[i] = localPt.Transformed(trsf);
        }

        _PreviewCorners = worldNewCorners;
        _EnsurePreviewLines();
        _UpdatePreviewLines(worldNewCorners);

        // Update the floating action box accordingly
        if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
        {
            // AABB box: the stored min corner translated by the delta. OBB box: the moved body
            // transform times the unit-box transform captured at rest.
            var pMin = _StartAabbMin.Translated(worldDelta);
            _ScaleAction.SetTransformationDuringDrag(new Trsf(pMin.ToVec()));
        }
        else
        {
            _ScaleAction.SetTransformationDuringDrag(trsf.Multiplied(_StartLocalTrsf));
        }
    }

    /// <summary>
    /// Offers the new position to the action's surface placement; if that does not accept it, the
    /// position is written to the body and committed when the total delta is non-zero.
    /// </summary>
    private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
    {
        _IsMoving = false;
        bool surfaceAccepted = _PreviewBodyPosition.HasValue &&
            sender.HandleSurfacePlacement(_PreviewBodyPosition.Value, Entity.Body!.Rotation);
        if (!surfaceAccepted && _PreviewBodyPosition.HasValue)
            Entity.Body.Position = _PreviewBodyPosition.Value;
        _RemovePreviewLines();
        _PreviewBodyPosition = null;
        if (!surfaceAccepted && !args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
        {
            CommitChanges();
        }

        Array.ForEach(_HudElements, Remove);
        _HudElements.Fill((LabelHudElement?)null);
        RemoveHintMessage();
        _UpdateActions();
    }

    /// <summary>
    /// Previews a rotation about world Z through args.RotationCenter. The first event re-reads the
    /// body pose; each later event applies the total angle to that start pose rather than to the
    /// previous event's result.
    /// </summary>
    private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        if (!_IsRotating)
        {
            _IsRotating = true;
            _StartPosition = Entity.Body!.Position;
            _StartRotation = Entity.Body!.Rotation;

            if (_StartPoints == null)
            {
                _StartPoints = _GetNormalizedRectanglePointOrder(new Pnt2d[] { Entity.Point0, Entity.Point1, Entity.Point2, Entity.Point3 });
            }
        }

        double angle = args.DeltaSum;

        // 15-degree rotation snapping with Shift
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
        {
            // Example: 0.3 rad (about 17.2°) divided by the 15° step is about 1.15, which rounds
            // to 1 and gives exactly 15°.
            double step = Maths.DegreesToRadians(15);
            angle = System.Math.Round(angle / step) * step;
        }

        var center = args.RotationCenter;
        _ScaleAction!.RotationCenter = center;

        var axis = new Ax1(center, Dir.DZ);
        var trsf = new Trsf();
        trsf.SetRotation(axis, angle);
        sender.UpdateSurfaceArtworkPreview(trsf, _CancelSurfaceArtwork);

        // The position orbits the centre; the orientation applies the Z rotation after the start
        // rotation (delta × start).
        var newPos = _StartPosition.Transformed(trsf);
        var rotDelta = new Quaternion(Dir.DZ.ToVec(), angle);
        var newRot = rotDelta.Multiplied(_StartRotation);
        _PreviewBodyPosition = newPos;
        _PreviewBodyRotation = newRot;

        // Compute rotated preview corners
        var bodyTrsf = Entity.Body.GetTransformation();
        var worldNewCorners = new Pnt[4];
        var worldAABB = new Bnd_Box();
        for (int i = 0; i < 4; i++)
        {
            var localPt = new Pnt(_StartPoints[i].X, _StartPoints[i].Y, 0);
            var worldOld = localPt.Transformed(bodyTrsf);
            worldNewCorners[i] = worldOld.Transformed(trsf);
            worldAABB.Add(worldNewCorners[i]);
        }

        _PreviewCorners = worldNewCorners;
        _EnsurePreviewLines();
        _UpdatePreviewLines(worldNewCorners);

        // Show rotation angle in degrees in HUD
        if (_HudElements[0] == null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]);
        }
        _HudElements[0]!.SetValue($"Rotation: {angle * 180.0 / System.Math.PI:F1}°");
    }

    /// <summary>
    /// Follows the MoveFinished pattern, but placement receives both the pending position and
    /// rotation, falling back to the body's values when no preview happened; the commit requires a
    /// non-zero angle.
    /// </summary>
    private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        _IsRotating = false;
        bool surfaceAccepted = sender.HandleSurfacePlacement(
            _PreviewBodyPosition ?? Entity.Body!.Position,
            _PreviewBodyRotation ?? Entity.Body!.Rotation);
        if (!surfaceAccepted && _PreviewBodyPosition.HasValue)
            Entity.Body.Position = _PreviewBodyPosition.Value;
        if (!surfaceAccepted && _PreviewBodyRotation.HasValue)
            Entity.Body.Rotation = _PreviewBodyRotation.Value;
        _RemovePreviewLines();
        _PreviewBodyPosition = null;
        _PreviewBodyRotation = null;
        if (!surfaceAccepted && !args.DeltaSum.IsEqual(0, 1e-10))
        {
            CommitChanges();
        }

        _StartPoints = null;
        Array.ForEach(_HudElements, Remove);
        _HudElements.Fill((LabelHudElement?)null);

        RemoveHintMessage();
        _UpdateActions();
    }

    // --- INTERACTIVE CLICK-A-HANDLE SKEW / TILT ---
    private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        // The first skew event freezes the start corners, their world box and the inverse body
        // transform, and creates the skew outline; later events reuse these.
        if (!_IsSkewing)
        {
            _IsSkewing = true;

            // Freeze initial world coordinates and Local AABB bounding box
            var bodyTrsfSkew = Entity.Body!.GetTransformation();
            _StartSkewCorners = new Pnt[4];
            _StartSkewBox = new Bnd_Box();
            _StartSkewBodyTrsfInv = bodyTrsfSkew.Inverted();

            if (_StartPoints == null)
            {
                _StartPoints = _GetNormalizedRectanglePointOrder(new Pnt2d[] { Entity.Point0, Entity.Point1, Entity.Point2, Entity.Point3 });
            }
            for (int i = 0; i < 4; i++)
            {
                var localPt = new Pnt(_StartPoints[i].X, _StartPoints[i].Y, 0);
                _StartSkewCorners[i] = localPt.Transformed(bodyTrsfSkew);
                _StartSkewBox.Add(_StartSkewCorners[i]);
            }

            // Create skewed preview visuals
            _SkewObbLines = new HintLine[4];
            for (int i = 0; i < 4; i++)
            {
                _SkewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
                {
                    Color = Colors.ActionBlue
                };
                Add(_SkewObbLines[i]);
            }
        }

        SetHintMessage(Resources.Localization.Strings.Hint_DragMidpoints_Skew);
        double delta = args.DeltaSum;

        // 5-degree snapping while dragging with Shift
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
        {
            // Example: 0.1 rad (about 5.7°) divided by the 5° step is about 1.15, which rounds to
            // 1 and gives 5°.
            double step = Maths.DegreesToRadians(5.0);
            delta = System.Math.Round(delta / step) * step;
        }

        // Sign-sync for midpoint handles (indices 4, 5, 6, 7) to behave identically regardless of drag direction
        if (args.HandleIndex == 5 || args.HandleIndex == 6)
        {
            // Handles 5 and 6 flip the angle's sign, so the stored angle and the label both use
            // the flipped value.
            delta = -delta;
        }

        _CurrentSkewAngle = delta;

        // The skew works in world X and Y from the frozen box edges, not along the rectangle's
        // local axes.
        var bBoxMin = _StartSkewBox.CornerMin();
        var bBoxMax = _StartSkewBox.CornerMax();
        double tan = System.Math.Tan(delta);

        var skewedCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            var pt = _StartSkewCorners[i];
            double newX = pt.X;
            double newY = pt.Y;

            // Handle mathematical mapping symmetric: Edge midpoints act as "wings" or "flaps" skewing outwards!
            switch (args.HandleIndex)
            {
                // Handle 4 keeps the top edge fixed and shifts x by the distance below it times
                // tan; e.g. with a box spanning y 0..5 at 45°, a corner at y 0 moves +5 in x.
                // Handle 6 does the same from the bottom edge, handles 5 and 7 shear y from the
                // right or left edge, and any other index leaves the corners unchanged.
                case 4: // Midpoint Right
                    newX = pt.X + (bBoxMax.Y - pt.Y) * tan;
                    break;
                case 5: // Midpoint Top
                    newY = pt.Y + (bBoxMax.X - pt.X) * tan;
                    break;
                case 6: // Midpoint Left
                    newX = pt.X + (pt.Y - bBoxMin.Y) * tan;
                    break;
                case 7: // Midpoint Bottom
                    newY = pt.Y + (pt.X - bBoxMin.X) * tan;
                    break;
            }

            skewedCorners[i] = new Pnt(newX, newY, pt.Z);
        }

        // Update Skewed OBB visual preview lines
        for (int i = 0; i < 4; i++)
        {
            // Closed loop through the skewed corners in their start order.
            _SkewObbLines[i].Set(skewedCorners[i], skewedCorners[(i + 1) % 4]);
        }

        // Update floating Action box preview
        var skewedAABB = new Bnd_Box();
        // The action box becomes the world AABB of the skewed corners, with an identity transform.
        foreach (var p in skewedCorners) skewedAABB.Add(p);
        _ScaleAction.SetBoxState(skewedAABB, new Trsf(), 0, 0, true);

        // HUD display
        if (_HudElements[0] == null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]);
        }

        _HudElements[0]!.SetValue($"Skew: {delta * 180.0 / System.Math.PI:F1}°");

        // Preview only; the shape is not modified
        _ApplySkewTransform(skewedCorners, true);
    }

    /// <summary>
    /// Rebuilds the skewed corners from the frozen start data using the last preview angle, writes
    /// them as local points and commits. That step is skipped when the total drag is zero or no
    /// skew was started; the outline, HUD and hint are cleared either way.
    /// </summary>
    private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        _IsSkewing = false;
        if (!args.DeltaSum.IsEqual(0, 1e-10) && _StartSkewCorners != null)
        {
            // Uses the stored angle, already snapped and sign-adjusted, rather than args.DeltaSum,
            // so the result matches the last preview.
            double delta = _CurrentSkewAngle;
            var bBoxMin = _StartSkewBox!.CornerMin();
            var bBoxMax = _StartSkewBox.CornerMax();
            double tan = System.Math.Tan(delta);

            var skewedCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                var pt = _StartSkewCorners[i];
                double newX = pt.X;
                double newY = pt.Y;

                switch (args.HandleIndex)
                {
                    case 4:
                        newX = pt.X + (bBoxMax.Y - pt.Y) * tan;
                        break;
                    case 5:
                        newY = pt.Y + (bBoxMax.X - pt.X) * tan;
                        break;
                    case 6:
                        newX = pt.X + (pt.Y - bBoxMin.Y) * tan;
                        break;
                    case 7:
                        newY = pt.Y + (pt.X - bBoxMin.X) * tan;
                        break;
                }

                skewedCorners[i] = new Pnt(newX, newY, pt.Z);
            }

            // The points keep their start order; unlike the scale finish, no renormalization
            // follows.
            _ApplySkewTransform(skewedCorners, false);
            CommitChanges();
        }

        _StartSkewCorners = null;
        if (_SkewObbLines != null)
        {
            foreach (var line in _SkewObbLines)
            {
                if (line != null) Remove(line);
            }
            _SkewObbLines = null;
        }

        Array.ForEach(_HudElements, Remove);
        _HudElements.Fill((LabelHudElement?)null);

        RemoveHintMessage();
        _UpdateActions();
    }

    /// <summary>
    /// Maps skewed world corners into the rectangle's local points through the inverse body
    /// transform frozen at skew start; with isPreview set, it does nothing.
    /// </summary>
    private void _ApplySkewTransform(Pnt[] skewedCorners, bool isPreview)
    {
        // Map skewed world coordinates back to local 2D space of the rectangle!
        if (!isPreview)
        {
            for (int i = 0; i < 4; i++)
            {
                var localPt = skewedCorners[i].Transformed(_StartSkewBodyTrsfInv);
                if (i == 0) Entity.Point0 = new Pnt2d(localPt.X, localPt.Y);
                else if (i == 1) Entity.Point1 = new Pnt2d(localPt.X, localPt.Y);
                else if (i == 2) Entity.Point2 = new Pnt2d(localPt.X, localPt.Y);
                else if (i == 3) Entity.Point3 = new Pnt2d(localPt.X, localPt.Y);
            }
        }
    }

    /// <summary>
    /// A mode or box-type switch takes a new snapshot, so the action box matches the new choice.
    /// </summary>
    private void _ScaleAction_ModeChanged(BoxScaleLiveAction? sender, BoxScaleLiveAction.OperationMode mode)
    {
        _UpdateActions();
    }

    private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction? sender, BoxScaleLiveAction.BoundingBoxType boxType)
    {
        _UpdateActions();
    }

    /// <summary>
    /// The attribute marks this method for automatic registration, which hands the editor type to
    /// RegisterEditor.
    /// </summary>
    [AutoRegisterAttribute]
    internal static void Register()
    {
        RegisterEditor<RectangleEditor>();
    }
}
