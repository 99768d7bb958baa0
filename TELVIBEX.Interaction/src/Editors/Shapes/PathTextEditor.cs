/*
 * Edits a PathText shape interactively through one BoxScaleLiveAction that offers scale, move,
 * rotate and skew drags on either a world axis-aligned box or an oriented box that follows the
 * body's rotation and shear. While no drag runs, _UpdateActions snapshots the entity's scale,
 * skew, position, rotation and base bounds into the _Start fields and fits the action's box to
 * them; the _IsScaling, _IsMoving, _IsRotating and _IsSkewing flags keep that snapshot from being
 * retaken mid-drag. Each preview handler works from the snapshot, stores the resulting body state
 * in the _Preview fields and draws blue outline lines instead of rebuilding the shape. The
 * matching finished handler writes those values to the entity, clears the preview, commits when
 * the drag moved, and retakes the snapshot.
 */
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using System.Windows.Input;
using Colors = TELVIBEX.Core.Colors;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// Entity is the PathText being edited; its Body carries position and rotation, while ScaleX,
/// ScaleY, SkewAngle and SkewAngleY are read from and written to the entity itself.
/// </summary>
public sealed class PathTextEditor : Editor<PathText>
{
    /// <summary>
    /// HUD label slots created lazily on first use during a drag; OnToolsStop and
    /// _ScaleAction_SkewFinished remove them and null the slots, so the next drag creates them
    /// again.
    /// </summary>
    private LabelHudElement?[] _HudElements = new LabelHudElement[2];

    /// <summary>
    /// The single live action behind all four drag kinds; _ShowActions creates it only when the
    /// entity has a body, and OnToolsStop detaches and drops it.
    /// </summary>
    private BoxScaleLiveAction? _ScaleAction;

    /// <summary>
    /// Base geometry bounds in body-local 2D coordinates before scale and skew;
    /// _TransformToBodyLocal keeps the minimum corner of this box fixed, which the position math in
    /// the AABB and skew paths depends on.
    /// </summary>
    private Bnd_Box2d? _StartLocalBox;
    /// <summary>
    /// Snapshot taken by _UpdateActions while idle, and partly retaken when a skew drag starts
    /// without captured corners; the preview handlers compute from these values rather than from
    /// the live entity.
    /// </summary>
    private Pnt _StartPosition;
    private Quaternion _StartRotation;
    private double _StartScaleX;
    private double _StartScaleY;
    private double _StartSkewAngle;
    private double _StartSkewAngleY;
    private double _StartGeoWidth;
    private double _StartGeoHeight;
    private double _StartGeoMinX;
    private double _StartGeoMinY;
    /// <summary>
    /// World corners of the transformed base box and their bounds, captured when a skew drag
    /// starts; _ScaleAction_SkewFinished nulls them so the next skew drag captures them afresh.
    /// </summary>
    private Bnd_Box? _StartBox;
    private Pnt[]? _StartCorners;
    /// <summary>
    /// World axis-aligned bounds of the shape recorded by _UpdateActionsForAABB; AABB scale and
    /// move previews measure sizes, anchors and the box origin against them.
    /// </summary>
    private double _StartAabbW;
    private double _StartAabbH;
    private Pnt _StartAabbMin;
    private Pnt _StartAabbMax;

    /// <summary>
    /// Each flag is set by its preview handler and cleared by its finished handler; while any is
    /// true, _UpdateActions returns at once, so a ShapeChanged raised mid-drag cannot overwrite the
    /// reference state the drag is computed from.
    /// </summary>
    private bool _IsScaling;
    private bool _IsMoving;
    private bool _IsRotating;
    private bool _IsSkewing;
    /// <summary>
    /// Reset by _UpdateActions; the first scale preview of a drag then latches whether the handle
    /// direction is negative on each axis into _IsDragInvertedX and _IsDragInvertedY.
    /// </summary>
    private bool _IsDragInitialized;
    private bool _IsDragInvertedX;
    private bool _IsDragInvertedY;
    private double _CurrentSkewAngle;
    /// <summary>
    /// Handle that started the current skew drag; set to -1 when that drag finishes.
    /// </summary>
    private int _SkewHandleIndex;
    private HintLine[]? _SkewObbLines;

    // Preview rendering state (cheap highlight, no full shape regen during drag)
    private Pnt[]? _PreviewCorners;
    private HintLine[]? _PreviewObbLines;
    private Pnt? _PreviewBodyPosition;
    private Quaternion? _PreviewBodyRotation;
    /// <summary>
    /// For scale and skew, 0.0 marks "not set": _ResetPreviewState zeroes them and the finished
    /// handlers apply only non-zero values. Position and rotation use null for the same purpose.
    /// </summary>
    private double _PreviewScaleX;
    private double _PreviewScaleY;
    private double _PreviewSkewAngle;
    private double _PreviewSkewAngleY;

    [AutoRegister]
    internal static void Register()
    {
        RegisterEditor<PathTextEditor>();
    }

    /// <summary>
    /// Creates the four preview edge lines once per drag; later calls reuse them until
    /// _RemovePreviewLines detaches them.
    /// </summary>
    private void _EnsurePreviewLines()
    {
        if (_PreviewObbLines is null)
        {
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
    }

    /// <summary>
    /// Edge i joins corner i to corner i + 1 and the modulo closes the loop from corner 3 back to
    /// corner 0, so the corners must be ordered around the quad and there must be at least four.
    /// </summary>
    private void _UpdatePreviewLines(Pnt[] corners)
    {
        if (_PreviewObbLines is null || corners is null) return;
        for (var i = 0; i < 4; i++)
        {
            _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
        }
    }

    /// <summary>
    /// Detaches the preview lines and forgets the preview corners; each finished handler and
    /// OnToolsStop call it.
    /// </summary>
    private void _RemovePreviewLines()
    {
        if (_PreviewObbLines is not null)
        {
            foreach (var line in _PreviewObbLines) if (line is not null) Remove(line);
            _PreviewObbLines = null;
        }
        _PreviewCorners = null;
    }

    /// <summary>
    /// Returns the preview values to their unset markers, so a later finished handler applies
    /// nothing left over from an earlier drag.
    /// </summary>
    private void _ResetPreviewState()
    {
        _PreviewBodyPosition = null;
        _PreviewBodyRotation = null;
        _PreviewScaleX = 0.0;
        _PreviewScaleY = 0.0;
        _PreviewSkewAngle = 0.0;
        _PreviewSkewAngleY = 0.0;
    }

    protected override void OnStart()
    {
        CreatePanel<PathTextPropertyPanel>(Entity);
        CreatePanel<TextContentPropertyPanel>(Entity, configure: panel =>
        {
            panel.RequireActiveTargetDocument = true;
        });
    }

    protected override void OnToolsStart()
    {
        // Subscribed here and unsubscribed in OnToolsStop, so the box refits to changes of the
        // entity only while the tools run.
        Shape.ShapeChanged += _Shape_ShapeChanged;
        _ShowActions();
    }

    /// <summary>
    /// Tears down whatever a drag may have left: HUD labels, skew and preview outlines, drag flags
    /// and preview values, then detaches every handler before stopping the action so no later event
    /// reaches this editor.
    /// </summary>
    protected override void OnToolsStop()
    {
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);

        if (_SkewObbLines is not null)
        {
            foreach (var line in _SkewObbLines) if (line is not null) Remove(line);
            _SkewObbLines = null;
        }

        _RemovePreviewLines();
        _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
        _ResetPreviewState();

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
        // ShapeChanged is raised for other shapes too, so only changes to the edited entity refit
        // the action.
        if (shape == Entity)
        {
            _UpdateActions();
        }
    }

    private void _ShowActions()
    {
        // Without a body there is nothing to box, so all actions stop and _ScaleAction is cleared;
        // _UpdateActions and _UpdateHintMessage then return early.
        if (Entity is not Shape { Body: not null })
        {
            StopAllActions();
            _ScaleAction = null;
            return;
        }

        // The action and its handlers are set up once; later calls only refit the existing action
        // through _UpdateActions.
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

    /// <summary>
    /// Returns the base bounding box reduced to its X and Y extents; a void box becomes the unit
    /// square from (0,0) to (1,1), which keeps the widths and heights later divided by non-zero.
    /// </summary>
    private Bnd_Box2d _ComputeBaseBox()
    {
        Entity.GetTransformedBRep();
        var bnd = Entity.GetBaseBoundingBox();
        if (bnd.IsVoid())
        {
            var box = new Bnd_Box2d();
            box.Add(new Pnt2d(0, 0));
            box.Add(new Pnt2d(1, 1));
            return box;
        }

        double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
        bnd.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
        var result = new Bnd_Box2d();
        result.Add(new Pnt2d(xmin, ymin));
        result.Add(new Pnt2d(xmax, ymax));
        return result;
    }

    // ---------------------------
    // Logic Helpers
    // ---------------------------

    private Pnt _TransformToBodyLocal(Pnt2d pt, double scaleX, double scaleY, double skewAngleX, double skewAngleY)
    {
        // Applies the local scale and shear relative to the box minimum, angles in degrees: x' =
        // minX + dx·scaleX + dy·tan(skewAngleX), y' = minY + dy·scaleY + dx·tan(skewAngleY).
        // Example: minimum (0,0), point (10,5), scales 2 and 1, skewAngleX 45° and skewAngleY 0°
        // give (20 + 5, 5) = (25,5). The minimum itself always maps to itself.
        double minX = 0, minY = 0, maxX = 0, maxY = 0;
        _StartLocalBox!.Get(ref minX, ref minY, ref maxX, ref maxY);

        var tanX = Math.Tan(skewAngleX.ToRad());
        var tanY = Math.Tan(skewAngleY.ToRad());

        var dx = pt.X - minX;
        var dy = pt.Y - minY;

        var px = minX + dx * scaleX + dy * tanX;
        var py = minY + dy * scaleY + dx * tanY;

        return new Pnt(px, py, 0);
    }

    /// <summary>
    /// Corners come out as min-min, max-min, max-max, min-max, so index 0 is the origin, index 1
    /// lies along the box X edge and index 3 along its Y edge; every caller relies on that order.
    /// This variant uses the live entity values.
    /// </summary>
    private Pnt[] _GetLocalCorners()
    {
        double minX = 0, minY = 0, maxX = 0, maxY = 0;
        _StartLocalBox!.Get(ref minX, ref minY, ref maxX, ref maxY);

        var c1 = new Pnt2d(minX, minY);
        var c2 = new Pnt2d(maxX, minY);
        var c3 = new Pnt2d(maxX, maxY);
        var c4 = new Pnt2d(minX, maxY);

        var sx = Entity.ScaleX;
        var sy = Entity.ScaleY;
        var sax = Entity.SkewAngle;
        var say = Entity.SkewAngleY;

        return new Pnt[]
        {
            _TransformToBodyLocal(c1, sx, sy, sax, say),
            _TransformToBodyLocal(c2, sx, sy, sax, say),
            _TransformToBodyLocal(c3, sx, sy, sax, say),
            _TransformToBodyLocal(c4, sx, sy, sax, say)
        };
    }

    /// <summary>
    /// Same corner order as _GetLocalCorners, but built from the snapshot scale and skew, so every
    /// preview in one drag starts from the same shape.
    /// </summary>
    private Pnt[] _GetStartLocalCorners()
    {
        double minX = 0, minY = 0, maxX = 0, maxY = 0;
        _StartLocalBox!.Get(ref minX, ref minY, ref maxX, ref maxY);

        var c1 = new Pnt2d(minX, minY);
        var c2 = new Pnt2d(maxX, minY);
        var c3 = new Pnt2d(maxX, maxY);
        var c4 = new Pnt2d(minX, maxY);

        var sx = _StartScaleX;
        var sy = _StartScaleY;
        var sax = _StartSkewAngle;
        var say = _StartSkewAngleY;

        return new Pnt[]
        {
            _TransformToBodyLocal(c1, sx, sy, sax, say),
            _TransformToBodyLocal(c2, sx, sy, sax, say),
            _TransformToBodyLocal(c3, sx, sy, sax, say),
            _TransformToBodyLocal(c4, sx, sy, sax, say)
        };
    }

    /// <summary>
    /// Takes the idle snapshot and fits the action's box for the current mode and box type; during
    /// any drag it does nothing. Clearing _IsDragInitialized here makes the next scale drag latch
    /// its direction again.
    /// </summary>
    private void _UpdateActions()
    {
        if (_ScaleAction is null) return;
        if (_IsScaling || _IsMoving || _IsRotating || _IsSkewing) return;

        _StartSkewAngle = Entity.SkewAngle;
        _StartSkewAngleY = Entity.SkewAngleY;
        _StartScaleX = Entity.ScaleX;
        _StartScaleY = Entity.ScaleY;
        _StartPosition = Entity.Body!.Position;
        _StartRotation = Entity.Body.Rotation;
        _IsDragInitialized = false;
        _StartLocalBox = _ComputeBaseBox();

        // Rotate mode uses the world axis-aligned bounds of the four transformed corners, with the
        // transformation and both skews reset, and turns about the center of those bounds.
        if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
        {
            var trsf2d = Entity.Body.GetTransformation();
            var corners = _GetLocalCorners();
            var worldBox = new Bnd_Box();
            foreach (var corner in corners)
            {
                worldBox.Add(corner.Transformed(trsf2d));
            }
            _ScaleAction.Box = worldBox;
            _ScaleAction.Transformation = default;
            _ScaleAction.SkewX = 0.0;
            _ScaleAction.SkewY = 0.0;

            if (!worldBox.IsVoid())
            {
                var mn = worldBox.CornerMin();
                var mx = worldBox.CornerMax();
                _ScaleAction.RotationCenter = new Pnt((mn.X + mx.X) / 2, (mn.Y + mx.Y) / 2, 0);
            }
            return;
        }

        // Other modes pick the box kind; the AABB path may switch itself to OBB when the shape has
        // no BRep.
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
    /// <summary>
    /// Fits an oriented box to the sheared frame of the current corners. u is the box X edge and v
    /// its Y edge; vDir is uDir turned 90° counterclockwise, proj is v's slant along u and perp its
    /// height. The action gets a width × |perp| box, 0.1 deep in Z, a frame made of translation to
    /// corner 0, rotation to u's angle and a Y mirror when perp is negative, and SkewX =
    /// atan(proj/|perp|). Example: u=(4,0), v=(1,2) give a 4×2 box, angle 0, no mirror and SkewX =
    /// atan(0.5) ≈ 0.464 rad.
    /// </summary>
    private void _UpdateActionsForOBB()
    {
        var localCorners = _GetLocalCorners();
        var p1 = localCorners[0];
        var p2 = localCorners[1];
        var p4 = localCorners[3];

        var u = new Vec(p1, p2);
        var v = new Vec(p1, p4);

        var uLen = u.Magnitude();
        // A zero-length u falls back to the X axis so the normalisation never divides by zero.
        var uDir = uLen > 1e-9 ? u.Multiplied(1.0 / uLen) : new Vec(1, 0, 0);
        var vDir = new Vec(-uDir.Y, uDir.X, 0);

        var proj = v.Dot(uDir);
        var perp = v.Dot(vDir);
        var signPerp = perp < 0 ? -1.0 : 1.0;
        var absPerp = Math.Abs(perp);

        // Both sizes are kept at 0.001 or more so the box and the proj/|perp| ratio stay finite
        // for flat text.
        var width = Math.Max(uLen, 0.001);
        absPerp = Math.Max(absPerp, 0.001);

        _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(width, absPerp, 0.1));

        var skewX = proj / absPerp;

        var sheared = default(Trsf);
        // A negative perp means v turns clockwise from u, so the local frame is flipped; mirroring
        // across the ZOX plane flips Y so the box still spans a positive height.
        if (signPerp < 0) sheared.SetMirror(Ax2.ZOX);

        var angle = Math.Atan2(uDir.Y, uDir.X);
        var rotation = new Trsf();
        rotation.SetRotation(Ax1.OZ, angle);
        sheared = rotation.Multiplied(sheared);

        var translation = new Trsf();
        translation.SetTranslation(p1.ToVec());
        sheared = translation.Multiplied(sheared);

        // The frame built so far is in body-local coordinates; the body transformation places it
        // in the world.
        var worldTrsf = Entity.Body!.GetTransformation();
        _ScaleAction.Transformation = worldTrsf.Multiplied(sheared);
        _ScaleAction.SkewX = Math.Atan(skewX);
        _ScaleAction.SkewY = 0.0;
    }

    /// <summary>
    /// Fits a world axis-aligned box around the transformed BRep and records its minimum, maximum,
    /// width and height as the AABB snapshot. The box sits at the origin and is moved to the
    /// minimum by a translation, the same layout the AABB scale and move previews update during
    /// drags.
    /// </summary>
    private void _UpdateActionsForAABB()
    {
        var baseShape = Entity.Body!.GetTransformedBRep(findValidShape: false);
        // With no BRep there are no world bounds, so the box type is switched to OBB and the
        // oriented fit is used instead.
        if (baseShape is null || baseShape.IsNull())
        {
            _ScaleAction.BoxType = BoxScaleLiveAction.BoundingBoxType.OBB;
            _UpdateActionsForOBB();
            return;
        }

        var worldBnd = new Bnd_Box();
        BRepBndLib.Add(baseShape, worldBnd);
        // A void bound leaves both the action's previous box and the previous AABB snapshot in
        // place.
        if (worldBnd.IsVoid()) return;

        double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
        worldBnd.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
        _StartAabbMin = new Pnt(xmin, ymin, zmin);
        _StartAabbMax = new Pnt(xmax, ymax, zmax);
        _StartAabbW = xmax - xmin;
        _StartAabbH = ymax - ymin;

        _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(_StartAabbW, _StartAabbH, 0));
        _ScaleAction.SkewX = 0.0;
        _ScaleAction.SkewY = 0.0;
        _ScaleAction.Transformation = new Trsf(_StartAabbMin.ToVec());
    }

    /// <summary>
    /// The hint depends on the mode first and on the box type only outside rotate mode.
    /// </summary>
    private void _UpdateHintMessage()
    {
        if (_ScaleAction is null) return;

        if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
            SetHintMessage(Strings.Hint_Rotate_Black_Tilt);
        else if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            SetHintMessage(Strings.Hint_AABB_Scale_Green);
        else
            SetHintMessage(Strings.Hint_OBB_Scale_Red);
    }

    /// <summary>
    /// Setting _IsScaling before any work keeps _UpdateActions from retaking the snapshot until
    /// _ScaleAction_Finished clears it.
    /// </summary>
    private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
    {
        _IsScaling = true;
        if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            _ProcessAABBScale(args);
        else
            _ProcessOBBScale(args);
    }

    /// <summary>
    /// A mode change refits the box for the new mode, for example rotate mode switches to the world
    /// bounds of the corners, then redraws.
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

    // ---------------------------
    // Drag Processing
    // ---------------------------

    private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
    {
        // Resizes the oriented box along its own edges, starting from the snapshot corners, then
        // turns the result into a preview scale, skew and position through _ApplySkewTransform and
        // refits the action to the previewed corners.
        SetHintMessage(Strings.Hint_OBB_Mode_Snap);
        var sc = _GetStartLocalCorners();
        var p1 = sc[0];
        var p2 = sc[1];
        var p4 = sc[3];

        var u = new Vec(p1, p2);
        var v = new Vec(p1, p4);

        var uLen = u.Magnitude();
        var vLen = v.Magnitude();

        // Latching the handle's sign on the first event makes delta mean growth of the edge on
        // whichever side is dragged: Direction.X = -1 with DeltaSum 3 gives delta.X = 3·(-1)·(-1)
        // = 3, the same as Direction.X = 1.
        if (!_IsDragInitialized)
        {
            _IsDragInvertedX = args.Direction.X < 0;
            _IsDragInvertedY = args.Direction.Y < 0;
            _IsDragInitialized = true;
        }

        var delta = new XY(
            args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
            args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1)
        );

        var isScale = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
        // With Shift the box grows about its center, so both opposite edges move and the total
        // change is doubled.
        if (isScale) delta.Multiply(2);

        var isSnap = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control);
        // Control snaps the resulting edge length to the grid, not the delta: uLen 10, delta.X 3.4
        // and step 5 give 13.4, which rounds to 15, so delta.X becomes 5.
        if (isSnap)
        {
            var step = WorkspaceController.Workspace.GridStep;
            if (delta.X != 0)
            {
                var nw = uLen + delta.X;
                nw = Maths.RoundToNearest(nw, step);
                delta.X = nw - uLen;
            }
            if (delta.Y != 0)
            {
                var nh = vLen + delta.Y;
                nh = Maths.RoundToNearest(nh, step);
                delta.Y = nh - vLen;
            }
        }

        var newW = uLen + delta.X;
        var newH = vLen + delta.Y;

        // Sizes under 0.001 in magnitude are pushed out to ±0.001 with their sign kept, so a drag
        // through zero flips the box; Math.Sign(0) is 0, which is why an exact zero needs the two
        // checks that follow.
        if (Math.Abs(newW) < 0.001) newW = 0.001 * Math.Sign(newW);
        if (Math.Abs(newH) < 0.001) newH = 0.001 * Math.Sign(newH);
        if (newW == 0) newW = 0.001;
        if (newH == 0) newH = 0.001;

        // Factors relative to the snapshot edge lengths; a negative factor mirrors the box across
        // the anchor.
        var sx = newW / uLen;
        var sy = newH / vLen;

        // The anchor factors place the fixed point in the u,v frame: 0 keeps the near edge, 1 the
        // far edge and 0.5 the middle. Dragging a +X handle pins the opposite edge at u = 0; Shift
        // pins the center on both axes.
        double anchorUFactor = 0, anchorVFactor = 0;
        if (isScale)
        {
            anchorUFactor = 0.5;
            anchorVFactor = 0.5;
        }
        else
        {
            if (args.Direction.X > 0) anchorUFactor = 0.0;
            else if (args.Direction.X < 0) anchorUFactor = 1.0;
            else anchorUFactor = 0.5;

            if (args.Direction.Y > 0) anchorVFactor = 0.0;
            else if (args.Direction.Y < 0) anchorVFactor = 1.0;
            else anchorVFactor = 0.5;
        }

        // det is the 2D cross product of u and v; near zero the edges are parallel and cannot
        // serve as a basis, so the fallback scales along u and its perpendicular instead.
        var det = u.X * v.Y - u.Y * v.X;
        var anchor = p1.Translated(u.Multiplied(anchorUFactor).Added(v.Multiplied(anchorVFactor)));

        var transformedCorners = new Pnt[4];
        if (Math.Abs(det) < 1e-10)
        {
            var uN = u.Normalized();
            var vN = new Vec(-uN.Y, uN.X, 0);
            for (var i = 0; i < 4; i++)
            {
                var pRel = new Vec(anchor, sc[i]);
                var a = pRel.Dot(uN) * sx;
                var b = pRel.Dot(vN) * sy;
                transformedCorners[i] = anchor.Translated(uN.Multiplied(a).Added(vN.Multiplied(b)));
            }
        }
        else
        {
            // Cramer's rule writes each corner relative to the anchor as a·u + b·v, and scaling a
            // and b separately keeps the frame's shear. Example: u=(4,0), v=(1,2), det 8, corner 1
            // relative to anchor corner 0 is (4,0), giving a = (4·2 − 0·1)/8 = 1 and b = 0, so
            // with sx 1.5 it ends 6 along u.
            for (var i = 0; i < 4; i++)
            {
                var pRel = new Vec(anchor, sc[i]);
                var a = (pRel.X * v.Y - pRel.Y * v.X) / det;
                var b = (u.X * pRel.Y - u.Y * pRel.X) / det;
                var finalVec = u.Multiplied(a * sx).Added(v.Multiplied(b * sy));
                transformedCorners[i] = anchor.Translated(finalVec);
            }
        }

        // The scaled corners are body-local; the snapshot rotation and position place them in the
        // world, which _ApplySkewTransform expects.
        var worldTrsf = new Trsf(_StartRotation, _StartPosition.ToVec());
        var worldCorners = new Pnt[4];
        for (var i = 0; i < 4; i++) worldCorners[i] = transformedCorners[i].Transformed(worldTrsf);

        _ApplySkewTransform(worldCorners, isPreview: true);

        // The oriented box follows the previewed corners during the drag through
        // SetBoxStateDuringDrag rather than through the idle setters.
        if (_PreviewCorners is not null)
            _UpdateActionsForOBBWithPreviewCorners(_PreviewCorners);
        else
            _UpdateActionsForOBB();

        // The HUD shows both edge lengths as positive numbers even when the box is flipped.
        _UpdateHudForOBB(Math.Abs(newW), Math.Abs(newH));
    }

    /// <summary>
    /// Same oriented fit as _UpdateActionsForOBB, except the corners are already in world
    /// coordinates, so no body transformation is applied, and the result reaches the action through
    /// SetBoxStateDuringDrag for the running drag.
    /// </summary>
    private void _UpdateActionsForOBBWithPreviewCorners(Pnt[] worldCorners)
    {
        var p1 = worldCorners[0];
        var p2 = worldCorners[1];
        var p4 = worldCorners[3];

        var u = new Vec(p1, p2);
        var v = new Vec(p1, p4);

        var uLen = u.Magnitude();
        var uDir = uLen > 1e-9 ? u.Multiplied(1.0 / uLen) : new Vec(1, 0, 0);
        var vDir = new Vec(-uDir.Y, uDir.X, 0);

        var proj = v.Dot(uDir);
        var perp = v.Dot(vDir);
        var signPerp = perp < 0 ? -1.0 : 1.0;
        var absPerp = Math.Abs(perp);

        var width = Math.Max(uLen, 0.001);
        absPerp = Math.Max(absPerp, 0.001);

        var localBox = new Bnd_Box(Pnt.Origin, new Pnt(width, absPerp, 0.1));
        var skewX = proj / absPerp;

        var sheared = default(Trsf);
        if (signPerp < 0) sheared.SetMirror(Ax2.ZOX);

        var angle = Math.Atan2(uDir.Y, uDir.X);
        var rotation = new Trsf();
        rotation.SetRotation(Ax1.OZ, angle);
        sheared = rotation.Multiplied(sheared);

        var translation = new Trsf();
        translation.SetTranslation(p1.ToVec());
        sheared = translation.Multiplied(sheared);

        _ScaleAction!.SetBoxStateDuringDrag(localBox, sheared, Math.Atan(skewX), 0.0);
    }

    private void _UpdateHudForOBB(double w, double h)
    {
        if (_HudElements[0] is null)
        {
            _HudElements[0] = new();
            Add(_HudElements[0]);
        }
        _HudElements[0]!.SetValue($"W: {w:F2}, H: {h:F2}");
    }

    /// <summary>
    /// Scales the world axis-aligned box about a fixed anchor and derives the body's new scale,
    /// skew and position from how that world-axis scale deforms the rotated body frame; a rotated
    /// body under non-uniform world scale picks up shear, which is why both skew angles are
    /// recomputed.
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

        var delta = new XY(
            args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
            args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1)
        );

        var isScale = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);

        if (isScale) delta.Multiply(2);

        // Example: start width 20 and delta.X 10 give newW 30 and scaleX 1.5; delta.X -30 gives
        // newW -10 and scaleX -0.5, a flip.
        var newW = _StartAabbW + delta.X;
        var newH = _StartAabbH + delta.Y;

        var scaleX = newW / _StartAabbW;
        var scaleY = newH / _StartAabbH;

        // Same clamp as the oriented path, applied here to the factors instead of the sizes.
        if (Math.Abs(scaleX) < 0.001) scaleX = 0.001 * Math.Sign(scaleX);
        if (Math.Abs(scaleY) < 0.001) scaleY = 0.001 * Math.Sign(scaleY);
        if (scaleX == 0) scaleX = 0.001;
        if (scaleY == 0) scaleY = 0.001;

        // A handle on the negative side pins the maximum edge, otherwise the minimum edge stays
        // put; Shift pins the center instead.
        var anchorX = _IsDragInvertedX ? _StartAabbMax.X : _StartAabbMin.X;
        var anchorY = _IsDragInvertedY ? _StartAabbMax.Y : _StartAabbMin.Y;
        if (isScale)
        {
            anchorX = (_StartAabbMin.X + _StartAabbMax.X) / 2;
            anchorY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2;
        }

        // The body's local linear map has the columns (scaleX, tan skewY) and (tan skewX, scaleY),
        // matching _TransformToBodyLocal.
        var scaleX_internal = _StartScaleX;
        var scaleY_internal = _StartScaleY;
        var skewX_internal = Math.Tan(_StartSkewAngle.ToRad());
        var skewY_internal = Math.Tan(_StartSkewAngleY.ToRad());

        double minX = 0, minY = 0, maxX = 0, maxY = 0;
        _StartLocalBox!.Get(ref minX, ref minY, ref maxX, ref maxY);

        var p0x = minX;
        var p0y = minY;

        // oY and oXY hold those two columns offset from oX at the local origin, so after
        // transforming all three as points, oX→oY and oX→oXY are the columns in world space. p0 is
        // the base box minimum, which the local map leaves in place.
        var p0 = new Pnt(p0x, p0y, 0);
        var oX = new Pnt(0, 0, 0);
        var oY = new Pnt(scaleX_internal, skewY_internal, 0);
        var oXY = new Pnt(skewX_internal, scaleY_internal, 0);
        var world = new Trsf(_StartRotation, _StartPosition.ToVec());

        var p0_w = p0.Transformed(world);
        oX.Transform(world);
        oY.Transform(world);
        oXY.Transform(world);

        // Scales a world point about the anchor, each axis by its own factor.
        void ScaleAroundAnchor(ref Pnt p)
        {
            p.X = anchorX + (p.X - anchorX) * scaleX;
            p.Y = anchorY + (p.Y - anchorY) * scaleY;
        }

        ScaleAroundAnchor(ref p0_w);
        ScaleAroundAnchor(ref oX);
        ScaleAroundAnchor(ref oY);
        ScaleAroundAnchor(ref oXY);

        // The new position is the scaled world p0 minus p0 rotated without translation, so
        // rotating the box minimum and adding the position lands it exactly on its scaled world
        // spot.
        var p0_wNoRotation = p0.Transformed(new Trsf(_StartRotation, Vec.Zero));
        var p0DistToNewOrigin = new Pnt(
            p0_w.X - p0_wNoRotation.X,
            p0_w.Y - p0_wNoRotation.Y,
            p0_w.Z - p0_wNoRotation.Z
        );


        var newScaleXVec = new Vec(oX, oY);
        var newSkewVec = new Vec(oX, oXY);

        // Undoing the rotation brings the scaled columns back to body axes: the first column's X
        // and the second column's Y are the new scales, the cross components are the skew
        // tangents. Example without rotation, start scales 1 and factors 2 and 1: column (1,0)
        // becomes (2,0), so ScaleX is 2 and SkewAngleY 0.
        var wr = new Trsf(_StartRotation, Vec.Zero).Inverted();
        newScaleXVec.Transform(wr);
        newSkewVec.Transform(wr);

        _PreviewBodyPosition = p0DistToNewOrigin;
        _PreviewScaleX = newScaleXVec.X;
        _PreviewScaleY = newSkewVec.Y;
        _PreviewSkewAngle = Math.Atan(newSkewVec.X).ToDeg();
        _PreviewSkewAngleY = Math.Atan(newScaleXVec.Y).ToDeg();

        // The preview rectangle moves its origin against the growth when the minimum edge is the
        // one dragged, and by half of it under Shift to keep the center. Example: start minimum x
        // 10, width 20, left handle dragged by 5: origin 5, width 25, so the right edge stays at
        // 30.
        var posDelta = new Vec();
        if (delta.X != 0 && (_IsDragInvertedX || isScale)) posDelta.X -= delta.X;
        if (delta.Y != 0 && (_IsDragInvertedY || isScale)) posDelta.Y -= delta.Y;
        if (isScale) posDelta.Scale(0.5);

        var currentW = Math.Max(Math.Abs(newW), 0.001);
        var currentH = Math.Max(Math.Abs(newH), 0.001);
        var newOriginBasePos = _StartAabbMin.Translated(posDelta);
        // A negative size means the drag passed the anchor; shifting the origin by it keeps the
        // rectangle positive-sized. Example: origin 10 and newW -10 give origin 0 and width 10.
        if (newW < 0) newOriginBasePos.X += newW;
        if (newH < 0) newOriginBasePos.Y += newH;

        var corners = new Pnt[4];
        corners[0] = newOriginBasePos;
        corners[1] = new Pnt(newOriginBasePos.X + currentW, newOriginBasePos.Y, 0);
        corners[2] = new Pnt(newOriginBasePos.X + currentW, newOriginBasePos.Y + currentH, 0);
        corners[3] = new Pnt(newOriginBasePos.X, newOriginBasePos.Y + currentH, 0);
        _PreviewCorners = corners;
        _EnsurePreviewLines();
        _UpdatePreviewLines(corners);

        // Box at the origin plus a translation keeps the idle AABB layout; the translation goes
        // through SetTransformationDuringDrag while the drag runs.
        _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(currentW, currentH, 0));
        _ScaleAction.SetTransformationDuringDrag(new Trsf(newOriginBasePos.ToVec()));

        if (_HudElements[0] is null)
        {
            _HudElements[0] = new();
            Add(_HudElements[0]);
        }
        _HudElements[0]!.SetValue($"Scale: {scaleX:F2} x {scaleY:F2}");
    }

    /// <summary>
    /// Applies the preview to the entity: position when one was set, and scale or skew only when a
    /// value is non-zero, since zero marks nothing previewed.
    /// </summary>
    private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
    {
        _IsScaling = false;
        if (_PreviewBodyPosition is not null)
        {
            Entity.Body!.Position = _PreviewBodyPosition.Value;
        }
        if (_PreviewScaleX != 0.0 || _PreviewScaleY != 0.0)
        {
            Entity.ScaleX = _PreviewScaleX;
            Entity.ScaleY = _PreviewScaleY;
        }
        if (_PreviewSkewAngle != 0.0 || _PreviewSkewAngleY != 0.0)
        {
            Entity.SkewAngle = _PreviewSkewAngle;
            Entity.SkewAngleY = _PreviewSkewAngleY;
        }

        _RemovePreviewLines();
        _ResetPreviewState();

        // A scale drag that ends with no accumulated delta commits nothing.
        if (!args.DeltaSum.IsEqual(0, double.Epsilon))
        {
            CommitChanges();
        }
        _UpdateHintMessage();
        // Runs after _IsScaling is cleared, so the snapshot and box are retaken from the new
        // entity state.
        _UpdateActions();
    }

    /// <summary>
    /// Moves the body by the world drag vector from the snapshot position and draws the snapshot
    /// shape at the new place; rotation, scale and skew stay as they were.
    /// </summary>
    private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
    {
        _IsMoving = true;
        SetHintMessage(Strings.Hint_DragInsideBBox_Move);
        var delta = args.DeltaSum;

        var isSnap = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control);
        // Control snaps the resulting position to the grid, not the delta: start x 3.2, delta 4.1
        // and grid 1 give 7.3, which rounds to 7, so delta.X becomes 3.8.
        if (isSnap)
        {
            var gridStep = WorkspaceController!.Workspace.GridStep;
            var newX = Maths.RoundToNearest(_StartPosition.X + delta.X, gridStep);
            var newY = Maths.RoundToNearest(_StartPosition.Y + delta.Y, gridStep);
            delta = new Vec(newX - _StartPosition.X, newY - _StartPosition.Y, 0);
        }

        // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
        // The AABB box origin follows by the same world translation.
        var worldTras = delta;
        var newPos = _StartPosition.Translated(worldTras);
        _PreviewBodyPosition = newPos;

        var localCorners = _GetStartLocalCorners();
        var trsf = new Trsf(_StartRotation, newPos.ToVec());
        var worldCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            worldCorners[i] = localCorners[i].Transformed(trsf);
        }

        _PreviewCorners = worldCorners;
        _EnsurePreviewLines();
        _UpdatePreviewLines(worldCorners);

        // The AABB box only needs its translation moved; the oriented box is refitted from the
        // moved corners.
        if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
        {
            var aabbOrgWorld = _StartAabbMin.Translated(worldTras);
            _ScaleAction.SetTransformationDuringDrag(new Trsf(aabbOrgWorld.ToVec()));
        }
        else
        {
            _UpdateActionsForOBBWithPreviewCorners(worldCorners);
        }
    }

    private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
    {
        _IsMoving = false;
        if (_PreviewBodyPosition is not null)
        {
            Entity.Body!.Position = _PreviewBodyPosition.Value;
        }

        _RemovePreviewLines();
        _ResetPreviewState();

        // A move that ends where it started, within the 1E-10 tolerances, commits nothing.
        if (!args.DeltaSum.IsEqual(Vec.Zero, 1E-10, 1E-10))
        {
            CommitChanges();
        }
        _UpdateActions();
    }

    /// <summary>
    /// Turns the snapshot about the action's rotation center: the position orbits the center and a
    /// turn about Z is applied on top of the start rotation, so the body spins around that point.
    /// </summary>
    private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        if (!_IsRotating)
        {
            _IsRotating = true;
        }

        var angle = args.DeltaSum;

        var isSnap = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
        // Shift snaps to 15° steps: 0.3 rad, about 17.2°, is 1.15 steps, which rounds to one step
        // of 15°.
        if (isSnap)
        {
            var snap = (15.0).ToRad();
            angle = Math.Round(angle / snap) * snap;
        }

        var center = args.RotationCenter;
        var trsf = new Trsf();
        trsf.SetRotation(new Ax1(center, Dir.DZ), angle);
        var newPos = _StartPosition.Transformed(trsf);

        // Multiplying the Z turn in front of the start rotation applies it after the body's own
        // rotation, about the world Z axis.
        var delta = new Quaternion(Dir.DZ.ToVec(), angle);
        var newRot = delta.Multiplied(_StartRotation);

        _PreviewBodyPosition = newPos;
        _PreviewBodyRotation = newRot;

        var localCorners = _GetStartLocalCorners();
        var trsf2d = new Trsf(newRot, newPos.ToVec());
        var worldCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            worldCorners[i] = localCorners[i].Transformed(trsf2d);
        }
        _PreviewCorners = worldCorners;
        _EnsurePreviewLines();
        _UpdatePreviewLines(worldCorners);

        var worldBox = new Bnd_Box();
        foreach (var corner in worldCorners)
            worldBox.Add(corner);

        if (_HudElements[0] is null)
        {
            _HudElements[0] = new();
            Add(_HudElements[0]);
        }
        _HudElements[0]!.SetValue($"Rotation: {angle * 180.0 / Math.PI:F1}°");
    }

    /// <summary>
    /// Writes back the previewed position and rotation; the rotate preview never touches scale or
    /// skew.
    /// </summary>
    private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        _IsRotating = false;

        if (_PreviewBodyPosition is not null)
        {
            Entity.Body!.Position = _PreviewBodyPosition.Value;
        }

        if (_PreviewBodyRotation is not null)
        {
            Entity.Body!.Rotation = _PreviewBodyRotation.Value;
        }

        _RemovePreviewLines();
        _ResetPreviewState();

        if (!args.DeltaSum.IsEqual(0, 1E-10))
        {
            CommitChanges();
        }
        _UpdateActions();
    }

    /// <summary>
    /// Shears the world outline about one edge of its bounds, chosen by handle index, and converts
    /// the sheared corners into body scale, skew and position through _ApplySkewTransform.
    /// </summary>
    private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        // Setup runs once per skew drag: it remembers the handle, captures world corners and their
        // bounds when none are kept, refreshes the position, rotation and skew snapshot, and adds
        // a second set of four outline lines for the sheared quad.
        if (!_IsSkewing)
        {
            _IsSkewing = true;
            _SkewHandleIndex = args.HandleIndex;

            if (_StartCorners is null || _StartCorners.Length == 0)
            {
                var trsf = Entity.Body!.GetTransformation();
                var localCorners = _GetLocalCorners();
                _StartCorners = new Pnt[localCorners.Length];
                _StartBox = new Bnd_Box();
                for (var i = 0; i < localCorners.Length; i++)
                {
                    _StartCorners[i] = localCorners[i].Transformed(trsf);
                    _StartBox.Add(_StartCorners[i]);
                }

                _StartPosition = Entity.Body!.Position;
                _StartRotation = Entity.Body.Rotation;
                _StartSkewAngle = Entity.SkewAngle;
                _StartSkewAngleY = Entity.SkewAngleY;

                // Geometry width, height and minimum are taken from the base box only while they
                // are still unset.
                if (_StartGeoWidth <= 1e-9 || _StartGeoHeight <= 1e-9)
                {
                    double xmin = 0, ymin = 0, xmax = 0, ymax = 0;
                    _StartLocalBox!.Get(ref xmin, ref ymin, ref xmax, ref ymax);
                    _StartGeoWidth = Math.Abs(xmax - xmin);
                    _StartGeoHeight = Math.Abs(ymax - ymin);
                    _StartGeoMinX = xmin;
                    _StartGeoMinY = ymin;
                }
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

        SetHintMessage(Strings.Hint_DragMidpoints_Skew);

        // Without captured corners there is nothing to shear, so the preview stops after the hint.
        if (_StartCorners is null || _StartCorners.Length == 0) return;

        var angle = args.DeltaSum;
        var isSnap = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
        // Shift snaps the shear angle to 5° steps.
        if (isSnap)
        {
            var snap = (5.0).ToRad();
            angle = Math.Round(angle / snap) * snap;
        }

        if (args.HandleIndex == 5 || args.HandleIndex == 6)
        {
            angle = -angle;
        }

        _CurrentSkewAngle = angle;

        // minX and maxX are the minimum and maximum corner points of the start bounds, so their .X
        // and .Y give the box's limits on each axis.
        var minX = _StartBox!.CornerMin();
        var maxX = _StartBox.CornerMax();

        var tan = Math.Tan(angle);
        var skewedCorners = new Pnt[4];

        for (int i = 0; i < 4; i++)
        {
            var pt = _StartCorners[i];
            var x = pt.X;
            var y = pt.Y;

            // Each handle keeps one edge of the bounds fixed: 4 keeps the top (max Y) and slides
            // the rest in X, 5 keeps the right edge and slides in Y, 6 keeps the bottom, 7 the
            // left. Example for handle 4 with Y from 0 to 10 at 45°: a corner at y = 0 moves 10 in
            // X. Any other index leaves the corners unchanged.
            switch (args.HandleIndex)
            {
                case 4:
                    x = pt.X + (maxX.Y - pt.Y) * tan;
                    break;
                case 5:
                    y = pt.Y + (maxX.X - pt.X) * tan;
                    break;
                case 6:
                    x = pt.X + (pt.Y - minX.Y) * tan;
                    break;
                case 7:
                    y = pt.Y + (pt.X - minX.X) * tan;
                    break;
            }
            skewedCorners[i] = new Pnt(x, y, 0);
        }

        if (_SkewObbLines is not null)
        {
            _SkewObbLines[0].Set(skewedCorners[0], skewedCorners[1]);
            _SkewObbLines[1].Set(skewedCorners[1], skewedCorners[2]);
            _SkewObbLines[2].Set(skewedCorners[2], skewedCorners[3]);
            _SkewObbLines[3].Set(skewedCorners[3], skewedCorners[0]);
        }

        var skewedBox = new Bnd_Box();
        foreach (var pt in skewedCorners)
        {
            skewedBox.Add(pt);
        }

        // During a skew the action shows the plain world bounds of the sheared quad, with no frame
        // and no skew.
        _ScaleAction.Box = skewedBox;
        _ScaleAction.Transformation = default;
        _ScaleAction.SkewX = 0.0;
        _ScaleAction.SkewY = 0.0;

        var angleDeg = angle * 180.0 / Math.PI;
        if (_HudElements[0] is null)
        {
            _HudElements[0] = new();
            Add(_HudElements[0]);
        }
        _HudElements[0]!.SetValue($"Skew: {angleDeg:F1}°");
        _ApplySkewTransform(skewedCorners, isPreview: true);
    }

    /// <summary>
    /// Removes the skew outline, applies the preview and resets the skew state; the skew angles are
    /// written whenever any scale or skew value was previewed, because _ApplySkewTransform sets all
    /// four together.
    /// </summary>
    private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        if (_SkewObbLines is not null)
        {
            foreach (var line in _SkewObbLines) if (line is not null) Remove(line);
            _SkewObbLines = null;
        }

        if (_PreviewBodyPosition is not null)
        {
            Entity.Body!.Position = _PreviewBodyPosition.Value;
        }
        if (_PreviewScaleX != 0.0 || _PreviewScaleY != 0.0)
        {
            Entity.ScaleX = _PreviewScaleX;
            Entity.ScaleY = _PreviewScaleY;
        }
        if (_PreviewSkewAngle != 0.0 || _PreviewSkewAngleY != 0.0 || _PreviewScaleX != 0.0 || _PreviewScaleY != 0.0)
        {
            Entity.SkewAngle = _PreviewSkewAngle;
            Entity.SkewAngleY = _PreviewSkewAngleY;
        }

        _RemovePreviewLines();
        _ResetPreviewState();

        if (!args.DeltaSum.IsEqual(0, 1E-10))
        {
            CommitChanges();
        }

        _IsSkewing = false;
        _CurrentSkewAngle = 0.0;
        _SkewHandleIndex = -1;
        _StartCorners = null;
        _StartBox = null;

        // Unlike the other finished handlers this one also clears the HUD labels and hint, then
        // restores the mode hint and refits the box.
        _HudElements.ForEach(Remove);
        _HudElements.Fill(null);

        RemoveHintMessage();
        _UpdateHintMessage();
        _UpdateActions();
    }

    /// <summary>
    /// Recovers the body state from four world corners in the order _GetLocalCorners returns.
    /// Removing the snapshot position and rotation brings them into body axes; edges 0→1 and 0→3,
    /// divided by the base box width and height, are the columns of the local map, with scales on
    /// the diagonal and skew tangents off it. With isPreview the values go to the preview fields
    /// and outline, otherwise straight to the entity.
    /// </summary>
    private void _ApplySkewTransform(Pnt[] skewedCorners, bool isPreview = false)
    {
        var invRotation = new Trsf(_StartRotation, Vec.Zero).Inverted();
        var finalCorners = new Pnt[4];
        for (var i = 0; i < 4; i++)
        {
            finalCorners[i] = skewedCorners[i]
                .Translated(_StartPosition.ToVec().Reversed())
                .Transformed(invRotation);
        }

        // Decompose shear back into local Scale + Skew.
        var edgeX = new Vec(finalCorners[0], finalCorners[1]);
        var edgeY = new Vec(finalCorners[0], finalCorners[3]);
        double localXmin = 0, localYmin = 0, localXmax = 0, localYmax = 0;
        _StartLocalBox!.Get(ref localXmin, ref localYmin, ref localXmax, ref localYmax);
        // Clamped to 1e-9 so a flat base box never divides by zero.
        var localWidth = Math.Max(localXmax - localXmin, 1e-9);
        var localHeight = Math.Max(localYmax - localYmin, 1e-9);

        // Example: base box 10 × 5, edgeX (20,0) and edgeY (5,5) give ScaleX 2, ScaleY 1,
        // SkewAngle atan(5/5) = 45° and SkewAngleY 0; edgeY.X feeds SkewAngle because in
        // _TransformToBodyLocal dy·tan(SkewAngle) shifts x.
        var scaleX_base = edgeX.X / localWidth;
        var scaleY_base = edgeY.Y / localHeight;
        var skewX = edgeX.Y / localWidth;
        var skewY = edgeY.X / localHeight;

        // The base box minimum is the point the local map leaves fixed, so the position is world
        // corner 0 minus that minimum rotated by the snapshot rotation.
        var startGeoPos = new Pnt(localXmin, localYmin, 0);

        var invWorldRot = new Trsf(_StartRotation, Vec.Zero);
        var posDelta = skewedCorners[0].Translated(startGeoPos.Transformed(invWorldRot).ToVec().Reversed());

        if (isPreview)
        {
            _PreviewBodyPosition = posDelta;
            _PreviewScaleX = scaleX_base;
            _PreviewScaleY = scaleY_base;
            _PreviewSkewAngle = Math.Atan(skewY).ToDeg();
            _PreviewSkewAngleY = Math.Atan(skewX).ToDeg();
            _PreviewCorners = skewedCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(skewedCorners);
        }
        else
        {
            Entity.Body!.Position = posDelta;
            Entity.ScaleX = scaleX_base;
            Entity.ScaleY = scaleY_base;
            Entity.SkewAngle = Math.Atan(skewY).ToDeg();
            Entity.SkewAngleY = Math.Atan(skewX).ToDeg();
        }
    }
}
