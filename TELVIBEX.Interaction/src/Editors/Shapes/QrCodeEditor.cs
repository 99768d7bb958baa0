/*
 * Provides interactive editing of a QR code entity through one BoxScaleLiveAction gizmo that
 * offers scale, move, rotate and skew drags. When tools start, the gizmo is created.
 * _UpdateActions then snapshots the entity's dimensions, skew, scale flags and pose into the
 * _Start fields, and fits the gizmo either to a world axis-aligned box or to an oriented box built
 * from the code's local corners. Each preview event computes the new pose from those snapshots
 * only, stores it in the _Preview fields and draws a blue outline, leaving the entity untouched.
 * The matching finished event writes the preview to the entity, commits the change, clears the HUD
 * and takes a fresh snapshot. The _Is* flags stop _UpdateActions from taking a snapshot in the
 * middle of a drag.
 */
using System;
using System.Linq;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public sealed class QrCodeEditor : Editor<QrCode>
{
    #region Actions

    /// <summary>
    /// HUD label slots for live values during a drag. Only slot 0 is ever filled. Every finish
    /// handler and OnToolsStop removes the labels and nulls the slots, so the next drag creates a
    /// fresh label.
    /// </summary>
    private LabelHudElement[] _HudElements = new LabelHudElement[2];

    /// <summary>
    /// The one gizmo action for this editor. It is created in _ShowActions once the entity has a
    /// body, and is null whenever there is no body or tools have stopped.
    /// </summary>
    private BoxScaleLiveAction? _ScaleAction;
    /// <summary>
    /// Set on the first scale preview frame of a drag and cleared by _UpdateActions, so the drag
    /// signs captured in the two fields below stay fixed for the whole drag.
    /// </summary>
    private bool _IsDragInitialized = false;
    /// <summary>
    /// True when the drag's X direction was negative on the first frame. The delta is then negated,
    /// so Direction.X -1 with DeltaSum 3 still gives delta.X 3, and the AABB anchor moves to the
    /// maximum side.
    /// </summary>
    private bool _IsDragInvertedX = false;
    private bool _IsDragInvertedY = false;
    
    /// <summary>
    /// Pre-drag snapshot of the entity, written by _UpdateActions while no drag runs. Every preview
    /// frame recomputes from these values rather than from the entity, so repeated frames never
    /// compound.
    /// </summary>
    private double _StartDimX = 1;
    private double _StartDimY = 1;
    private double _StartSkewAngle = 0;
    private double _StartSkewAngleY = 0;
    private double _StartScaleX = 1;
    private double _StartScaleY = 1;
    private bool _StartIsMirrored = false;
    private bool _StartIsFlippedY = false;
    private Pnt _StartPosition = default;
    private Quaternion _StartRotation = Quaternion.Identity;
    /// <summary>
    /// Skew-only start state: the world corners and their bounding box, taken on the first skew
    /// frame of a drag.
    /// </summary>
    private Bnd_Box _StartBox = default;
    private Pnt[]? _StartCorners = null;
    /// <summary>
    /// World axis-aligned box of the body's transformed shape. _UpdateActionsForAABB fills it, and
    /// AABB scale and move previews use it as their fixed reference.
    /// </summary>
    private double _StartAabbW, _StartAabbH;
    private Pnt _StartAabbMin, _StartAabbMax;
    
    // Track when actions are starting
    private bool _IsScaling = false;
    /// <summary>
    /// Each flag is set by its preview handler and cleared by its finished handler. While any of
    /// them is true, _UpdateActions returns at once, so a refresh during a drag cannot overwrite
    /// the _Start snapshot.
    /// </summary>
    private bool _IsMoving = false;
    private bool _IsRotating = false;
    private bool _IsSkewing = false;

    private double _CurrentSkewAngle = 0;
    private int _SkewHandleIndex = 0;
    /// <summary>
    /// Blue outline of the skewed quad, created on the first skew frame and removed by the skew
    /// finish handler or by OnToolsStop.
    /// </summary>
    private HintLine[]? _SkewObbLines;

    // Preview state — applied to model on action completion
    private Pnt[]? _PreviewCorners;
    /// <summary>
    /// Four lines tracing _PreviewCorners. _EnsurePreviewLines creates them on first use and
    /// _RemovePreviewLines drops them.
    /// </summary>
    private HintLine[]? _PreviewObbLines;
    /// <summary>
    /// Null means no pending change. Finish handlers write dimensions, skew and position to the
    /// entity only when this holds a value.
    /// </summary>
    private Pnt? _PreviewBodyPosition;
    private Quaternion? _PreviewBodyRotation;
    /// <summary>
    /// Width, height and skew angles in degrees derived for the pending change. They are meaningful
    /// only while _PreviewBodyPosition is set.
    /// </summary>
    private double _PreviewCodeWidth;
    private double _PreviewCodeHeight;
    private double _PreviewSkewAngle;
    private double _PreviewSkewAngleY;

    /// <summary>Ensures 4 solid-blue HintLine children exist for the schematic preview.</summary>
    private void _EnsurePreviewLines()
    {
        // Calling this again during the same drag reuses the existing lines instead of adding
        // more.
        if (_PreviewObbLines != null) return;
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

    /// <summary>Positions the 4 HintLines to trace a closed quad defined by the supplied world corners.</summary>
    private void _UpdatePreviewLines(Pnt[] corners)
    {
        if (_PreviewObbLines == null || corners == null) return;
        // Line i joins corner i to the next one, and i = 3 wraps to corner 0 to close the quad. At
        // least four corners are expected.
        for (int i = 0; i < 4; i++)
            _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
    }

    /// <summary>Removes and disposes all preview HintLine children.</summary>
    private void _RemovePreviewLines()
    {
        if (_PreviewObbLines != null)
        {
            foreach (var line in _PreviewObbLines)
                if (line != null) Remove(line);
            _PreviewObbLines = null;
        }
        // Clearing the corners as well means the next drag starts without a stale outline.
        _PreviewCorners = null;
    }

    #endregion

    protected override void OnStart()
    {
        // Opens the two property panels bound to the entity.
        CreatePanel<QrCodePropertyPanel>(Entity, 131072);
        CreatePanel<QrModulePropertyPanel>(Entity, 131073);
    }

    protected override void OnToolsStart()
    {
        // Subscribes first, then calls _ShowActions, which builds the gizmo and takes the first
        // snapshot.
        Shape.ShapeChanged += _Shape_ShapeChanged;
        _ShowActions();
    }

    protected override void OnToolsStop()
    {
        // Tears down in this order: HUD, preview outline, drag flags, skew outline, the gizmo's
        // ten event subscriptions (the same set _ShowActions adds), stopping the gizmo, and
        // finally the shape-change subscription. Resetting the flags matters because an
        // interrupted drag would otherwise leave _UpdateActions blocked in the next session.
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        _RemovePreviewLines();
        _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
        if (_SkewObbLines != null)
        {
            foreach (var line in _SkewObbLines)
                if (line != null) Remove(line);
            _SkewObbLines = null;
        }

        if (_ScaleAction is not null)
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

    private void _Shape_ShapeChanged(Shape shape)
    {
        // The handler receives a Shape and compares it by reference to the entity, so changes to
        // any other shape are ignored.
        if (ReferenceEquals(shape, this.Entity))
            _UpdateActions();
    }

    private void _ShowActions()
    {
        // Without a body there is nothing to fit a box around, so all actions stop and the
        // reference is dropped. A later call then builds a new gizmo.
        if (Entity?.Body is null)
        {
            StopAllActions();
            _ScaleAction = null;
            return;
        }

        // The gizmo and its subscriptions are created only once. Later calls go straight to
        // _UpdateActions to refit the existing box.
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
            _UpdateHintMessage();
            StartAction(_ScaleAction);
        }
        _UpdateActions();
    }

    private Pnt[] _GetLocalCorners()
    {
        // Reads the current entity values, so the result changes as soon as the entity is edited.
        // Drag code uses _GetStartLocalCorners instead.
        Entity.GetDimensions(out double w, out double h);
        return _GetLocalCorners(w, h, Entity.SkewAngle, Entity.SkewAngleY, Entity.ScaleX, Entity.ScaleY, Entity.IsMirrored, Entity.IsFlippedY);
    }

    private Pnt[] _GetLocalCorners(double width, double height, double skewX, double skewY, double scaleX, double scaleY, bool isMirrored, bool isFlippedY)
    {
        // Builds the code's outline in the body's local frame. It starts from a width x height
        // rectangle centered on the origin, then applies an affine map that keeps corner 0 at
        // (-w/2, -h/2) and sends offsets dx, dy to (sx*dx + tanX*dy, tanY*dx + sy*dy). Corners
        // come back as 0 bottom-left, 1 bottom-right, 2 top-right, 3 top-left before any mirror.
        // Example: width 10, height 4, skewX 45° and scales 1 give (-5,-2), (5,-2), (9,2), (-1,2).
        double hW = width / 2.0;
        double hH = height / 2.0;
        
        double tanSkewX = Math.Tan(TELVIBEX.Common.DoubleExtensions.ToRad(skewX));
        double tanSkewY = Math.Tan(TELVIBEX.Common.DoubleExtensions.ToRad(skewY));
        
        // A mirror or flip negates the factor. Example: with scale 1, corner 1 of a 10-wide
        // mirrored code lands at x -15, left of corner 0.
        double finalScaleX = scaleX * (isMirrored ? -1 : 1);
        double finalScaleY = scaleY * (isFlippedY ? -1 : 1);
        
        Pnt2d[] raw = [
            new Pnt2d(-hW, -hH),
            new Pnt2d( hW, -hH),
            new Pnt2d( hW,  hH),
            new Pnt2d(-hW,  hH)
        ];
        // Corner 0 is the fixed point of the map. _ApplySkewTransform and _ProcessAABBScale rely
        // on this to recover the body position from corner 0.
        var anchor = raw[0];
        Pnt Transform(Pnt2d pt)
        {
            double dx = pt.X - anchor.X;
            double dy = pt.Y - anchor.Y;
            return new Pnt(
                anchor.X + finalScaleX * dx + tanSkewX*dy,
                anchor.Y + tanSkewY    * dx + finalScaleY*dy,
                0.0);
        }
        return new[] { Transform(raw[0]), Transform(raw[1]), Transform(raw[2]), Transform(raw[3]) };
    }

    private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode args)
    {
        // Switching mode or box type changes which box the gizmo needs and which hint applies, so
        // both are rebuilt and the view is redrawn.
        _UpdateActions();
        _UpdateHintMessage();
        WorkspaceController.Invalidate();
    }

    private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType args)
    {
        _UpdateActions();
        _UpdateHintMessage();
        WorkspaceController.Invalidate();
    }

    private void _UpdateActions()
    {
        // Takes the pre-drag snapshot and fits the gizmo to the current mode. Rotate mode uses the
        // world axis-aligned box of the transformed corners, with no transformation or skew,
        // centered for rotation. Other modes use the AABB or OBB fit. It also clears
        // _IsDragInitialized so the next drag captures its own direction signs.
        if (_ScaleAction is null) return;
        // The snapshot must stay fixed while a drag runs. This is why each finish handler clears
        // its flag before calling this method.
        if (_IsScaling || _IsMoving || _IsRotating || _IsSkewing) return;

        Entity.GetDimensions(out _StartDimX, out _StartDimY);
        _StartSkewAngle = Entity.SkewAngle;
        _StartSkewAngleY = Entity.SkewAngleY;
        _StartScaleX = Entity.ScaleX;
        _StartScaleY = Entity.ScaleY;
        _StartIsMirrored = Entity.IsMirrored;
        _StartIsFlippedY = Entity.IsFlippedY;
        _StartPosition = Entity.Body.Position;
        _StartRotation = Entity.Body.Rotation;
        _IsDragInitialized = false;

        if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
        {
            var trsf = Entity.Body.GetTransformation();
            var localCorners = _GetLocalCorners();
            var box = new Bnd_Box();
            foreach (var c in localCorners)
            {
                box.Add(c.Transformed(trsf));
            }
            
            // A void box leaves the gizmo's previous box and center in place.
            if (!box.IsVoid())
            {
                _ScaleAction.Box = box;
                _ScaleAction.Transformation = default;
                _ScaleAction.SkewX = 0;
                _ScaleAction.SkewY = 0;

                var min = box.CornerMin();
                var max = box.CornerMax();
                // Only the planar center is used; Z is set to 0.
                _ScaleAction.RotationCenter = new Pnt((min.X + max.X)/2.0, (min.Y + max.Y)/2.0, 0);
           }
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

    private void _UpdateActionsForOBB()
    {
        // Fits the gizmo to the code's own parallelogram. Corner 0 becomes the box origin and edge
        // 0->1 is turned onto +X: its length gives the width, the perpendicular part of edge 0->3
        // gives the height, and the rest of that edge gives the shear. Example: width 10, height 4
        // and skewX 45° give edges (10,0) and (4,4), so angle 0, a 10 x 4 box and SkewX atan(4/4)
        // = π/4.
        var localCorners = _GetLocalCorners();
        var v1 = localCorners[0];
        var v2 = localCorners[1];
        var v4 = localCorners[3];
        var p1 = new Vec(v1, v2);
        var p2 = new Vec(v1, v4);
        double angle = Math.Atan2(p1.Y, p1.X);
        var rotP1 = p1.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
        var rotP2 = p2.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
        double w = rotP1.X;
        double yLocal = rotP2.Y;
        double uLocal = rotP2.X;
        // A negative perpendicular height means edge 0->3 points below the width edge, as with a
        // flipped code. The height is made positive and a mirror across the ZOX plane is added to
        // the frame instead.
        bool isYNegative = yLocal < 0;
        if (isYNegative) yLocal = -yLocal;
        // The 0.001 floor keeps the box, and the shear division below, away from zero width or
        // height.
        double boxW = Math.Max(w, 0.001);
        double boxH = Math.Max(yLocal, 0.001);
        _ScaleAction!.Box = new Bnd_Box(Pnt.Origin, new Pnt(boxW, boxH, 0.1));
        double skewX = uLocal / boxH;
        // The frame combines the optional mirror, the rotation by angle about Z and the move to
        // corner 0. The body transform is applied on top because these corners are body-local.
        Trsf localToGlobal = default;
        if (isYNegative)
        {
            localToGlobal.SetMirror(Ax2.ZOX);
        }
        Trsf rotationTrsf = default;
        rotationTrsf.SetRotation(Ax1.OZ, angle);
        localToGlobal = rotationTrsf.Multiplied(localToGlobal);
        Trsf translationTrsf = default;
        translationTrsf.SetTranslation(v1.ToVec());
        localToGlobal = translationTrsf.Multiplied(localToGlobal);
        var bodyTrsf = Entity.Body.GetTransformation();
        _ScaleAction.Transformation = bodyTrsf.Multiplied(localToGlobal);
        _ScaleAction.SkewX = Math.Atan(skewX);
        _ScaleAction.SkewY = 0;
    }

    private void _UpdateActionsForAABB()
    {
        // Fits the gizmo to the world axis-aligned box of the body's transformed shape and stores
        // that box as the reference for AABB scale and move. With no shape, the action is switched
        // to OBB and fitted that way. With a void box, the method returns and the gizmo is left as
        // it was.
        var shape = Entity.Body.GetTransformedBRep(false);
        if (shape == null || shape.IsNull())
        {
            _ScaleAction!.BoxType = BoxScaleLiveAction.BoundingBoxType.OBB;
            _UpdateActionsForOBB();
            return;
        }
        var bbox = new Bnd_Box();
        TELVIBEX.Occt.BRepBndLib.Add(shape, bbox);

        if (bbox.IsVoid()) return;
        double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
        bbox.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);

        _StartAabbMin = new Pnt(minX, minY, minZ);
        _StartAabbMax = new Pnt(maxX, maxY, maxZ);
        _StartAabbW = maxX - minX;
        _StartAabbH = maxY - minY;

        // The gizmo box starts at the origin with zero depth and is placed at the box minimum by a
        // pure translation. The AABB previews move that translation during a drag.
        _ScaleAction!.Box = new Bnd_Box(Pnt.Origin, new Pnt(_StartAabbW, _StartAabbH, 0));
        _ScaleAction.SkewX = 0;
        _ScaleAction.SkewY = 0;
        _ScaleAction.Transformation = new Trsf(_StartAabbMin.ToVec());
    }

    private void _UpdateHintMessage()
    {
        if (_ScaleAction == null) return;

        // Rotate mode has its own hint; otherwise the hint follows the box type.
        if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
        {
            SetHintMessage(Strings.Hint_Rotate_Black_Tilt);
        }
        else
        {
            if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                SetHintMessage(Strings.Hint_AABB_Scale_Green);
            }
            else
            {
                SetHintMessage(Strings.Hint_OBB_Scale_Red);
            }
        }
    }

    private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
    {
        // Set before any work so that refreshes triggered during the drag cannot take a new
        // snapshot.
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

    // Local corners of the shape computed directly from pre-drag dimensions and skew/scale — no
    // Entity.Body mutation, so it is safe to call every frame during a drag without risk of
    // accumulating per-frame rounding errors.
    private Pnt[] _GetStartLocalCorners()
    {
        return _GetLocalCorners(_StartDimX, _StartDimY, _StartSkewAngle, _StartSkewAngleY, _StartScaleX, _StartScaleY, _StartIsMirrored, _StartIsFlippedY);
    }

    private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
    {
        // Scales the code along its own edges. Start corners are re-derived each frame, and the
        // drag becomes width and height changes. The corners are rescaled around an anchor in edge
        // coordinates and taken to world space with the start pose. _ApplySkewTransform then
        // derives the pending dimensions, skew and position from them, so the entity is read only
        // through the snapshot.
        SetHintMessage(Strings.Hint_OBB_Mode_Snap);

        var localCorners = _GetStartLocalCorners();
        var v1 = localCorners[0];
        var v2 = localCorners[1];
        var v4 = localCorners[3];

        var p1 = new Vec(v1, v2);
        var p2 = new Vec(v1, v4);

        double wStart = p1.Magnitude();
        // The height is the parallelogram's area divided by its base, that is the distance between
        // the width edges, not the slanted edge length. Example: edges (10,0) and (4,4) give 40 /
        // 10 = 4.
        double hStart = Math.Abs(p1.X * p2.Y - p1.Y * p2.X) / wStart;

        // Signs are captured once per drag; _UpdateActions resets the flag after the drag
        // finishes.
        if (!_IsDragInitialized)
        {
            _IsDragInvertedX = args.Direction.X < 0;
            _IsDragInvertedY = args.Direction.Y < 0;
            _IsDragInitialized = true;
        }

        // Multiplying by the direction and then by the captured sign gives a delta that is
        // positive when the box grows along the dragged axis. An axis with Direction 0 gets a
        // delta of 0.
        var delta = new XY(args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1), args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));

        bool shift = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
        // With Shift the anchor is the center, so the size change is doubled to twice the drag.
        if (shift)
        {
            delta.Multiply(2.0);
        }

        // Ctrl snaps the resulting size, not the delta, to the grid. Example: wStart 10, delta 3.4
        // and grid step 2 give 13.4, rounded to 14, so delta becomes 4. This runs after Shift
        // doubles the delta.
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            if (delta.X != 0)
            {
                double targetWidth = wStart + delta.X;
                targetWidth = Maths.RoundToNearest(targetWidth, WorkspaceController.Workspace.GridStep);
                delta.X = targetWidth - wStart;
            }
            if (delta.Y != 0)
            {
                double targetHeight = hStart + delta.Y;
                targetHeight = Maths.RoundToNearest(targetHeight, WorkspaceController.Workspace.GridStep);
                delta.Y = targetHeight - hStart;
            }
        }

        double newWidth = wStart + delta.X;
        double newHeight = hStart + delta.Y;

        // Sizes near zero are pushed out to ±0.001 with their sign kept, and an exact 0 (whose
        // sign is 0) becomes 0.001. Negative sizes remain and flip the code. Example: newWidth
        // -0.0004 becomes -0.001.
        if (Math.Abs(newWidth) < 0.001) newWidth = 0.001 * Math.Sign(newWidth);
        if (Math.Abs(newHeight) < 0.001) newHeight = 0.001 * Math.Sign(newHeight);
        if (newWidth == 0) newWidth = 0.001;
        if (newHeight == 0) newHeight = 0.001;

        // Ratios to the start size. A negative ratio mirrors the corners across the anchor.
        double localScaleX = newWidth / wStart;
        double localScaleY = newHeight / hStart;

        // Shift anchors around the center; otherwise the edge opposite the drag stays fixed.
        double anchorFromU = 0.0;
        double anchorFromV = 0.0;
        if (shift)
        {
            anchorFromU = 0.5;
            anchorFromV = 0.5;
        }
        else
        {
            // Anchor fractions are measured along the edge vectors from corner 0. A drag toward +X
            // keeps fraction 0, the corner 0 side, fixed. A drag toward -X keeps fraction 1, the
            // far side, fixed. A zero direction component centers the anchor on that axis.
            if (args.Direction.X > 0) anchorFromU = 0.0;
            else if (args.Direction.X < 0) anchorFromU = 1.0;
            else anchorFromU = 0.5;

            if (args.Direction.Y > 0) anchorFromV = 0.0;
            else if (args.Direction.Y < 0) anchorFromV = 1.0;
            else anchorFromV = 0.5;
        }

        var vecU = new Vec(v1, v2);
        var vecV = new Vec(v1, v4);
        // The signed area of the edge pair, used as the denominator when solving for edge
        // coordinates.
        double det = vecU.X * vecV.Y - vecU.Y * vecV.X;

        var anchorPnt = v1.Translated(vecU.Multiplied(anchorFromU).Added(vecV.Multiplied(anchorFromV)));

        var newLocalCorners = new Pnt[4];
        // Collinear edges cannot be solved for coordinates, so the corners are rescaled in an
        // orthonormal frame built from the width edge and its left-hand perpendicular.
        if (Math.Abs(det) < 1e-10)
        {
            var uNorm = vecU.Normalized();
            var vNorm = new Vec(-uNorm.Y, uNorm.X, 0);
            for (int i = 0; i < 4; i++)
            {
                var dRel = new Vec(anchorPnt, localCorners[i]);
                double uScale = dRel.Dot(uNorm) * localScaleX;
                double vScale = dRel.Dot(vNorm) * localScaleY;
                newLocalCorners[i] = anchorPnt.Translated(uNorm.Multiplied(uScale).Added(vNorm.Multiplied(vScale)));
            }
        }
        else
        {
            for (int i = 0; i < 4; i++)
            {
                var dRel = new Vec(anchorPnt, localCorners[i]);
                // Cramer's rule writes dRel as uDist*vecU + vDist*vecV. Scaling those coefficients
                // stretches along the slanted edges and keeps the shear. Example: with the anchor
                // at corner 0, corner 1 gives uDist 1 and vDist 0, so it moves to anchor +
                // vecU*localScaleX.
                double uDist = (dRel.X * vecV.Y - dRel.Y * vecV.X) / det;
                double vDist = (vecU.X * dRel.Y - vecU.Y * dRel.X) / det;
                var pos = vecU.Multiplied(uDist * localScaleX).Added(vecV.Multiplied(vDist * localScaleY));
                newLocalCorners[i] = anchorPnt.Translated(pos);
            }
        }

        // Corner positions are shape-local. Use the pre-drag rotation throughout; the body rotation
        // is not modified until the drag finishes, ensuring a stable preview transform every frame.
        var localToWorld = new Trsf(_StartRotation, _StartPosition.ToVec());
        var worldCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            worldCorners[i] = newLocalCorners[i].Transformed(localToWorld);
        }

        // Sets _PreviewCorners, the pending pose values and the outline from these world corners.
        _ApplySkewTransform(worldCorners, isPreview: true);

        _UpdateActionsForOBBWithPreviewCorners(_PreviewCorners ?? worldCorners);
        // Sizes are shown as magnitudes, so a flipped size reads as positive.
        _UpdateHudForOBB(Math.Abs(_PreviewCodeWidth), Math.Abs(_PreviewCodeHeight));
    }

    // Updates the ScaleAction bounding box and gizmo position using preview corners directly —
    // avoids calling _UpdateActionsForOBB (which reads Entity.Body) during a drag.
    private void _UpdateActionsForOBBWithPreviewCorners(Pnt[] worldCorners)
    {
        var v1 = worldCorners[0];
        var v2 = worldCorners[1];
        var v4 = worldCorners[3];
        var p1 = new Vec(v1, v2);
        var p2 = new Vec(v1, v4);
        double angle = Math.Atan2(p1.Y, p1.X);
        var rotP1 = p1.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
        var rotP2 = p2.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
        double w = rotP1.X;
        double yLocal = rotP2.Y;
        double uLocal = rotP2.X;
        bool isYNegative = yLocal < 0;
        if (isYNegative) yLocal = -yLocal;
        double boxW = Math.Max(w, 0.001);
        double boxH = Math.Max(yLocal, 0.001);
        _ScaleAction!.Box = new Bnd_Box(Pnt.Origin, new Pnt(boxW, boxH, 0.1));
        double skewX = uLocal / boxH;
        Trsf localToGlobal = default;
        if (isYNegative)
        {
            localToGlobal.SetMirror(Ax2.ZOX);
        }
        Trsf rotationTrsf = default;
        rotationTrsf.SetRotation(Ax1.OZ, angle);
        localToGlobal = rotationTrsf.Multiplied(localToGlobal);
        Trsf translationTrsf = default;
        translationTrsf.SetTranslation(v1.ToVec());
        localToGlobal = translationTrsf.Multiplied(localToGlobal);
        // The corners are already in world space, so unlike _UpdateActionsForOBB no body transform
        // is added to the frame.
        _ScaleAction.Transformation = localToGlobal;
        _ScaleAction.SkewX = Math.Atan(skewX);
        _ScaleAction.SkewY = 0;
    }

    private void _UpdateHudForOBB(double w, double h)
    {
        // Creates the slot-0 label on first use within a drag; later calls only update its text.
        if (_HudElements[0] is null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]);
        }
        _HudElements[0]!.SetValue($"Width: {w:F2}, Height: {h:F2}");
    }

    private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
    {
        // Scales the code's world axis-aligned box about a world anchor and converts the result
        // back into width, height, skew and body position. Because the scale acts on world X and
        // Y, a rotated code under non-uniform scale ends up with non-perpendicular axes, and this
        // appears as skew in the pending values. The gizmo and blue outline show the scaled box
        // itself.
        SetHintMessage(Strings.Hint_AABB_Mode_Flip);

        if (!_IsDragInitialized)
        {
            _IsDragInvertedX = args.Direction.X < 0;
            _IsDragInvertedY = args.Direction.Y < 0;
            _IsDragInitialized = true;
        }

        var delta = new XY(args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1), args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));
        bool shift = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
        if (shift)
        {
            delta.Multiply(2.0);
        }

        double cw = _StartAabbW;
        double ch = _StartAabbH;

        double newWidth = cw + delta.X;
        double newHeight = ch + delta.Y;

        double scaleX = newWidth / cw;
        double scaleY = newHeight / ch;

        // Unlike the OBB path, the clamp applies to the scale ratio rather than the size. A ratio
        // of exactly 0 becomes 0.001.
        if (Math.Abs(scaleX) < 0.001) scaleX = 0.001 * Math.Sign(scaleX);
        if (Math.Abs(scaleY) < 0.001) scaleY = 0.001 * Math.Sign(scaleY);
        if (scaleX == 0) scaleX = 0.001;
        if (scaleY == 0) scaleY = 0.001;

        // A drag that started toward negative X keeps the box maximum fixed; otherwise the minimum
        // stays fixed. Shift overrides both with the box center.
        double anchorX = _IsDragInvertedX ? _StartAabbMax.X : _StartAabbMin.X;
        double anchorY = _IsDragInvertedY ? _StartAabbMax.Y : _StartAabbMin.Y;
        if (shift)
        {
            anchorX = (_StartAabbMin.X + _StartAabbMax.X) / 2;
            anchorY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2;
        }

        double hW = _StartDimX / 2.0;
        double hH = _StartDimY / 2.0;
        double tanSkewX = Math.Tan(TELVIBEX.Common.DoubleExtensions.ToRad(_StartSkewAngle));
        double tanSkewY = Math.Tan(TELVIBEX.Common.DoubleExtensions.ToRad(_StartSkewAngleY));

        // Tracks the center and the ends of the half-width and half-height axes, skewed as in the
        // model, then places them in world space with the start pose. Corner 0, which skew leaves
        // in place, sets the new body position.
        var pCenter = new Pnt(0, 0, 0);
        var pRight  = new Pnt(hW + 0*tanSkewX, 0 + hW*tanSkewY, 0);
        var pTop    = new Pnt(0 + hH*tanSkewX, hH + 0*tanSkewY, 0);
        var pCorner0 = new Pnt(-hW, -hH, 0);

        // Applies the start rotation and position, taking the four local points into world space.
        var unskew = new Trsf(_StartRotation, _StartPosition.ToVec());
        pCenter.Transform(unskew);
        pRight.Transform(unskew);
        pTop.Transform(unskew);
        pCorner0.Transform(unskew);

        // Scales a point's world X and Y about the anchor by the two ratios; Z is left as it is.
        void CalculateManually(ref Pnt p)
        {
            p.X = anchorX + (p.X - anchorX) * scaleX;
            p.Y = anchorY + (p.Y - anchorY) * scaleY;
        }
        
        // Example with no rotation or skew, width 10 and height 4 at the origin, and a +X drag of
        // 3: scaleX 1.3 about anchor x -5 moves the center to 1.5 and the right point to 8.
        CalculateManually(ref pCenter);
        CalculateManually(ref pRight);
        CalculateManually(ref pTop);

        CalculateManually(ref pCorner0);
        
        // Axis vectors from the scaled center. After unrotation, their X and Y parts give the
        // half-sizes along local X and Y and the shear.
        var vecU = new Vec(pCenter, pRight);
        var vecV = new Vec(pCenter, pTop);
        
        // Unconditionally unrotate during drag.
        var unrotateTrsf = new Trsf(Entity.Body.Rotation, Vec.Zero).Inverted();

        // The body rotation still equals the start rotation here, because the body is not changed
        // until the drag finishes.
        vecU.Transform(unrotateTrsf);
        vecV.Transform(unrotateTrsf);

        // skewSignX is the vertical rise per unit width and becomes SkewAngleY; skewSignY below
        // becomes SkewAngle. A near-zero half-size gives a skew of 0.
        double uDist = vecU.X; 
        double smallLen = vecU.Y;
        double skewSignX = smallLen / (Math.Abs(uDist) > 1e-9 ? uDist : 1.0);
        if (Math.Abs(uDist) < 1e-9) skewSignX = 0;

        double vDist = vecV.Y;
        double vSmallLen = vecV.X;
        double skewSignY = vSmallLen / (Math.Abs(vDist) > 1e-9 ? vDist : 1.0);
        if (Math.Abs(vDist) < 1e-9) skewSignY = 0;

        // Full sizes are twice the half-axis lengths.
        _PreviewCodeWidth = uDist * 2.0;
        _PreviewSkewAngleY = TELVIBEX.Common.DoubleExtensions.ToDeg(Math.Atan(skewSignX));
        
        _PreviewCodeHeight = vDist * 2.0;
        // Body position is corner 0 plus the rotated half-size vector, the inverse of how
        // _GetLocalCorners places corner 0. Continuing the example: uDist 6.5 and corner 0 at
        // (-5,-2) give (1.5, 0), the center of the new span from -5 to 8.
        _PreviewBodyPosition = pCorner0.Translated(new Vec(uDist, vDist, 0).Transformed(new Trsf(Entity.Body.Rotation, Vec.Zero)));
        _PreviewSkewAngle = TELVIBEX.Common.DoubleExtensions.ToDeg(Math.Atan(skewSignY));

        // The preview rectangle is built outward from the anchor. Each inversion case puts the
        // anchor at a different corner, and Shift centers it.
        bool invX = _IsDragInvertedX;
        bool invY = _IsDragInvertedY;

        var pW1 = new Pnt[4];

        if (shift)
        {
            pW1[0] = new Pnt(anchorX - newWidth / 2, anchorY - newHeight / 2, 0);
            pW1[1] = new Pnt(anchorX + newWidth / 2, anchorY - newHeight / 2, 0);
            pW1[2] = new Pnt(anchorX + newWidth / 2, anchorY + newHeight / 2, 0);
            pW1[3] = new Pnt(anchorX - newWidth / 2, anchorY + newHeight / 2, 0);
        }
        else if (!invX && !invY)
        {
            pW1[0] = new Pnt(anchorX, anchorY, 0);
            pW1[1] = new Pnt(anchorX + newWidth, anchorY, 0);
            pW1[2] = new Pnt(anchorX + newWidth, anchorY + newHeight, 0);
            pW1[3] = new Pnt(anchorX, anchorY + newHeight, 0);
        }
        else if (invX && !invY)
        {
            pW1[0] = new Pnt(anchorX - newWidth, anchorY, 0);
            pW1[1] = new Pnt(anchorX, anchorY, 0);
            pW1[2] = new Pnt(anchorX, anchorY + newHeight, 0);
            pW1[3] = new Pnt(anchorX - newWidth, anchorY + newHeight, 0);
        }
        else if (!invX && invY)
        {
            pW1[0] = new Pnt(anchorX, anchorY - newHeight, 0);
            pW1[1] = new Pnt(anchorX + newWidth, anchorY - newHeight, 0);
            pW1[2] = new Pnt(anchorX + newWidth, anchorY, 0);
            pW1[3] = new Pnt(anchorX, anchorY, 0);
        }
        else
        {
            pW1[0] = new Pnt(anchorX - newWidth, anchorY - newHeight, 0);
            pW1[1] = new Pnt(anchorX, anchorY - newHeight, 0);
            pW1[2] = new Pnt(anchorX, anchorY, 0);
            pW1[3] = new Pnt(anchorX - newWidth, anchorY, 0);
        }

        // pW1 is already in CCW order — store directly as preview.
        _PreviewCorners = pW1;
        _EnsurePreviewLines();
        _UpdatePreviewLines(pW1);

        // The gizmo box is placed by its minimum corner. An inverted or centered drag moves the
        // minimum back by the delta, halved with Shift where the delta was doubled. A negative
        // size shifts it by that size so the box keeps a positive extent. Example: invX with
        // delta.X 3 moves the minimum 3 to the left while the width grows by 3, so the maximum
        // stays fixed.
        Vec translationDelta = default;
        if (delta.X != 0 && (invX || shift)) translationDelta.X -= delta.X;
        if (delta.Y != 0 && (invY || shift)) translationDelta.Y -= delta.Y;
        if (shift) translationDelta.Scale(0.5);

        double boxW = Math.Max(Math.Abs(newWidth), 0.001);
        double boxH = Math.Max(Math.Abs(newHeight), 0.001);

        // AABB preview is axis-aligned so no unrotation is needed here.
        var newPos = _StartAabbMin.Translated(translationDelta);
        if (newWidth < 0) newPos.X += newWidth;
        if (newHeight < 0) newPos.Y += newHeight;

        _ScaleAction!.Box = new Bnd_Box(Pnt.Origin, new Pnt(boxW, boxH, 0));
        _ScaleAction.SetTransformationDuringDrag(new Trsf(newPos.ToVec()));

        if (_HudElements[0] is null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]);
        }
        // Shows the scale ratios, not the sizes.
        _HudElements[0]!.SetValue($"Scale: {scaleX:F2} x {scaleY:F2}");
    }

    private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
    {
        // Writes the pending position, size and skew to the entity, drops the preview, commits
        // only when the total drag differs from zero, and clears the HUD and hint. The flag is
        // cleared first so the closing _UpdateActions can take a fresh snapshot from the edited
        // entity.
        _IsScaling = false;
        // Apply preview to model.
        if (_PreviewBodyPosition != null)
        {
            Entity.Body.Position = _PreviewBodyPosition.Value;
            Entity.SetDimensions(_PreviewCodeWidth, _PreviewCodeHeight);
            Entity.SkewAngle = _PreviewSkewAngle;
            Entity.SkewAngleY = _PreviewSkewAngleY;
        }
        _RemovePreviewLines();
        _PreviewBodyPosition = null;
        if (!args.DeltaSum.IsEqual(0, double.Epsilon))
        {
            CommitChanges();
        }
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();
        _UpdateActions();
    }

    private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
    {
        // Moves the start position by the drag delta and outlines the start corners at that
        // position using the body rotation. In AABB mode the gizmo follows by translating the AABB
        // minimum; in OBB mode it is refitted as an oriented box.
        _IsMoving = true;
        SetHintMessage(Strings.Hint_DragInsideBBox_Move);
        var delta = args.DeltaSum;

        // Snaps the resulting position, not the delta. Example: start X 1.2, delta 3.0 and grid
        // step 1 give 4.2, rounded to 4, so delta.X becomes 2.8.
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            double targetX = _StartPosition.X + delta.X;
            targetX = Maths.RoundToNearest(targetX, WorkspaceController.Workspace.GridStep);
            double targetY = _StartPosition.Y + delta.Y;
            targetY = Maths.RoundToNearest(targetY, WorkspaceController.Workspace.GridStep);
            delta = new Vec(targetX - _StartPosition.X, targetY - _StartPosition.Y, 0);
        }

        // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
        var worldDelta = delta;
        _PreviewBodyPosition = _StartPosition.Translated(worldDelta);
        var localCorners = _GetStartLocalCorners();
        // The body rotation has not changed during the drag, so it matches the start rotation.
        var bodyTrsf = new Trsf(Entity.Body.Rotation);
        bodyTrsf.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());
        var newWorldCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
            newWorldCorners[i] = localCorners[i].Transformed(bodyTrsf);
        _PreviewCorners = newWorldCorners;
        _EnsurePreviewLines();
        _UpdatePreviewLines(newWorldCorners);
        if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
        {
            var pos = _StartAabbMin.Translated(worldDelta);
            _ScaleAction.SetTransformationDuringDrag(new Trsf(pos.ToVec()));
        }
        else
        {
            _UpdateActionsForOBBWithPreview();
        }
    }

    private void _UpdateActionsForOBBWithPreview()
    {
        // Same oriented fit as _UpdateActionsForOBB, but built from the start corners and placed
        // with the body rotation at _PreviewBodyPosition, which must already be set. The result
        // goes to SetBoxStateDuringDrag in one call.
        var localCorners = _GetStartLocalCorners();
        var v1 = localCorners[0];
        var v2 = localCorners[1];
        var v4 = localCorners[3];
        var p1 = new Vec(v1, v2);
        var p2 = new Vec(v1, v4);
        double angle = Math.Atan2(p1.Y, p1.X);
        var rotP1 = p1.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
        var rotP2 = p2.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
        double w = rotP1.X;
        double yLocal = rotP2.Y;
        double uLocal = rotP2.X;
        bool isYNegative = yLocal < 0;
        if (isYNegative) yLocal = -yLocal;
        double boxW = Math.Max(w, 0.001);
        double boxH = Math.Max(yLocal, 0.001);
        var gizmoBox = new Bnd_Box(Pnt.Origin, new Pnt(boxW, boxH, 0.1));
        double skewX = uLocal / boxH;
        Trsf localToGlobal = default;
        if (isYNegative)
        {
            localToGlobal.SetMirror(Ax2.ZOX);
        }
        Trsf rotationTrsf = default;
        rotationTrsf.SetRotation(Ax1.OZ, angle);
        localToGlobal = rotationTrsf.Multiplied(localToGlobal);
        Trsf translationTrsf = default;
        translationTrsf.SetTranslation(v1.ToVec());
        localToGlobal = translationTrsf.Multiplied(localToGlobal);
        var previewSkewAngle = Math.Atan(skewX);
        var previewSkewAngleY = 0.0;
        var previewRotation = new Trsf(Entity.Body.Rotation);
        previewRotation.SetTranslationPart(_PreviewBodyPosition!.Value.ToVec());
        _ScaleAction!.SetBoxStateDuringDrag(gizmoBox, previewRotation.Multiplied(localToGlobal), previewSkewAngle, previewSkewAngleY);
    }

    private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
    {
        // A move changes only the position. A commit happens only when the accumulated vector
        // differs from zero by more than 1e-10.
        _IsMoving = false;
        // Apply preview to model.
        if (_PreviewBodyPosition != null)
            Entity.Body.Position = _PreviewBodyPosition.Value;
        _RemovePreviewLines();
        _PreviewBodyPosition = null;
        if (!args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
        {
            CommitChanges();
        }
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();
        _UpdateActions();
    }
private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        // Turns the start position about the rotation center by the drag angle in radians and puts
        // the same Z rotation in front of the start rotation, so the code orbits the center and
        // spins by the same amount. Shift snaps to 15° steps (π/12). Example: 0.3 rad snaps to
        // 0.2618 rad, shown as 15.0°.
        if (!_IsRotating) _IsRotating = true;

        double angle = args.DeltaSum;

        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
        {
            double step = System.Math.PI / 12.0;
            angle = System.Math.Round(angle / step) * step;
        }

        var center = args.RotationCenter;
        Trsf trsf = default;
        trsf.SetRotation(new Ax1(center, Dir.DZ), angle);

        var newPos = _StartPosition.Transformed(trsf);
        var rotQ = new Quaternion(Dir.DZ.ToVec(), angle);
        var newBodyRot = rotQ.Multiplied(_StartRotation);
        _PreviewBodyPosition = newPos;
        _PreviewBodyRotation = newBodyRot;

        // Compute preview corners from cached raw-shape local corners — no body mutation needed.
        var bodyTrsf = Entity.Body.GetTransformation();
        var localCorners = _GetLocalCorners();
        var newBoxCorners = new Pnt[4];
        var previewBox = new Bnd_Box();
        for (int i = 0; i < 4; i++)
        {
            var cornerInShape = localCorners[i].Transformed(bodyTrsf);
            newBoxCorners[i] = cornerInShape.Transformed(trsf);
            previewBox.Add(newBoxCorners[i]);
        }
        _PreviewCorners = newBoxCorners;
        _EnsurePreviewLines();
        _UpdatePreviewLines(newBoxCorners);

        if (_HudElements[0] is null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]);
        }
        _HudElements[0]!.SetValue($"Rotation: {angle * 180.0 / System.Math.PI:F1}°");
    }

    private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        // Writes the pending position and rotation; each is applied only when it is set.
        _IsRotating = false;
        // Apply preview to model.
        if (_PreviewBodyPosition != null)
            Entity.Body.Position = _PreviewBodyPosition.Value;
        if (_PreviewBodyRotation != null)
            Entity.Body.Rotation = _PreviewBodyRotation.Value;
        _RemovePreviewLines();
        _PreviewBodyPosition = null;
        _PreviewBodyRotation = null;
        if (!args.DeltaSum.IsEqual(0, 1e-10))
        {
            CommitChanges();
        }
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();
        _UpdateActions();
    }private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        // The first skew frame captures the handle, the world start corners (from the snapshot and
        // the current body transform) and their bounding box, and creates the skew outline. Later
        // frames reuse these, so the skew is always measured from the same start.
        if (!_IsSkewing)
        {
            _IsSkewing = true;
            _SkewHandleIndex = args.HandleIndex;
            var trsf = Entity.Body.GetTransformation();
            var localCorners = _GetLocalCorners(_StartDimX, _StartDimY, _StartSkewAngle, _StartSkewAngleY, _StartScaleX, _StartScaleY, _StartIsMirrored, _StartIsFlippedY);
            _StartCorners = new Pnt[4];
            _StartBox = new Bnd_Box();
            for (int i = 0; i < 4; i++)
            {
                _StartCorners[i] = localCorners[i].Transformed(trsf);
                _StartBox.Add(_StartCorners[i]);
            }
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

        SetHintMessage(Strings.Hint_DragMidpoints_Skew);

        double angle = args.DeltaSum;

        // Snaps to 5° steps (π/36). Example: 0.1 rad snaps to 0.0873 rad, shown as 5.0°.
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
        {
            double step = System.Math.PI / 36.0;
            angle = System.Math.Round(angle / step) * step;
        }

        if (args.HandleIndex == 5 || args.HandleIndex == 6)
        {
            angle = -angle;
        }

        _CurrentSkewAngle = angle;

        var pMin = _StartBox.CornerMin();
        var pMax = _StartBox.CornerMax();
        double tan = Math.Tan(angle);

        var skewedCorners = new Pnt[4];

        for (int i = 0; i < 4; i++)
        {
            var p = _StartCorners![i];
            double newX = p.X;
            double newY = p.Y;

            // Each handle shears around one fixed edge of the start box. Handle 4 shifts X by the
            // distance below the top, 5 shifts Y by the distance left of the right side, 6 shifts
            // X by the distance above the bottom, and 7 shifts Y by the distance right of the left
            // side. Other handle values leave the corners unchanged. Example: handle 4 with tan
            // 0.5 moves a corner 4 below the top by 2 in X.
            switch (args.HandleIndex)
            {
                case 4: 
                    newX = p.X + (pMax.Y - p.Y) * tan;
                    break;
                case 5: 
                    newY = p.Y + (pMax.X - p.X) * tan;
                    break;
                case 6: 
                    newX = p.X + (p.Y - pMin.Y) * tan;
                    break;
                case 7: 
                    newY = p.Y + (p.X - pMin.X) * tan;
                    break;
            }
            skewedCorners[i] = new Pnt(newX, newY, 0);
        }

        for (int i = 0; i < 4; i++)
        {
            _SkewObbLines![i].Set(skewedCorners[i], skewedCorners[(i + 1) % 4]);
        }

        var newBox = new Bnd_Box();
        foreach (var pt in skewedCorners)
        {
            newBox.Add(pt);
        }

        // The gizmo becomes the world axis-aligned box of the skewed corners, with no
        // transformation or skew.
        _ScaleAction!.Box = newBox;
        _ScaleAction.Transformation = default;
        _ScaleAction.SkewX = 0;
        _ScaleAction.SkewY = 0;

        if (_HudElements[0] is null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]);
        }
        _HudElements[0]!.SetValue($"Skew: {angle * 180.0 / Math.PI:F1}°");
        
        // Turns the sheared world corners into the pending width, height, skew angles and
        // position.
        _ApplySkewTransform(skewedCorners, isPreview: true);    }

    private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        // Applies and commits whenever a pending position exists, without checking the drag
        // amount. It then drops the start corners and the skew outline.
        _IsSkewing = false;
        // Apply preview to model.
        if (_PreviewBodyPosition != null)
        {
            Entity.Body.Position = _PreviewBodyPosition.Value;
            Entity.SetDimensions(_PreviewCodeWidth, _PreviewCodeHeight);
            Entity.SkewAngle = _PreviewSkewAngle;
            Entity.SkewAngleY = _PreviewSkewAngleY;
            CommitChanges();
        }
        _RemovePreviewLines();
        _PreviewBodyPosition = null;
        _StartCorners = null;
        if (_SkewObbLines != null)
        {
            foreach (var line in _SkewObbLines)
                if (line != null) Remove(line);
            _SkewObbLines = null;
        }
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);
        RemoveHintMessage();
        _UpdateActions();
    }

    private void _ApplySkewTransform(Pnt[] skewedCorners, bool isPreview = false)
    {
        // Reverses _GetLocalCorners for world corners given in the start pose. It moves them back
        // into the body frame and divides the start scale and mirror signs out of edges 0->1 and
        // 0->3 to get the unskewed size. Each edge's cross component over that size is a skew
        // tangent. Example with identity pose and scales 1: corners (-5,-2), (5,-2), (9,2), (-1,2)
        // give width 10, height 4, SkewAngle 45°, SkewAngleY 0 and position (0,0). Preview mode
        // fills the _Preview fields; otherwise the entity is written.
        var unskew = new Trsf(_StartRotation, Vec.Zero).Inverted();
        Pnt[] localCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            localCorners[i] = skewedCorners[i].Translated(_StartPosition.ToVec().Reversed()).Transformed(unskew);
        }

        var p1 = new Vec(localCorners[0], localCorners[1]);
        var p2 = new Vec(localCorners[0], localCorners[3]);

        double scaleX = _StartScaleX * (_StartIsMirrored ? -1 : 1);
        double scaleY = _StartScaleY * (_StartIsFlippedY ? -1 : 1);

        // A start scale near zero would make the division meaningless, so the edge's own sign, or
        // 1, is used instead.
        if (Math.Abs(scaleX) < 1e-9) scaleX = Math.Sign(p1.X) == 0 ? 1 : Math.Sign(p1.X);
        if (Math.Abs(scaleY) < 1e-9) scaleY = Math.Sign(p2.Y) == 0 ? 1 : Math.Sign(p2.Y);

        if (Math.Abs(scaleX) < 1e-9) scaleX = 1;
        if (Math.Abs(scaleY) < 1e-9) scaleY = 1;

        double unskewedW = p1.X / scaleX;
        double skewSignX = p1.Y / (Math.Abs(unskewedW) > 1e-9 ? unskewedW : 1.0);
        if (Math.Abs(unskewedW) < 1e-9) skewSignX = 0;

        double unskewedH = p2.Y / scaleY;
        double skewSignY = p2.X / (Math.Abs(unskewedH) > 1e-9 ? unskewedH : 1.0);
        if (Math.Abs(unskewedH) < 1e-9) skewSignY = 0;

        double unrotatedHW = unskewedW / 2.0;
        double unrotatedHH = unskewedH / 2.0;
        // Before rotation, corner 0 sits at (-w/2, -h/2) from the body position, so the position
        // is corner 0 minus that offset rotated by the start rotation.
        var unrotatedCenter = new Pnt(-unrotatedHW, -unrotatedHH, 0);
        var rotationTrsf = new Trsf(_StartRotation, Vec.Zero);
        var deltaBodyCenter = unrotatedCenter.Transformed(rotationTrsf);
        var newBodyPosition = skewedCorners[0].Translated(deltaBodyCenter.ToVec().Reversed());

        if (isPreview)
        {
            _PreviewBodyPosition = newBodyPosition;
            _PreviewCodeWidth = unskewedW;
            _PreviewCodeHeight = unskewedH;
            _PreviewSkewAngle = TELVIBEX.Common.DoubleExtensions.ToDeg(Math.Atan(skewSignY));
            _PreviewSkewAngleY = TELVIBEX.Common.DoubleExtensions.ToDeg(Math.Atan(skewSignX));
            _PreviewCorners = skewedCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(skewedCorners);
        }
        else
        {
            Entity.SetDimensions(unskewedW, unskewedH);
            Entity.SkewAngle = TELVIBEX.Common.DoubleExtensions.ToDeg(Math.Atan(skewSignY));
            Entity.SkewAngleY = TELVIBEX.Common.DoubleExtensions.ToDeg(Math.Atan(skewSignX));
            Entity.Body.Position = newBodyPosition;
        }
    }

    [AutoRegister]
    internal static void Register()
    {
        // Hands this editor type to RegisterEditor.
        RegisterEditor<QrCodeEditor>();
    }
}
