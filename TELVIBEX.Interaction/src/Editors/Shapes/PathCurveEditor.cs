/*
 * Interactive editing of a PathCurve through one BoxScaleLiveAction gizmo that scales, moves,
 * rotates and skews the curve's body. When tools start, the editor subscribes to shape changes and
 * edit publications and creates the gizmo. _UpdateActions then copies the body pose, scale and
 * skew into the start fields and sets the gizmo box in rotate, AABB or OBB form. During a drag,
 * each preview handler derives a preview position, scale and skew from those start fields and
 * draws corner lines without touching the entity. The matching finish handler writes the values
 * back, commits, and calls _UpdateActions again; the _Is... flags keep that refresh from
 * overwriting the start state while a drag is running.
 */
using System;
using System.Linq;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using System.Diagnostics;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// Editor registered for PathCurve; the entity is only changed in the finish handlers and in the
/// non-preview branch of _ApplySkewTransform.
/// </summary>
public sealed class PathCurveEditor : Editor<PathCurve>
{
    /// <summary>
    /// Label slots for the on-screen readout. The preview handlers create slot 0 when it is still
    /// null, and OnToolsStop and _CancelSurfaceArtwork remove the elements and null every slot, so
    /// the next drag creates a new label.
    /// </summary>
    private LabelHudElement[]? _HudElements = new LabelHudElement[2];

    [AutoRegister]
    internal static void Register() => RegisterEditor<PathCurveEditor>();
    /// <summary>
    /// Smallest width and height, in Dim2 units, that _ExpandDegenerateExtents allows, so a
    /// straight or point-like curve still gets a box with handles. For example, a horizontal
    /// segment at y = 3 gets a y range of 2.5 to 3.5.
    /// </summary>
    private const double MinInteractiveSpan = 1.0;
    /// <summary>
    /// The only gizmo. It is created and wired in _ShowActions, and unsubscribed and stopped in
    /// OnToolsStop.
    /// </summary>
    private BoxScaleLiveAction? _ScaleAction;
    /// <summary>
    /// A publication that affects Entity and has not finished yet; while it is set, _UpdateActions
    /// returns at once so the start state is not rebuilt in the middle of that edit.
    /// </summary>
    private ObjectEditPublication? _PreparedPublication;

    // 拖拽起始状态
    private bool _IsDragInitialized = false;
    /// <summary>
    /// The inverted flags record whether the first scale preview of a drag came from a handle with
    /// a negative direction; _IsDragInitialized latches them for the rest of the drag and
    /// _UpdateActions clears it when idle.
    /// </summary>
    private bool _IsDragInvertedX = false;
    private bool _IsDragInvertedY = false;
    /// <summary>
    /// Dim2 bounds from _ComputeBaseBox, rebuilt only while no operation runs; all corner, skew and
    /// scale calculations measure sizes against this box.
    /// </summary>
    private Bnd_Box2d _StartLocalBox = null!;  // 起始逻辑包围盒
    private Pnt _StartPosition;                // 起始位置
    private Quaternion _StartRotation;         // 起始旋转
    private double _StartSkewAngle = 0;        // 起始X剪切角度
    private double _StartSkewAngleY = 0;       // 起始Y剪切角度
    private double _StartScaleX;               // 起始X缩放
    private double _StartScaleY;               // 起始Y缩放
    /// <summary>
    /// _StartBox and _StartCorners are only filled on the first skew preview of a drag, in world
    /// coordinates, and cleared again when the skew finishes.
    /// </summary>
    private Bnd_Box _StartBox = null!;         // 起始世界包围盒
    /// <summary>
    /// Corner order matches _GetLocalCorners: min/min, max/min, max/max, min/max.
    /// </summary>
    private Pnt[] _StartCorners = null!;   // 起始局部坐标角点（用于剪切计算）
    // ---------------- AABB 相关成员变量 ----------------
    private double _StartAabbW; // 起始宽度
    /// <summary>
    /// The AABB fields are written by _ApplyAabbBox after degenerate extents are widened, so width
    /// and height are never below MinInteractiveSpan.
    /// </summary>
    private double _StartAabbH; // 起始高度
    /// <summary>
    /// The min corner is the fixed gizmo origin for AABB scaling and the base that moves with the
    /// drag in AABB move previews.
    /// </summary>
    private Pnt _StartAabbMin; // 起始包围盒左下角（世界坐标）
    private Pnt _StartAabbMax; // 起始包围盒右上角（世界坐标）
    // 预览状态
    private bool _IsScaling = false;
    /// <summary>
    /// While any of these flags is true, _UpdateActions leaves the start fields and the gizmo
    /// alone.
    /// </summary>
    private bool _IsMoving = false;
    private bool _IsRotating = false;
    private bool _IsSkewing = false;
    private double _CurrentSkewAngle = 0;
    private int _SkewHandleIndex;

    // 剪切时的 OBB 预览线条
    private HintLine[]? _SkewObbLines;

    // 预览角点和线条（替代 Shape）
    private Pnt[]? _PreviewCorners;
    /// <summary>
    /// Four lines drawn as a closed loop through _PreviewCorners; null when no preview is shown.
    /// </summary>
    private HintLine[]? _PreviewObbLines;

    // 预览状态：Body 绝对位姿（缩放/旋转/平移后的真实位姿）
    private Pnt? _PreviewBodyPosition;
    /// <summary>
    /// Preview pose that the finish handlers copy to the body; a null position means no preview was
    /// produced for the current drag.
    /// </summary>
    private Quaternion? _PreviewBodyRotation;

    // 缩放预览状态（与 Shape 解耦，用于 SurfaceScaleMap）
    private double _PreviewScaleX;
    /// <summary>
    /// Scale and skew that _ProcessAABBScale or _ApplySkewTransform derive and the finish handlers
    /// write to the entity.
    /// </summary>
    private double _PreviewScaleY;
    /// <summary>
    /// In degrees; the stored value is atan of the shear coefficient, so a coefficient of 1 becomes
    /// 45.
    /// </summary>
    private double _PreviewSkewAngle;   // 度，X 剪切 atan(δkx)
    private double _PreviewSkewAngleY;  // 度，Y 剪切 atan(δky)

    /// <summary>
    /// Handles only publications whose parts list Entity among their affected shapes, compared by
    /// reference.
    /// </summary>
    private void _ObjectEditPublishing(ObjectEditPublication publication)
    {
        if (!publication.Parts.SelectMany(static part => part.AffectedShapes)
            .Any(shape => ReferenceEquals(shape, Entity)))
        { return; }

        // From here until the publication finishes, _UpdateActions does nothing.
        _PreparedPublication = publication;
        // The Finished callback clears the field and rebuilds the gizmo, but only when this
        // publication is still the stored one, so an older publication finishing after a newer one
        // cannot clear the newer one.
        publication.Finished += () =>
        {
            if (!ReferenceEquals(_PreparedPublication, publication)) { return; }
            _PreparedPublication = null;
            _UpdateActions();
        };
    }

    /// <summary>
    /// Creates the four solid blue preview lines once and adds them to the editor. When the gizmo
    /// has any surface projection, no lines are created, and _UpdatePreviewLines then does nothing.
    /// </summary>
    private void _EnsurePreviewLines()
    {
        if (_ScaleAction?.SurfaceProjection?.RequiresChartInput == true) { return; }
        // 柱面/平面缩放预览始终显示经过变换（matrix）的矩形轮廓线。
        if(_ScaleAction?.SurfaceProjection is not null){ return; }
        if (_PreviewObbLines is null)
        {
            _PreviewObbLines = new HintLine[4];
            for (int i = 0; i < 4; i++)
            {
                _PreviewObbLines[i] = new(WorkspaceController, HintStyle.Solid)
                {
                    Color = Colors.ActionBlue
                };
                Add(_PreviewObbLines[i]);
            }
        }
    }

    /// <summary>
    /// Connects corner i to corner (i + 1) % 4, so the four corners must be given in order around
    /// the shape; it returns silently while the lines do not exist.
    /// </summary>
    private void _UpdatePreviewLines(Pnt[] corners)
    {
        if (_PreviewObbLines is null || corners is null) { return; }
        for (int i = 0; i < 4; i++)
        {
            _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
        }
    }

    /// <summary>
    /// Also clears _PreviewCorners, so the next preview starts with no corners left over from the
    /// last one.
    /// </summary>
    private void _RemovePreviewLines()
    {
        if (_PreviewObbLines is not null)
        {
            foreach (var line in _PreviewObbLines)
            {
                if (line is not null) { Remove(line); }
            }
            _PreviewObbLines = null;
        }
        _PreviewCorners = null;
    }


    /// <summary>
    /// Opens the property panel for the edited curve.
    /// </summary>
    protected override void OnStart()
    {
        CreatePanel<CurvePropertyPanel>(Entity);
    }

    protected override void OnToolsStart()
    {
        // The subscriptions come before _ShowActions so that the first shape change or publication
        // after the gizmo appears is already seen.
        Shape.ShapeChanged += _Shape_ShapeChanged;
        ObjectEditTransaction.Publishing += _ObjectEditPublishing;
        _ShowActions();
    }

    /// <summary>
    /// Undoes everything OnToolsStart and the handlers set up: HUD labels, preview and skew lines,
    /// flags, gizmo events, and the shape and publication subscriptions.
    /// </summary>
    protected override void OnToolsStop()
    {
        _HudElements!.ForEach(Remove!);
        _HudElements!.Fill(null!);
        _RemovePreviewLines();
        // The flags are cleared so that a later start takes a fresh snapshot in _UpdateActions.
        _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
        if (_SkewObbLines is not null)
        {
            foreach (var line in _SkewObbLines)
            {
                if (line is not null) { Remove(line); }
            }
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
        ObjectEditTransaction.Publishing -= _ObjectEditPublishing;
        _PreparedPublication = null;
    }

    /// <summary>
    /// Rebuilds the gizmo only when the changed shape is this editor's entity; _UpdateActions still
    /// returns early during a drag or a pending publication.
    /// </summary>
    private void _Shape_ShapeChanged(Shape shape)
    {
        if (ReferenceEquals(shape, Entity))
        {
            _UpdateActions();
        }
    }

    /// <summary>
    /// 开启深度编辑（节点编辑）
    /// </summary>
    public void EnterNodeEditMode()
    {
        // 停止当前的缩放/移动/旋转动作
        if (_ScaleAction is not null)
        {
            // The gizmo is stopped and released before the node edit tool is started.
            _ScaleAction.Stop();
            _ScaleAction = null;
        }

        // 启动节点编辑器
        CurveNodeEditTool nodeEdit = new(Entity);
        WorkspaceController.StartTool(nodeEdit);
    }

    /// <summary>
    /// 判断是否可以为当前图形开启节点深度编辑
    /// </summary>
    public bool CanEnterNodeEditMode()
    {
        // A null Entity gives false, as does missing path data.
        return Entity?.HasPathData == true;
    }

    /// <summary>
    /// Without a body, all actions stop and the gizmo reference is dropped. Otherwise the gizmo is
    /// created and wired once, and its box is refreshed on every call.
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
            _ScaleAction = new(true, Entity.Body);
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
            // The hint is chosen from the new gizmo's mode and box type before the action starts.
            _UpdateHintMessage();
            StartAction(_ScaleAction);
        }

        _UpdateActions();
    }

    /// <summary>
    /// 将 Dim2 点变换到 Body 局部坐标
    /// </summary>
    private Pnt _TransformToBodyLocal(Pnt2d pt, double scaleX, double scaleY, double skewAngleX, double skewAngleY)
    {
        // Applies the 2x2 matrix [[scaleX, kx], [ky, scaleY]], where kx and ky are the tangents of
        // the skew angles given in degrees. For example, point (2, 1) with both scales 1 and
        // skewAngleX 45 gives kx = 1, so the result is (3, 1, 0).
        double kx = Math.Tan(skewAngleX.ToRad());
        double ky = Math.Tan(skewAngleY.ToRad());

        // OCCT 约定：
        // skewAngleX 是绕 Y 轴的旋转，影响 x 分量
        // skewAngleY 是绕 X 轴的旋转，影响 y 分量
        double newX = pt.X * scaleX + pt.Y * kx;
        double newY = pt.Y * scaleY + pt.X * ky;
        return new(newX, newY, 0);
    }

    /// <summary>
    /// 获取 Body 局部坐标系下的四个角点
    /// Body 局部坐标 = Dim2 坐标 × Scale + Skew
    /// </summary>
    private Pnt[] _GetLocalCorners()
    {
        // Uses the entity's current scale and skew, whereas _GetStartLocalCorners uses the
        // snapshot from _UpdateActions. Both read _StartLocalBox, so they only agree while the
        // entity is unchanged since that snapshot.
        double minX = 0, minY = 0, maxX = 0, maxY = 0;
        _StartLocalBox.Get(ref minX, ref minY, ref maxX, ref maxY);
        _ExpandDegenerateExtents(ref minX, ref minY, ref maxX, ref maxY);

        Pnt2d c0 = new(minX, minY);
        Pnt2d c1 = new(maxX, minY);
        Pnt2d c2 = new(maxX, maxY);
        Pnt2d c3 = new(minX, maxY);

        return
        [
            _TransformToBodyLocal(c0, Entity.ScaleX, Entity.ScaleY, Entity.SkewAngle, Entity.SkewAngleY),
            _TransformToBodyLocal(c1, Entity.ScaleX, Entity.ScaleY, Entity.SkewAngle, Entity.SkewAngleY),
            _TransformToBodyLocal(c2, Entity.ScaleX, Entity.ScaleY, Entity.SkewAngle, Entity.SkewAngleY),
            _TransformToBodyLocal(c3, Entity.ScaleX, Entity.ScaleY, Entity.SkewAngle, Entity.SkewAngleY)
        ];
    }

    /// <summary>
    /// Widens any axis shorter than MinInteractiveSpan around its centre. For example, x range 4 to
    /// 4.2 has centre 4.1 and becomes 3.6 to 4.6; longer axes are left as they are.
    /// </summary>
    private static void _ExpandDegenerateExtents(
        ref double minX,
        ref double minY,
        ref double maxX,
        ref double maxY)
    {
        if (maxX - minX < MinInteractiveSpan)
        {
            double center = (minX + maxX) * 0.5;
            minX = center - MinInteractiveSpan * 0.5;
            maxX = center + MinInteractiveSpan * 0.5;
        }

        if (maxY - minY < MinInteractiveSpan)
        {
            double center = (minY + maxY) * 0.5;
            minY = center - MinInteractiveSpan * 0.5;
            maxY = center + MinInteractiveSpan * 0.5;
        }
    }

    private static void _ExpandDegenerateWorldExtents(
        ref double minX,
        ref double minY,
        ref double minZ,
        ref double maxX,
        ref double maxY,
        ref double maxZ)
    {
        _ExpandDegenerateExtents(ref minX, ref minY, ref maxX, ref maxY);
        // Z uses its own, much smaller span of 1e-3, so a flat shape at z = 0 gets a z range of
        // -0.0005 to 0.0005 and yields a box that is not void.
        if (maxZ - minZ < 1.0e-3)
        {
            double center = (minZ + maxZ) * 0.5;
            minZ = center - 5.0e-4;
            maxZ = center + 5.0e-4;
        }
    }

    /// <summary>
    /// Finds the Dim2 bounds from the first source that works. Baked base bounds are used when no
    /// transient paths exist; otherwise wires are rebuilt from the curve paths; otherwise the BRep
    /// is measured. A missing BRep gives the unit box (0,0) to (1,1).
    /// </summary>
    private Bnd_Box2d _ComputeBaseBox()
    {
        // Baked bounds are skipped whenever transient paths exist, so a shape being edited is
        // measured from its current paths.
        if (Entity.TransientCurvePaths is null
            && Entity.TryGetBakedBaseBounds(
                out double minX,
                out double minY,
                out double maxX,
                out double maxY))
        {
            Bnd_Box2d box = new();
            box.Add(new Pnt2d(minX, minY));
            box.Add(new Pnt2d(maxX, maxY));
            return box;
        }

        var currentCurvePaths = Entity.TransientCurvePaths ?? Entity.GetCurvePaths();
        if (currentCurvePaths is not null && currentCurvePaths.Count > 0)
        {
            // An empty path list, a null rebuild or a void wire box all fall through to the BRep
            // route below.
            var baseWires = Boolean2DTool.RebuildAsWires(currentCurvePaths, false);
            if (baseWires != null)
            {
                var box3d = new Bnd_Box();
                // AddOptimal is called with triangulation used and shape tolerance ignored, so the
                // box follows the geometry rather than being padded by edge tolerances.
                BRepBndLib.AddOptimal(baseWires, box3d, true, false);

                if (!box3d.IsVoid())
                {
                    double wireMinX = 0, wireMinY = 0, wireMinZ = 0, wireMaxX = 0, wireMaxY = 0, wireMaxZ = 0;
                    box3d.Get(
                        ref wireMinX,
                        ref wireMinY,
                        ref wireMinZ,
                        ref wireMaxX,
                        ref wireMaxY,
                        ref wireMaxZ);
                    Bnd_Box2d box2d = new();
                    box2d.Add(new Pnt2d(wireMinX, wireMinY));
                    box2d.Add(new Pnt2d(wireMaxX, wireMaxY));
                    return box2d;
                }
            }
        }

        // A null BRep here means no bounds were found at all, and the unit box keeps later
        // divisions by width and height finite.
        TopoDS_Shape? shape = Entity.GetBRep();
        if (shape is null)
        {
            Bnd_Box2d emptyBox = new();
            emptyBox.Add(new Pnt2d(0, 0));
            emptyBox.Add(new Pnt2d(1, 1));
            return emptyBox;
        }

        // 得到 BRep 实际的在 Dim2 坐标系下的包围盒（包含基础偏差和路径在 Dim2 中的坐标）
        Bnd_Box box_unscaled = new();
        BRepBndLib.AddOptimal(shape, box_unscaled, true, false);

        double ux_min = 0, uy_min = 0, uz_min = 0, ux_max = 0, uy_max = 0, uz_max = 0;
        box_unscaled.Get(ref ux_min, ref uy_min, ref uz_min, ref ux_max, ref uy_max, ref uz_max);

        // With identity scale and no skew, the BRep box is already in the required space and no
        // transform is needed.
        if (Math.Abs(Entity.ScaleX - 1.0) < 1e-9 && Math.Abs(Entity.ScaleY - 1.0) < 1e-9 &&
            Math.Abs(Entity.SkewAngle) < 1e-9 && Math.Abs(Entity.SkewAngleY) < 1e-9)
        {
            // 无剪切且无非均匀缩放，直接返回真实的包围盒
            var box = new Bnd_Box2d();
            box.Add(new Pnt2d(ux_min, uy_min));
            box.Add(new Pnt2d(ux_max, uy_max));
            return box;
        }

        // 拥有剪切或非均匀缩放，通过真实的 Trsf 把 BRep 扭转到 Body 坐标系中再求 AABB
        double kx = Math.Tan(Entity.SkewAngle.ToRad());
        // Angles are stored in degrees; tangents turn them into the same shear coefficients that
        // _TransformToBodyLocal uses.
        double ky = Math.Tan(Entity.SkewAngleY.ToRad());
        double sx = Entity.ScaleX;
        double sy = Entity.ScaleY;

        // OCCT Dimの坐标是 Dim2 -> Local Body -> World
        // 我们只想把 Dim2 的 BRep 变成 Local Body，因此通过直接构造 gp_GTrsf 避免 GeomLib_Tool 的奇异矩阵异常
        gp_GTrsf gtrsf = new();
        // Row 1 is (sx, kx) and row 2 is (ky, sy), the same matrix as _TransformToBodyLocal: x' =
        // x*sx + y*kx, y' = x*ky + y*sy. Z stays 1.
        gtrsf.SetValue(1, 1, sx); // gp_GTrsf 从 1 开始索引!
        gtrsf.SetValue(1, 2, kx);
        gtrsf.SetValue(2, 1, ky);
        gtrsf.SetValue(2, 2, sy);
        gtrsf.SetValue(3, 3, 1.0);

        // After inversion, geometry shaped by that matrix is mapped back to unscaled, unskewed
        // coordinates. The resulting box is then in the space that _GetLocalCorners later pushes
        // forward through the matrix again.
        gtrsf.Invert();

        // The third argument asks the builder to copy the shape, so the entity's own BRep is not
        // altered.
        BRepBuilderAPI_GTransform gtransform = new(shape, gtrsf, true);
        TopoDS_Shape localShape = gtransform.Shape();

        Bnd_Box localBox = new();
        BRepBndLib.AddOptimal(localShape, localBox , true,false);

        double lx_min = 0, ly_min = 0, lz_min = 0, lx_max = 0, ly_max = 0, lz_max = 0;
        localBox.Get(ref lx_min, ref ly_min, ref lz_min, ref lx_max, ref ly_max, ref lz_max);

        var results = new Bnd_Box2d();
        results.Add(new Pnt2d(lx_min, ly_min));
        results.Add(new Pnt2d(lx_max, ly_max));
        return results;
    }

    /// <summary>
    /// A mode change, for example to rotate, needs a different box layout, so the gizmo state and
    /// hint are rebuilt and the view is redrawn.
    /// </summary>
    private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode args)
    {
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

    /// <summary>
    /// Takes a snapshot of the body pose, scale, skew and base box, then sets the gizmo for the
    /// current mode: a world box for rotate, an axis-aligned box for AABB, an oriented box
    /// otherwise.
    /// </summary>
    private void _UpdateActions()
    {
        // A pending publication postpones the refresh; its Finished callback calls this method
        // again.
        if (_ScaleAction is null) { return; }
        if (_PreparedPublication is not null) { return; }

        // 只有非操作状态下才更新状态（操作完成由 Finished 事件触发）
        if (!_IsScaling && !_IsMoving && !_IsRotating && !_IsSkewing)
        {
            // These start fields are what every preview handler measures its changes against.
            _StartPosition = Entity.Body!.Position;
            _StartRotation = Entity.Body!.Rotation;
            _StartSkewAngle = Entity.SkewAngle;
            _StartSkewAngleY = Entity.SkewAngleY;
            _StartScaleX = Entity.ScaleX;
            _StartScaleY = Entity.ScaleY;
            _IsDragInitialized = false;

            // The base box must exist before the mode branches, because OBB corners and every
            // later drag read it.
            _StartLocalBox = _ComputeBaseBox();

            if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
            {
                // Baked bounds avoid measuring the BRep; the BRep is used only when baked bounds
                // are missing.
                if (_TryGetLightweightWorldBox(out var lightweightRotateBox))
                {
                    _ApplyRotateBox(lightweightRotateBox);
                }
                else
                {
                    _UpdateRotateBoxFromBRep();
                }
            }
            else if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                // AABB 模式
                // 计算图形实际的轴对齐包围盒
                _UpdateActionsForAABB();
            }
            else
            {
                // OBB 模式
                _UpdateActionsForOBB();
            }
        }
    }

    /// <summary>
    /// Turns the parallelogram of local corners into an upright box, a world transform and a shear.
    /// For corners p0 (0,0), p1 (4,0), p3 (1,2): width 4, dirX (1,0), coordX 1, coordY 2, so the
    /// height is 2, the shear ratio is 0.5, and the gizmo gets atan(0.5) ≈ 0.464 with no rotation
    /// and a translation to p0.
    /// </summary>
    private void _UpdateActionsForOBB()
    {
        Pnt[] localCorners = _GetLocalCorners();
        // 计算 OBB 参数
        Pnt p0 = localCorners[0];
        Pnt p1 = localCorners[1];
        Pnt p3 = localCorners[3];
        var vX = new Vec(p0, p1);
        var vY = new Vec(p0, p3);

        // A zero-length bottom edge falls back to the world X direction, so dirY is always a unit
        // perpendicular.
        double width = vX.Magnitude();
        var dirX = width > 1e-9 ? vX.Multiplied(1.0 / width) : new Vec(1, 0, 0);
        var dirY = new Vec(-dirX.Y, dirX.X, 0); // Perpendicular

        double coordX = vY.Dot(dirX);
        double coordY = vY.Dot(dirY);

        // A negative height component means the parallelogram is mirrored, as with a negative
        // ScaleY; the mirror below restores a positive box height.
        bool isInvertedY = coordY < 0;
        double height = Math.Abs(coordY);
        // Width and height are kept at least 1e-3 so the box is not flat and the division for the
        // shear ratio stays finite.
        width = Math.Max(width, 1.0e-3);
        height = Math.Max(height, 1.0e-3);

        // Local Box is always (0,0) - (W,H)
        Bnd_Box localBox = new(Pnt.Origin, new(width, height, 0.1));
        // The name says radians, but the value is the shear ratio coordX / height; its atan is
        // what SetBoxState receives.
        double skewRad = coordX / height;


        Trsf localTrsf = default;
        if (isInvertedY)
        {
            localTrsf.SetMirror(Ax2.ZOX);
        }

        double rotation = Math.Atan2(dirX.Y, dirX.X);
        Trsf rotTrsf = default;
        rotTrsf.SetRotation(Ax1.OZ, rotation);
        // Multiplied applies its argument first, so a point goes through the mirror, then the
        // rotation, then the move to p0.
        localTrsf = rotTrsf.Multiplied(localTrsf);

        Trsf posTrsf = default;
        posTrsf.SetTranslation(p0.ToVec());
        localTrsf = posTrsf.Multiplied(localTrsf);

        // The body placement is applied last, taking the box from body-local coordinates to world
        // coordinates.
        Trsf wTrsf = Entity.Body!.GetTransformation();
        Trsf worldTrsf = wTrsf.Multiplied(localTrsf);

        _ScaleAction!.SetBoxState(localBox, worldTrsf, Math.Atan(skewRad), 0, true);
    }

    /// <summary>
    /// Same decomposition as _UpdateActionsForOBB, but the corners are already in world
    /// coordinates, so no body placement is applied.
    /// </summary>
    private void _UpdateActionsForOBBWithPreviewCorners(Pnt[] worldCorners)
    {
        Pnt p0 = worldCorners[0];
        Pnt p1 = worldCorners[1];
        Pnt p3 = worldCorners[3];
        var vX = new Vec(p0, p1);
        var vY = new Vec(p0, p3);

        double width = vX.Magnitude();
        var dirX = width > 1e-9 ? vX.Multiplied(1.0 / width) : new Vec(1, 0, 0);
        var dirY = new Vec(-dirX.Y, dirX.X, 0);

        double coordX = vY.Dot(dirX);
        double coordY = vY.Dot(dirY);

        bool isInvertedY = coordY < 0;
        double height = Math.Abs(coordY);
        width = Math.Max(width, 1.0e-3);
        height = Math.Max(height, 1.0e-3);

        // Local Box is always (0,0) - (W,H)
        Bnd_Box localBox = new(Pnt.Origin, new(width, height, 0.1));
        double skewRad = coordX / height;

        Trsf localTrsf = default;
        if (isInvertedY)
        {
            localTrsf.SetMirror(Ax2.ZOX);
        }

        double rotation = Math.Atan2(dirX.Y, dirX.X);
        Trsf rotTrsf = default;
        rotTrsf.SetRotation(Ax1.OZ, rotation);
        localTrsf = rotTrsf.Multiplied(localTrsf);

        Trsf posTrsf = default;
        posTrsf.SetTranslation(p0.ToVec());
        localTrsf = posTrsf.Multiplied(localTrsf);

        _ScaleAction!.SetBoxState(localBox, localTrsf, Math.Atan(skewRad), 0, true);
    }

    /// <summary>
    /// Baked bounds are tried first. Without a BRep the gizmo is switched to OBB mode and set up
    /// that way; a void box returns and leaves the gizmo as it was.
    /// </summary>
    private void _UpdateActionsForAABB()
    {
        if (_TryGetLightweightWorldBox(out var lightweightBox))
        {
            _ApplyAabbBox(lightweightBox);
            return;
        }

        TopoDS_Shape? shape = Entity.Body!.GetTransformedBRep();
        if (shape is null || shape.IsNull())
        {
            _ScaleAction!.BoxType = BoxScaleLiveAction.BoundingBoxType.OBB;
            _UpdateActionsForOBB();
            return;
        }

        Bnd_Box aabb = new();
        // Add, unlike the AddOptimal used elsewhere, may give a looser box that includes
        // tolerances.
        BRepBndLib.Add(shape, aabb);

        // An empty shape yields a void Bnd_Box, which would give NaNs from Get(); skip it.
        if (aabb.IsVoid())
        {
            return;
        }

        _ApplyAabbBox(aabb);
    }

    /// <summary>
    /// Returns false when the entity has no baked transformed bounds. Otherwise the four corners of
    /// that body-local rectangle are placed in the world and boxed. For a rotated body this box
    /// encloses the rotated rectangle and is larger than it.
    /// </summary>
    private bool _TryGetLightweightWorldBox(out Bnd_Box box)
    {
        box = null!;
        if (!Entity.TryGetBakedTransformedBounds(
            out double minX,
            out double minY,
            out double maxX,
            out double maxY))
        {
            return false;
        }

        Trsf placement = Entity.Body!.GetTransformation();
        Pnt[] localCorners =
        [
            new(minX, minY, 0),
            new(maxX, minY, 0),
            new(maxX, maxY, 0),
            new(minX, maxY, 0)
        ];
        box = new();
        foreach (var local in localCorners)
        {
            box.Add(local.Transformed(placement));
        }

        // A void box, which four added points should not produce, is treated like missing bounds.
        return !box.IsVoid();
    }

    /// <summary>
    /// Sets the gizmo as a world-axis box with no rotation or skew, anchored at the min corner, and
    /// stores its extents as the reference for _ProcessAABBScale. The box is flat in z.
    /// </summary>
    private void _ApplyAabbBox(Bnd_Box aabb)
    {
        if (aabb is null || aabb.IsVoid())
        {
            return;
        }

        double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
        aabb.Get(ref minX, ref minY, ref minZ,
            ref maxX, ref maxY, ref maxZ);
        _ExpandDegenerateWorldExtents(
            ref minX,
            ref minY,
            ref minZ,
            ref maxX,
            ref maxY,
            ref maxZ);
        _StartAabbMin = new Pnt(minX, minY, minZ);
        _StartAabbMax = new Pnt(maxX, maxY, maxZ);

        // Width and height are at least MinInteractiveSpan after widening, so the scale ratios in
        // _ProcessAABBScale never divide by zero.
        _StartAabbW = maxX - minX;
        _StartAabbH = maxY - minY;

        _ScaleAction!.SetBoxState(
            new Bnd_Box(Pnt.Origin, new(_StartAabbW, _StartAabbH, 0)),
            new Trsf(_StartAabbMin.ToVec()), 0, 0, true);
    }

    /// <summary>
    /// The world BRep box is used when baked bounds are missing; an empty BRep leaves the gizmo
    /// unchanged.
    /// </summary>
    private void _UpdateRotateBoxFromBRep()
    {
        var wTrsf = Entity.Body!.GetTransformedBRep();
        if (wTrsf is null || wTrsf.IsNull()) { return; }
        Bnd_Box aabb = new();
        BRepBndLib.Add(wTrsf, aabb);
        _ApplyRotateBox(aabb);
    }

    /// <summary>
    /// The box goes to the gizmo in world coordinates, so its transformation and skew are reset
    /// first. The rotation centre is the box centre in x and y, placed at z = 0.
    /// </summary>
    private void _ApplyRotateBox(Bnd_Box worldBox)
    {
        if (worldBox is null || worldBox.IsVoid()) { return; }
        _ScaleAction!.Transformation = default;
        _ScaleAction.SkewX = 0;
        _ScaleAction.SkewY = 0;

        Pnt min = worldBox.CornerMin();
        Pnt max = worldBox.CornerMax();

        double minX = min.X,
               minY = min.Y,
               minZ = min.Z,
               maxX = max.X,
               maxY = max.Y,
               maxZ = max.Z;
        _ExpandDegenerateWorldExtents(
            ref minX,
            ref minY,
            ref minZ,
            ref maxX,
            ref maxY,
            ref maxZ);
        worldBox = new();
        worldBox.Add(new Pnt(minX, minY, minZ));
        worldBox.Add(new Pnt(maxX, maxY, maxZ));

        _ScaleAction.Box = worldBox;
        _ScaleAction.RotationCenter = new((minX + maxX) / 2, (minY + maxY) / 2, 0);
    }

    /// <summary>
    /// The hint matches the same three-way choice that _UpdateActions makes.
    /// </summary>
    private void _UpdateHintMessage()
    {
        if (_ScaleAction is null) { return; }

        if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
        {
            SetHintMessage(Resources.Localization.Strings.Hint_Rotate_Black_Tilt);
        }
        else if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
        {
            SetHintMessage(Resources.Localization.Strings.Hint_AABB_Scale_Green);
        }
        else
        {
            SetHintMessage(Resources.Localization.Strings.Hint_OBB_Scale_Red);
        }
    }

    private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
    {
        // The flag goes up before any work, so a refresh triggered during the drag leaves the
        // start snapshot alone.
        _IsScaling = true;
        if (_ScaleAction!.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
        {
            _ProcessAABBScale(args);
        }
        else
        {
            _ProcessOBBScale(args);
        }
        // Does nothing unless the surface projection needs chart input and the scale branch
        // produced a preview position.
        _UpdateSurfaceScalePreview();
    }

    /// <summary>
    /// 获取操作开始时的局部坐标角点（用于操作过程中的计算）
    /// </summary>
    private Pnt[] _GetStartLocalCorners()
    {
        // Same corners as _GetLocalCorners, but built from the start scale and skew, so they stay
        // fixed during a drag even if the entity changes.
        double minX = 0, minY = 0, maxX = 0, maxY = 0;
        _StartLocalBox.Get(ref minX, ref minY, ref maxX, ref maxY);
        _ExpandDegenerateExtents(ref minX, ref minY, ref maxX, ref maxY);

        Pnt2d c0 = new(minX, minY);
        Pnt2d c1 = new(maxX, minY);
        Pnt2d c2 = new(maxX, maxY);
        Pnt2d c3 = new(minX, maxY);

        return
        [
            _TransformToBodyLocal(c0, _StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY),
            _TransformToBodyLocal(c1, _StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY),
            _TransformToBodyLocal(c2, _StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY),
            _TransformToBodyLocal(c3, _StartScaleX, _StartScaleY, _StartSkewAngle, _StartSkewAngleY)
        ];
    }
    private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
    {
        SetHintMessage(Resources.Localization.Strings.Hint_OBB_Mode_Snap);

        // All measurements below use the start corners, so each preview is computed from the
        // drag's total DeltaSum and not from the previous preview.
        var localCorners = _GetStartLocalCorners().ToArray();
        var p0 = localCorners[0];
        var p1 = localCorners[1];
        var p3 = localCorners[3];

        Vec vX = new Vec(p0, p1);
        Vec vY = new Vec(p0, p3);

        double localW = vX.Magnitude();
        double localH = vY.Magnitude();

        // The handle side is latched on the first event, so the sign flip below stays the same for
        // the whole drag.
        if (!_IsDragInitialized)
        {
            _IsDragInvertedX = args.Direction.X < 0;
            _IsDragInvertedY = args.Direction.Y < 0;
            _IsDragInitialized = true;
        }

        // For a handle with negative direction, the two negative factors cancel. DeltaSum 5 on
        // direction X -1 gives delta.X = 5, the same as on direction X +1, so equal DeltaSum
        // values change the size the same way on either side.
        XY delta = new XY(
            args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
            args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1)
        );

        // Shift scales about the centre; both opposite sides move, so the size changes by twice
        // the delta.
        bool isCenterScale = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
        if (isCenterScale)
        {
            delta.Multiply(2.0);
        }

        // Ctrl rounds the resulting width or height to the grid step and turns that back into a
        // delta, so the final size lands on the grid whatever size the shape started at.
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            if (delta.X != 0)
            {
                double projectedW = localW + delta.X;
                projectedW = Maths.RoundToNearest(projectedW, WorkspaceController.Workspace.GridStep);
                delta.X = projectedW - localW;
            }
            if (delta.Y != 0)
            {
                double projectedH = localH + delta.Y;
                projectedH = Maths.RoundToNearest(projectedH, WorkspaceController.Workspace.GridStep);
                delta.Y = projectedH - localH;
            }
        }

        double targetW = localW + delta.X;
        double targetH = localH + delta.Y;

        // Targets near zero are pushed to ±1e-3 with their sign kept. Math.Sign(0) is 0, so an
        // exact zero is set to 1e-3 separately below.
        if (Math.Abs(targetW) < 1e-3)
        {
            targetW = 1e-3 * Math.Sign(targetW);
        }
        if (Math.Abs(targetH) < 1e-3)
        {
            targetH = 1e-3 * Math.Sign(targetH);
        }
        if (targetW == 0) targetW = 1e-3;
        if (targetH == 0) targetH = 1e-3;

        // Ratios against the start edge lengths; a negative target gives a negative ratio, which
        // mirrors the shape across the anchor.
        double sx = targetW / Math.Max(localW, 1e-9);
        double sy = targetH / Math.Max(localH, 1e-9);


        // Anchor factors are fractions along vX and vY from p0 to the point that stays fixed: 0
        // keeps the p0 side, 1 keeps the opposite side, 0.5 keeps the middle.
        double anchorFactorX = 0.0;
        double anchorFactorY = 0.0;

        if (isCenterScale)
        {
            anchorFactorX = 0.5;
            anchorFactorY = 0.5;
        }
        else
        {
            if (args.Direction.X > 0) anchorFactorX = 0.0; // "Right" side is moving, so Left side is fixed anchor
            else if (args.Direction.X < 0) anchorFactorX = 1.0; // "Left" side is moving, so Right side is fixed anchor
            else anchorFactorX = 0.5;

            if (args.Direction.Y > 0) anchorFactorY = 0.0; // "Up" side is moving, so Bottom side is fixed anchor
            else if (args.Direction.Y < 0) anchorFactorY = 1.0; // "Down" side is moving, so Top side is fixed anchor
            else anchorFactorY = 0.5;
        }

        // Zero-width edge guard for basis projections
        double denom = vX.X * vY.Y - vX.Y * vY.X;
        // denom is the 2D cross product of the edge vectors, zero when they are parallel. The
        // anchor is p0 + fx*vX + fy*vY.
        Pnt anchorOBB = p0.Translated(vX.Multiplied(anchorFactorX).Added(vY.Multiplied(anchorFactorY)));

        Pnt[] skewedCorners = new Pnt[4];
        // Parallel edges cannot be solved by Cramer's rule, so corners are split along an
        // orthonormal frame built from vX instead.
        if (Math.Abs(denom) < 1e-10)
        {
            // vX and vY are parallel (happens when kx or ky reaches 90 degrees), standard projection breaks down.
            Vec e1n = vX.Normalized();
            // e2n is vX's direction turned by 90 degrees in the XY plane.
            Vec e2n = new Vec(-e1n.Y, e1n.X, 0);
            for (int i = 0; i < 4; i++)
            {
                Vec vCorner = new Vec(anchorOBB, localCorners[i]);
                double localX = vCorner.Dot(e1n) * sx;
                double localY = vCorner.Dot(e2n) * sy;

                skewedCorners[i] = anchorOBB.Translated(e1n.Multiplied(localX).Added(e2n.Multiplied(localY)));
            }
        }
        else
        {
            for (int i = 0; i < 4; i++)
            {
                // Parallel Dragging: Vary scaling independently but keep basis crossing.
                Vec vCorner = new Vec(anchorOBB, localCorners[i]);

                // Cramer's rule writes the corner offset as a*vX + b*vY. With vX (4,0), vY (1,2),
                // denom 8 and offset (5,2): a = (10 - 2)/8 = 1 and b = (8 - 0)/8 = 1; a is then
                // scaled by sx and b by sy.
                double localIdx_X = (vCorner.X * vY.Y - vCorner.Y * vY.X) / denom;
                double localIdx_Y = (vX.X * vCorner.Y - vX.Y * vCorner.X) / denom;

                // Scaling the coefficients rather than world axes keeps the shear of the
                // parallelogram while each edge direction is stretched.
                Vec skewedCornerVec = vX.Multiplied(localIdx_X * sx).Added(vY.Multiplied(localIdx_Y * sy));

                skewedCorners[i] = anchorOBB.Translated(skewedCornerVec);
            }
        }

        // Unifying rotation globally (World) to resolve intersecting/collapsing edges during extreme skews
        Trsf rotTrsf = new Trsf(_StartRotation, _StartPosition.ToVec());
        // The start pose moves the body-local corners into the world, the form _ApplySkewTransform
        // expects.
        Pnt[] worldCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            worldCorners[i] = skewedCorners[i].Transformed(rotTrsf);
        }

        // Turns the world corners back into preview scale, skew and position, and stores them as
        // _PreviewCorners with lines drawn.
        _ApplySkewTransform(worldCorners, true);

        // _ApplySkewTransform has just set _PreviewCorners to these corners, so the gizmo follows
        // the same parallelogram.
        var preview = _PreviewCorners ?? worldCorners;
        _UpdateActionsForOBBWithPreviewCorners(preview);

        // Absolute values, because a flipped target carries a negative size.
        _UpdateHudForOBB(Math.Abs(targetW), Math.Abs(targetH));
    }

    private void _UpdateHudForOBB(double w, double h)
    {
        if (_HudElements![0] is null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]!);
        }
        _HudElements[0]!.SetValue($"W: {w:F2}, H: {h:F2}");
    }

    /// <summary>
    /// Scales the world-axis box of the shape and works out the body scale, skew and position that
    /// give that result. Flips become negative sizes, and Shift scales about the centre.
    /// </summary>
    private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
    {
        SetHintMessage(Resources.Localization.Strings.Hint_AABB_Mode_Flip);

        if (!_IsDragInitialized)
        {
            _IsDragInvertedX = args.Direction.X < 0;
            _IsDragInvertedY = args.Direction.Y < 0;
            _IsDragInitialized = true;
        }

        // 1. Calculate the AABB scale factors first to determine the new intended Anchor
        XY delta = new XY(
            args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
            args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1)
        );

        bool isCenterScale = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
        if (isCenterScale)
        {
            delta.Multiply(2.0);
        }

        // With start width 10 and delta.X 5, the width is 15 and scaleX is 1.5. A delta of -15
        // gives width -5 and scaleX -0.5, a flip across the anchor.
        double aabbW = _StartAabbW + delta.X;
        double aabbH = _StartAabbH + delta.Y;

        double scaleX = aabbW / _StartAabbW;
        double scaleY = aabbH / _StartAabbH;

        // The ratios keep at least ±0.001 with their sign; an exact zero becomes 0.001 below,
        // because Math.Sign(0) is 0.
        if (Math.Abs(scaleX) < 0.001) scaleX = 0.001 * Math.Sign(scaleX);
        if (Math.Abs(scaleY) < 0.001) scaleY = 0.001 * Math.Sign(scaleY);

        if (scaleX == 0) scaleX = 0.001;
        if (scaleY == 0) scaleY = 0.001;

        // 2. Base Anchor: The fixed corner relative to the direction of drag
        double anchorX = _IsDragInvertedX ? _StartAabbMax.X : _StartAabbMin.X;
        // The fixed side is opposite the dragged handle: the max side when the handle points
        // negative, the min side otherwise.
        double anchorY = _IsDragInvertedY ? _StartAabbMax.Y : _StartAabbMin.Y;

        if (isCenterScale)
        {
            anchorX = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
            anchorY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
        }

        // 3. Transform Internal Skewing Basis
        double sx = _StartScaleX;
        // These start values describe the body matrix [[sx, kx], [ky, sy]] before the drag.
        double sy = _StartScaleY;
        double kx = Math.Tan(_StartSkewAngle.ToRad());
        double ky = Math.Tan(_StartSkewAngleY.ToRad());

        // The origin plus each matrix column, (sx, ky) and (kx, sy), placed in the world with the
        // start pose, so the world scale can act on the body's axes.
        Pnt localOrigin = new Pnt(0, 0, 0);
        Pnt localOX = new Pnt(sx, ky, 0);
        Pnt localOY = new Pnt(kx, sy, 0);

        Trsf startWorldTrsf = new Trsf(_StartRotation, _StartPosition.ToVec());
        localOrigin.Transform(startWorldTrsf);
        localOX.Transform(startWorldTrsf);
        localOY.Transform(startWorldTrsf);

        // Scales world X and Y about the anchor; z is left as it is.
        void TransformAxis(ref Pnt p)
        {
            p.X = anchorX + (p.X - anchorX) * scaleX;
            p.Y = anchorY + (p.Y - anchorY) * scaleY;
        }

        TransformAxis(ref localOrigin);
        TransformAxis(ref localOX);
        TransformAxis(ref localOY);

        // 4. Decompose the projected basis to extract New Skew Angles (independent Anisotropic)
        _PreviewBodyPosition = localOrigin;

        // The scaled origin is the new body position; the two vectors are the scaled columns in
        // world coordinates.
        Vec vecOX = new Vec(localOrigin, localOX);
        Vec vecOY = new Vec(localOrigin, localOY);

        // The scale preview does not change the body, so its rotation is still the start rotation,
        // and removing it gives the columns in body axes.
        Trsf undoRotTrsf = new Trsf(Entity.Body!.Rotation, Vec.Zero).Inverted();
        vecOX.Transform(undoRotTrsf);
        vecOY.Transform(undoRotTrsf);

        // The first column gives ScaleX and the Y shear tangent. A rotated body scaled along world
        // X therefore gets skew terms here instead of a pure scale change.
        _PreviewScaleX = vecOX.X;
        _PreviewSkewAngleY = Math.Atan(vecOX.Y).ToDeg(); // OX gets angle from Y's skew

        // The second column gives ScaleY and the X shear tangent, matching how
        // _TransformToBodyLocal uses kx and ky.
        _PreviewScaleY = vecOY.Y;
        _PreviewSkewAngle = Math.Atan(vecOY.X).ToDeg(); // OY gets angle from X's skew

        // 5. Visualize Preview (Local Shape)
        bool isInvertedX = _IsDragInvertedX;
        // The preview shows the scaled world box itself, not the shape's rotated outline.
        bool isInvertedY = _IsDragInvertedY;
        Pnt[] cornersLocal = new Pnt[4];

        // The branches keep corner order (min-x/min-y first, counter-clockwise) for every
        // handle side. aabbW and aabbH may be negative after a flip.
        if (isCenterScale)
        {
            // Centred on the anchor; with width 15, height 8 and anchor (0,0), the corners run
            // from (-7.5,-4) to (7.5,4).
            cornersLocal[0] = new Pnt(anchorX - aabbW / 2.0, anchorY - aabbH / 2.0, 0);
            cornersLocal[1] = new Pnt(anchorX + aabbW / 2.0, anchorY - aabbH / 2.0, 0);
            cornersLocal[2] = new Pnt(anchorX + aabbW / 2.0, anchorY + aabbH / 2.0, 0);
            cornersLocal[3] = new Pnt(anchorX - aabbW / 2.0, anchorY + aabbH / 2.0, 0);
        }
        else if (!isInvertedX && !isInvertedY)
        {
            // Min corner fixed: the box grows toward +X and +Y.
            cornersLocal[0] = new Pnt(anchorX, anchorY, 0);
            cornersLocal[1] = new Pnt(anchorX + aabbW, anchorY, 0);
            cornersLocal[2] = new Pnt(anchorX + aabbW, anchorY + aabbH, 0);
            cornersLocal[3] = new Pnt(anchorX, anchorY + aabbH, 0);
        }
        else if (isInvertedX && !isInvertedY)
        {
            // Max X fixed: the box extends to the left of the anchor.
            cornersLocal[0] = new Pnt(anchorX - aabbW, anchorY, 0);
            cornersLocal[1] = new Pnt(anchorX, anchorY, 0);
            cornersLocal[2] = new Pnt(anchorX, anchorY + aabbH, 0);
            cornersLocal[3] = new Pnt(anchorX - aabbW, anchorY + aabbH, 0);
        }
        else if (!isInvertedX && isInvertedY)
        {
            // Max Y fixed: the box extends below the anchor.
            cornersLocal[0] = new Pnt(anchorX, anchorY - aabbH, 0);
            cornersLocal[1] = new Pnt(anchorX + aabbW, anchorY - aabbH, 0);
            cornersLocal[2] = new Pnt(anchorX + aabbW, anchorY, 0);
            cornersLocal[3] = new Pnt(anchorX, anchorY, 0);
        }
        else
        {
            // Max corner fixed: the box extends left and down from the anchor.
            cornersLocal[0] = new Pnt(anchorX - aabbW, anchorY - aabbH, 0);
            cornersLocal[1] = new Pnt(anchorX, anchorY - aabbH, 0);
            cornersLocal[2] = new Pnt(anchorX, anchorY, 0);
            cornersLocal[3] = new Pnt(anchorX - aabbW, anchorY, 0);
        }

        // These corners stay as _PreviewCorners for _UpdateSurfaceScalePreview, which runs next
        // and may remove the lines again.
        _PreviewCorners = cornersLocal;
        _EnsurePreviewLines();
        _UpdatePreviewLines(cornersLocal);

        // 6. Update Transformation Gizmos on the newly established local space
        Vec anchorDelta = new Vec();
        // C# binds && before ||, so the origin shifts by -delta on a side whose handle points
        // negative, or in centre mode. For example, dragging the min-X side out by 5 moves the
        // origin 5 to the left.
        if (delta.X != 0 && _IsDragInvertedX || isCenterScale) anchorDelta.X -= delta.X;
        if (delta.Y != 0 && _IsDragInvertedY || isCenterScale) anchorDelta.Y -= delta.Y;
        // In centre mode each side moves by half of the doubled delta.
        if (isCenterScale) anchorDelta.Scale(0.5);

        // The gizmo box needs positive sizes, so it takes the absolute values, at least 0.001.
        var absAabbW = Math.Max(Math.Abs(aabbW), 0.001);
        var absAabbH = Math.Max(Math.Abs(aabbH), 0.001);

        // 取原点（左下方）并考虑缩放发生反转的情况
        var gizmoOrigin = _StartAabbMin.Translated(anchorDelta);
        // After a flip the negative size is added to the origin, so the gizmo box still spans from
        // its min corner.
        if (aabbW < 0) gizmoOrigin.X += aabbW;
        if (aabbH < 0) gizmoOrigin.Y += aabbH;

        // The handles redraw around the preview box before the entity changes.
        _ScaleAction!.SetBoxState(
            new Bnd_Box(Pnt.Origin, new(absAabbW, absAabbH, 0)),
            new Trsf(gizmoOrigin.ToVec()), 0, 0, true);

        // The readout shows the signed ratios, so a flip appears as a negative scale.
        if (_HudElements![0] is null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]!);
        }
        _HudElements[0]!.SetValue($"Scale: {scaleX:F2} x {scaleY:F2}");
    }

    /// <summary>
    /// For surface projections that need chart input, gives the gizmo a point map for the artwork
    /// preview. A world point goes into the start body frame, back through the inverse start matrix
    /// to Dim2, forward through the preview matrix, and out to the world at the preview position.
    /// </summary>
    private void _UpdateSurfaceScalePreview()
    {
        if (_ScaleAction!.SurfaceProjection?.RequiresChartInput != true
            || _PreviewBodyPosition is null)
        {
            return;
        }

        // Both poses use the start rotation; only the position and the 2x2 matrix change between
        // them.
        var inversePose = new Trsf(_StartRotation, _StartPosition.ToVec()).Inverted();
        var previewPose = new Trsf(_StartRotation, _PreviewBodyPosition.Value.ToVec());
        double startKX = Math.Tan(_StartSkewAngle * Math.PI / 180.0);
        double startKY = Math.Tan(_StartSkewAngleY * Math.PI / 180.0);
        double determinant = _StartScaleX * _StartScaleY - startKX * startKY;
        // A zero determinant means the start matrix has no inverse, so no preview is sent.
        if (Math.Abs(determinant) < 1.0e-15) { return; }
        double newKX = Math.Tan(_PreviewSkewAngle * Math.PI / 180.0);
        double newKY = Math.Tan(_PreviewSkewAngleY * Math.PI / 180.0);
        _ScaleAction.UpdateSurfaceArtworkPreview(point =>
        {
            Pnt local = point.Transformed(inversePose);
            // Inverse of [[sx, kx], [ky, sy]] by cofactors. With start scale 2, no skew and local
            // (4, 6): localX = 4*2/4 = 2 and localY = 6*2/4 = 3.
            double localX = (local.X * _StartScaleY - local.Y * startKX) / determinant;
            double localY = (local.Y * _StartScaleX - local.X * startKY) / determinant;
            Pnt bodyPoint = new(
                localX * _PreviewScaleX + localY * newKX,
                localX * newKY + localY * _PreviewScaleY,
                0);
            return bodyPoint.Transformed(previewPose);
        }, _CancelSurfaceArtwork);
        // The projected preview takes the place of the outline lines.
        _RemovePreviewLines();
    }

    /// <summary>
    /// Writes the preview scale, skew and position to the entity, either through an edit
    /// transaction for chart-mapped 3D backing or by direct assignment, then clears the preview and
    /// rebuilds the gizmo.
    /// </summary>
    private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
    {
        _IsScaling = false;

        // The flag starts true when no preview position exists and becomes true after a direct
        // assignment; a commit needs it together with a non-zero DeltaSum.
        bool positionChanged = !_PreviewBodyPosition.HasValue;
        if (_PreviewBodyPosition.HasValue)
        {
            // When CanApplyVectorUnionAffine refuses the values, a warning is shown and the entity
            // is left unchanged.
            if (Entity.CanApplyVectorUnionAffine(_PreviewScaleX, _PreviewScaleY, _PreviewSkewAngle, _PreviewSkewAngleY))
            {
                // Chart-mapped backing models get the affine edit and the placement edit together
                // in one transaction.
                if (Entity.Engraving?.Enable3D == true
                    && Entity.Engraving.Model3D is CustomBackingModel customModel
                    && customModel.HasChartMapping)
                {
                    try
                    {
                        // With the flag raised, a shape change during the transaction does not
                        // rebuild the start state; finally lowers it even when mapping fails or is
                        // cancelled.
                        _IsScaling = true; // Keep the preview overlay through the rebake.
                        var body = Entity.Body!;
                        var model = (Model)body.OwnerDocument!;
                        ObjectEditTransaction.Apply(model,
                            [
                                Entity.PrepareAffineEdit(model, _PreviewScaleX, _PreviewScaleY,
                                    _PreviewSkewAngle, _PreviewSkewAngleY),
                                body.PreparePlacementEdit(model, Entity, _PreviewBodyPosition.Value,
                                    body.Rotation)
                            ]);
                    }
                    catch (SurfaceMappingException ex)
                    {
                        // A mapping failure is traced and shown to the user; cancellation is
                        // ignored.
                        Trace.TraceWarning("Mapped artwork scale: {0}", ex);
                        Messages.Error(ex.Message);
                    }
                    catch (OperationCanceledException) { }
                    finally { _IsScaling = false; }
                }
                else
                {
                    // Direct assignment leaves the commit to CommitChanges below.
                    Entity.Body!.Position = _PreviewBodyPosition.Value;
                    Entity.ScaleX = _PreviewScaleX;
                    Entity.ScaleY = _PreviewScaleY;
                    Entity.SkewAngle = _PreviewSkewAngle;
                    Entity.SkewAngleY = _PreviewSkewAngleY;
                    positionChanged = true;
                }
            }
            else
            {
                Messages.Warning("该缩放或斜切会放大向量组合的离散误差；请先拆分向量组合，变换原对象后再重新组合。");
            }
        }

        // Preview state is cleared before _UpdateActions takes a new snapshot from the applied
        // values.
        _RemovePreviewLines();
        _PreviewBodyPosition = null;

        if (positionChanged && !args.DeltaSum.IsEqual(0.0, double.Epsilon))
        {
            CommitChanges();
        }

        _UpdateHintMessage();
        _UpdateActions();
    }

    /// <summary>
    /// Given to the gizmo as the cancel callback for surface artwork previews. It drops every
    /// preview, the HUD and the hint and rebuilds the gizmo from the unchanged entity; _IsSkewing
    /// is left as it is.
    /// </summary>
    private void _CancelSurfaceArtwork()
    {
        _IsScaling = _IsMoving = _IsRotating = false;
        _PreviewBodyPosition = null;
        _PreviewBodyRotation = null;
        _RemovePreviewLines();
        _HudElements!.ForEach(Remove!);
        _HudElements!.Fill(null!);
        RemoveHintMessage();
        _UpdateActions();
    }

    /// <summary>
    /// Moves a preview of the body by the drag's total delta, with optional grid snapping, and
    /// keeps the gizmo box in step.
    /// </summary>
    private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
    {
        _IsMoving = true;
        SetHintMessage(Resources.Localization.Strings.Hint_DragInsideBBox_Move);

        Vec trsDo = args.DeltaSum;

        // Ctrl rounds the resulting position to the grid and turns it back into a delta, so the
        // body lands on grid points rather than moving in grid-sized steps.
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
        {
            double projectedX = Maths.RoundToNearest(_StartPosition.X + trsDo.X, WorkspaceController.Workspace.GridStep);
            double projectedY = Maths.RoundToNearest(_StartPosition.Y + trsDo.Y, WorkspaceController.Workspace.GridStep);
            trsDo = new Vec(projectedX - _StartPosition.X, projectedY - _StartPosition.Y, 0);
        }

        // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
        Vec trsLocal = trsDo;

        // The position comes from the start position plus the total delta, so the result does not
        // depend on how many events came before.
        Pnt targetPos = _StartPosition.Translated(trsLocal);
        _PreviewBodyPosition = targetPos;

        // Surface artwork previews get the same world translation.
        sender.UpdateSurfaceArtworkPreview(new Trsf(trsLocal), _CancelSurfaceArtwork);

        // 获取当前的局部角点（_StartLocalBox 对应的是操作前的 Body 状态）
        Pnt[] localCorners = _GetStartLocalCorners();

        // 构建变换：局部坐标 -> 目标位置
        Trsf worldTransform = new(Entity.Body!.Rotation);
        // Current rotation plus target position places the start corners where the moved body will
        // be.
        worldTransform.SetTranslationPart(targetPos.ToVec());

        // 变换角点
        Pnt[] worldCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            worldCorners[i] = localCorners[i].Transformed(worldTransform);
        }

        // These world corners are drawn as the outline of the moved shape.
        _PreviewCorners = worldCorners;
        _EnsurePreviewLines();
        _UpdatePreviewLines(worldCorners);

        // In AABB mode the world box just moves; in OBB mode the oriented box is rebuilt around
        // the preview position.
        if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
        {
            // AABB 模式：包围盒原点随平移一起移动
            Pnt newAabbMin = _StartAabbMin.Translated(trsLocal);
            // DuringDrag sets the gizmo state while the drag is still running.
            _ScaleAction.SetTransformationDuringDrag(new Trsf(newAabbMin.ToVec()));
        }
        else
        {
            // OBB 模式：保持局部偏移对齐（原点永远为 0,0），仅更新 World
            _UpdateActionsForOBBWithPreview();
        }
    }

    /// <summary>
    /// Like _UpdateActionsForOBB, but it uses the start corners and places them at
    /// _PreviewBodyPosition with the body's rotation; a move preview must have set that position
    /// first.
    /// </summary>
    private void _UpdateActionsForOBBWithPreview()
    {
        Pnt[] localCorners = _GetStartLocalCorners();
        // 计算 OBB 参数
        Pnt p0 = localCorners[0];
        Pnt p1 = localCorners[1];
        Pnt p3 = localCorners[3];
        var vX = new Vec(p0, p1);
        var vY = new Vec(p0, p3);

        double width = vX.Magnitude();
        var dirX = width > 1e-9 ? vX.Multiplied(1.0 / width) : new Vec(1, 0, 0);
        var dirY = new Vec(-dirX.Y, dirX.X, 0); // Perpendicular

        double coordX = vY.Dot(dirX);
        double coordY = vY.Dot(dirY);

        bool isInvertedY = coordY < 0;
        double height = Math.Abs(coordY);
        width = Math.Max(width, 1.0e-3);
        height = Math.Max(height, 1.0e-3);

        // Local Box is always (0,0) - (W,H)
        Bnd_Box localBox = new(Pnt.Origin, new(width, height, 0.1));
        double skewRad = coordX / height;

        Trsf localTrsf = default;
        if (isInvertedY)
        {
            localTrsf.SetMirror(Ax2.ZOX);
        }

        double rotation = Math.Atan2(dirX.Y, dirX.X);
        Trsf rotTrsf = default;
        rotTrsf.SetRotation(Ax1.OZ, rotation);
        localTrsf = rotTrsf.Multiplied(localTrsf);

        Trsf cornerTrsf = default;
        cornerTrsf.SetTranslation(p0.ToVec());
        localTrsf = cornerTrsf.Multiplied(localTrsf);

        Pnt targetPos = _PreviewBodyPosition!.Value;
        Trsf posTrsf = new(Entity.Body!.Rotation);
        posTrsf.SetTranslationPart(targetPos.ToVec());

        Trsf worldTrsf = posTrsf.Multiplied(localTrsf);

        // The DuringDrag form updates the box while the move is still running.
        _ScaleAction!.SetBoxStateDuringDrag(localBox, worldTrsf, Math.Atan(skewRad), 0);
    }

    /// <summary>
    /// The gizmo's surface placement handler gets the preview position first; only if it declines
    /// is the position set on the body and committed.
    /// </summary>
    private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
    {
        _IsMoving = false;
        bool surfaceHandled = _PreviewBodyPosition is { } placement
            && sender.HandleSurfacePlacement(placement, Entity.Body!.Rotation);
        // Without a preview position the body stays where it is.
        if (!surfaceHandled && _PreviewBodyPosition is { } previewPlacement)
        { Entity.Body!.Position = previewPlacement; }
        _RemovePreviewLines();
        _PreviewBodyPosition = null;

        // A commit needs a non-zero total drag within 1e-10.
        if (!surfaceHandled
            && !args.DeltaSum.IsEqual(Vec.Zero, 1.0e-10, 1.0e-10))
        { CommitChanges(); }

        _UpdateActions();
    }

    /// <summary>
    /// Rotates a preview of the body about the gizmo centre on world Z, with 15-degree steps while
    /// Shift is held.
    /// </summary>
    private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        if (!_IsRotating)
        {
            _IsRotating = true;
        }

        // DeltaSum is the total angle in radians since the drag began.
        double delta = args.DeltaSum;

        // 按住 Shift 时旋转步进为 15°（0.2618 rad = 15°）
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
        {
            const double snapStep = 15.0 * Math.PI / 180.0;
            // For example, 0.3 rad / 0.2618 rounds to 1 step, so the preview uses 0.2618 rad.
            delta = Math.Round(delta / snapStep) * snapStep;
        }

        // The same rotation turns the body position, the outline corners and the surface artwork,
        // so all three stay together.
        Pnt center = args.RotationCenter;
        var rotTrsf = new Trsf();
        rotTrsf.SetRotation(new Ax1(center, Dir.DZ), delta);
        sender.UpdateSurfaceArtworkPreview(rotTrsf, _CancelSurfaceArtwork);

        // 计算预览的 Body 绝对位姿
        Pnt newBodyPos = _StartPosition.Transformed(rotTrsf);
        // deltaQ is multiplied on the left, so the world Z rotation is applied after the start
        // rotation.
        var deltaQ = new Quaternion(Dir.DZ.ToVec(), delta);
        Quaternion newRotation = deltaQ.Multiplied(_StartRotation);

        _PreviewBodyPosition = newBodyPos;
        _PreviewBodyRotation = newRotation;

        // 获取局部角点
        Pnt[] localCorners = _GetLocalCorners();
        // The body is not changed during the preview, so its current transform is the start pose.
        Trsf worldTransform = Entity.Body!.GetTransformation();
        // 构建当前角点
        Pnt[] currentCorners = new Pnt[4];
        Bnd_Box previewBox = new();

        for (int i = 0; i < 4; i++)
        {
            // local -> start rotated world
            Pnt p = localCorners[i].Transformed(worldTransform);
            // apply rotation transform
            currentCorners[i] = p.Transformed(rotTrsf);
            previewBox.Add(currentCorners[i]);
        }

        // The rotated corners form the outline preview.
        _PreviewCorners = currentCorners;
        _EnsurePreviewLines();
        _UpdatePreviewLines(currentCorners);

        if (_HudElements![0] is null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]!);
        }
        // Shows the snapped angle in degrees.
        _HudElements[0]!.SetValue($"Rotation: {delta * 180 / Math.PI:F1}°");
    }

    /// <summary>
    /// The gizmo's surface placement handler gets the preview pose first, falling back to the
    /// body's current values where no preview was made; only if it declines is the pose set on the
    /// body and committed.
    /// </summary>
    private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        _IsRotating = false;

        bool surfaceHandled = sender.HandleSurfacePlacement(
            _PreviewBodyPosition ?? Entity.Body!.Position,
            _PreviewBodyRotation ?? Entity.Body!.Rotation);
        if (!surfaceHandled && _PreviewBodyPosition.HasValue)
        { Entity.Body!.Position = _PreviewBodyPosition.Value; }
        if (!surfaceHandled && _PreviewBodyRotation.HasValue)
        { Entity.Body!.Rotation = _PreviewBodyRotation.Value; }
        _RemovePreviewLines();
        _PreviewBodyPosition = null;
        _PreviewBodyRotation = null;

        // A commit needs a non-zero total angle within 1e-10.
        if (!surfaceHandled && !args.DeltaSum.IsEqual(0.0, 1.0e-10))
        { CommitChanges(); }

        _UpdateActions();
    }

    /// <summary>
    /// Shears the world corners of the shape along world axes from a mid-edge handle. The first
    /// event of a drag takes a snapshot of the corners and their world box and creates the shear
    /// outline; every event turns the shear into preview scale, skew and position.
    /// </summary>
    private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        if (!_IsSkewing)
        {
            _IsSkewing = true;
            // The handle index is stored once per drag.
            _SkewHandleIndex = args.HandleIndex;

            // World corners are taken from the entity's current scale and skew with the body
            // placement.
            Trsf worldTrsf = Entity.Body!.GetTransformation();
            Pnt[] localCorners = _GetLocalCorners();
            _StartCorners = new Pnt[4];
            _StartBox = new Bnd_Box();
            for (int i = 0; i < 4; i++)
            {
                _StartCorners[i] = localCorners[i].Transformed(worldTrsf);
                _StartBox.Add(_StartCorners[i]);
            }

            // These lines belong to the shear alone and are removed in the skew finish handler and
            // in OnToolsStop.
            _SkewObbLines = new HintLine[4];
            for (int i = 0; i < 4; i++)
            {
                _SkewObbLines[i] = new(WorkspaceController, HintStyle.Solid)
                {
                    Color = Colors.ActionBlue
                };
                Add(_SkewObbLines[i]);
            }
        }

        SetHintMessage(Resources.Localization.Strings.Hint_DragMidpoints_Skew);

        // DeltaSum is the total angle in radians.
        double rawTheta = args.DeltaSum;

        // 按住 Shift 时剪切步进为 5°（0.0873 rad = 5°）
        if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
        {
            // Shift snaps to multiples of 5 degrees, in the same way as the rotation snap.
            const double snapStep = 5.0 * Math.PI / 180.0;
            rawTheta = Math.Round(rawTheta / snapStep) * snapStep;
        }

        double RotateDeltaSum = rawTheta;
        // Handles 5 and 6 use the opposite sign, so one drag direction gives the same shear sense
        // on every handle.
        if (args.HandleIndex == 5 || args.HandleIndex == 6)
        {
            RotateDeltaSum = -RotateDeltaSum; // Invert rotation for right/top drag
        }

        double theta = RotateDeltaSum;

        _CurrentSkewAngle = theta;

        // The shear is measured from the world box of the start corners, not from the body's local
        // axes.
        Pnt min = _StartBox.CornerMin();
        Pnt max = _StartBox.CornerMax();
        // The tangent turns the angle into an offset per unit of distance.
        var tan = Math.Tan(theta);
        Pnt[] skewedCorners = new Pnt[4];

        for (int i = 0; i < 4; i++)
        {
            Pnt p = _StartCorners[i];

            double x = p.X;
            double y = p.Y;
            // Each handle keeps one side of the box fixed and shifts corners in proportion to
            // their distance from it.
            switch (args.HandleIndex)
            {
                // X shift grows with distance below max Y, so the top edge stays fixed.
                case 4: // Shear + (N)
                    x = p.X + (max.Y - p.Y) * tan;
                    break;
                // Y shift grows with distance left of max X, so the right edge stays fixed.
                case 5: // Shear - (S)
                    y = p.Y + (max.X - p.X) * tan;
                    break;
                // X shift grows with distance above min Y, so the bottom edge stays fixed; at θ =
                // 0.1 a corner 10 units up moves about 1.003.
                case 6: // Shear + (E)
                    x = p.X + (p.Y - min.Y) * tan;
                    break;
                // Y shift grows with distance right of min X, so the left edge stays fixed.
                case 7: // Shear - (W)
                    y = p.Y + (p.X - min.X) * tan;
                    break;
            }
            skewedCorners[i] = new Pnt(x, y, 0);
        }

        // 4. 更新 OBB 可视化线条

        for (int i = 0; i < 4; i++)
        {
            // Closed loop in corner order, as for the preview lines.
            _SkewObbLines![i].Set(skewedCorners[i], skewedCorners[(i + 1) % 4]);
        }

        // 5. 更新 Gizmo Box (用于显示操作手柄)

        Bnd_Box skewedBox = new();
        foreach (var p in skewedCorners)
        {
            skewedBox.Add(p);
        }

        // The handles follow the world box of the sheared corners.
        _ScaleAction!.Box = skewedBox;

        // 清除 Localized Transformation
        _ScaleAction.Transformation = default;
        // The box is given in world coordinates, so the transformation and skews are reset to
        // identity and zero.
        _ScaleAction.SkewX = 0;
        _ScaleAction.SkewY = 0;

        if (_HudElements![0] is null)
        {
            _HudElements[0] = new LabelHudElement();
            Add(_HudElements[0]!);
        }
        // After the readout, _ApplySkewTransform turns the sheared corners into preview scale,
        // skew and position.
        _HudElements[0]!.SetValue($"Skew: {theta * 180 / Math.PI:F1}°");

        // 预览时应用变换
        _ApplySkewTransform(skewedCorners, true);
    }

    /// <summary>
    /// Applies the skew preview directly and commits it if CanApplyVectorUnionAffine allows, then
    /// removes the shear and preview lines and rebuilds the gizmo.
    /// </summary>
    private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
    {
        _IsSkewing = false;

        // 仅在预览有位移/变化时才提交命令（全对象/整条预览）
        if (_PreviewBodyPosition.HasValue)
        {
            // A commit happens only when a preview position exists.
            if (Entity.CanApplyVectorUnionAffine(_PreviewScaleX, _PreviewScaleY, _PreviewSkewAngle, _PreviewSkewAngleY))
            {
                // These five values come from _ApplySkewTransform; they are assigned before
                // CommitChanges records them.
                Entity.Body!.Position = _PreviewBodyPosition.Value;
                Entity.ScaleX = _PreviewScaleX;
                Entity.ScaleY = _PreviewScaleY;
                Entity.SkewAngle = _PreviewSkewAngle;
                Entity.SkewAngleY = _PreviewSkewAngleY;
                CommitChanges();
            }
            else
            {
                Messages.Warning("该缩放或斜切会放大向量组合的离散误差；请先拆分向量组合，变换原对象后再重新组合。");
            }
        }

        // 隐藏预览 OBB
        if (_SkewObbLines is not null)
        {
            // Shear lines are removed separately from the preview lines.
            foreach (var line in _SkewObbLines)
            {
                if (line is not null)
                {
                    Remove(line);
                }
            }
            _SkewObbLines = null;
        }

        // 清除预览状态（释放内存）
        _RemovePreviewLines();
        _PreviewBodyPosition = null;
        // The start corners are dropped; the next skew drag takes a new snapshot.
        _StartCorners = null!;

        // 重新更新 gizmo 位置到当前图形实际位置
        _UpdateActions();
    }

    /// <summary>
    /// 应用剪切变换
    /// 将预览的剪切后的角点映射为实际的剪切变换
    /// OCCT 约定：
    /// - skewedCorners[] 是 OBB 可视化旋转/包裹后的 World 角点
    /// - _StartLocalBox 是图形 (Dim2) 的局部逻辑包围盒
    /// - 计算的剪切 Trsf 是直接应用在 Body.Position 上的
    /// </summary>
    private void _ApplySkewTransform(Pnt[] skewedCorners, bool isPreview = false)
    {
        // 将剪切角点从 World 投射回相对于 Body 的 Local 坐标系中，剥离操作开始时的自身旋转
        Trsf undoRotTrsf = new Trsf(_StartRotation, Vec.Zero).Inverted();
        // Turns four world corners into a body scale, skew and position that map the Dim2 start
        // box onto them. Corner 0 must be the min/min corner and corners 1 and 3 its neighbours
        // along X and Y. The corners are first brought into the start body frame by removing the
        // start position and rotation.
        Pnt[] localSkewedCorners = new Pnt[4];
        for (int i = 0; i < 4; i++)
        {
            localSkewedCorners[i] = skewedCorners[i]
                .Translated(_StartPosition.ToVec().Reversed())
                .Transformed(undoRotTrsf);
        }

        // 1. 获取起始逻辑局部包围盒的尺寸 (W, H)
        double startX_min = 0, startY_min = 0, startX_max = 0, startY_max = 0;
        // The widened box has at least MinInteractiveSpan per axis, so these sizes are always the
        // divisors used below.
        _StartLocalBox.Get(ref startX_min, ref startY_min, ref startX_max, ref startY_max);
        _ExpandDegenerateExtents(
            ref startX_min,
            ref startY_min,
            ref startX_max,
            ref startY_max);
        double localW = Math.Max(startX_max - startX_min, 1e-9);
        double localH = Math.Max(startY_max - startY_min, 1e-9);

        // 2. 计算剪切后的基向量 (相对于新的 Body 局部坐标原点)
        // 局部：左下角(startX_min, startY_min), 右下角(startX_max, startY_min), 左上角(startX_min, startY_max)
        Vec vecX = new Vec(localSkewedCorners[0], localSkewedCorners[1]); // p_right - p_left
        // vecX and vecY are the images of the box's bottom and left edges.
        Vec vecY = new Vec(localSkewedCorners[0], localSkewedCorners[3]); // p_top - p_left

        // 最终仿射矩阵：M_final = [ vecX / localW, vecY / localH ]
        // 拆解为缩放和剪切
        double scaleX = vecX.X / localW;
        // The columns vecX / W and vecY / H give the matrix [[scaleX, skewY], [skewX, scaleY]].
        // With W 10, H 5, vecX (20,0) and vecY (5,5): scaleX 2, skewX 0, skewY 1, scaleY 1.
        double scaleY = vecY.Y / localH;
        double skewX = vecX.Y / localW;
        double skewY = vecY.X / localH;

        // 3. 计算新的 Body Position
        // 剪切操作发生在角点上，Dim2 坐标系的原点平移量 = M_final * startLocalOrigin - startLocalOrigin
        double newOriginX = startX_min * scaleX + startY_min * skewY;
        // The box's min corner maps to M times (minX, minY). With min (1,2) and the matrix above,
        // that gives (2 + 2, 0 + 2) = (4, 2).
        double newOriginY = startX_min * skewX + startY_min * scaleY;

        Pnt originOffsetLocal = new Pnt(newOriginX, newOriginY, 0);
        Trsf rotTrsf = new Trsf(_StartRotation, Vec.Zero);
        // The offset is rotated into the world with the start rotation.
        Pnt pos_increment = originOffsetLocal.Transformed(rotTrsf);

        // The body position lies that offset back from corner 0; with corner 0 at (10,10) and no
        // rotation, the position is (6,8).
        Pnt finalBodyPosition = skewedCorners[0].Translated(pos_increment.ToVec().Reversed());

        // Preview mode only fills the preview fields and outline; otherwise the entity is changed
        // directly.
        if (isPreview)
        {
            // skewY multiplies Y in the new X, so it becomes SkewAngle (kx), and skewX becomes
            // SkewAngleY, matching _TransformToBodyLocal.
            _PreviewBodyPosition = finalBodyPosition;
            _PreviewScaleX = scaleX;
            _PreviewScaleY = scaleY;
            _PreviewSkewAngle = Math.Atan(skewY).ToDeg();
            _PreviewSkewAngleY = Math.Atan(skewX).ToDeg();
            _PreviewCorners = skewedCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(skewedCorners);
        }
        else
        {
            // Same mapping as the preview branch, written straight to the entity without a commit.
            Entity.ScaleX = scaleX;
            Entity.ScaleY = scaleY;
            Entity.SkewAngle = Math.Atan(skewY).ToDeg();
            Entity.SkewAngleY = Math.Atan(skewX).ToDeg();
            Entity.Body!.Position = finalBodyPosition;
        }
    }
}
