/*
 * Edits a VectorShape on screen through one BoxScaleLiveAction that offers scaling in an
 * axis-aligned (AABB) or oriented (OBB) box, moving, rotating and skewing. Every gesture runs the
 * same way. _UpdateActions snapshots the body pose, base size and four local corners into the
 * _Start* fields. Preview handlers build new world corners from that snapshot, draw them as hint
 * lines and reposition the action's box without writing to the entity. Finished handlers write the
 * result back as a body pose or as mirror, scale and skew values, commit when the delta is
 * nonzero, and call _UpdateActions again.
 */
#nullable enable
using System;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using static System.Math;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// Editor for VectorShape entities, registered through Register. All interactive state lives in
    /// the fields below and is rebuilt by _UpdateActions after each gesture.
    /// </summary>
    public sealed class VectorShapeEditor : Editor<VectorShape>
    {
        /// <summary>
        /// Two HUD label slots created lazily by _SetHud; every call in this class uses slot 0.
        /// </summary>
        private readonly LabelHudElement[] _HudElements = new LabelHudElement[2];
        private BoxScaleLiveAction? _ScaleAction;
        /// <summary>
        /// Body-local 2D corners in order (0,0), (w,0), (w,h), (0,h) after the shape's linear map.
        /// Index 1 ends the X edge and index 3 ends the Y edge; index 2 is not read when
        /// decomposing.
        /// </summary>
        private Pnt2d[]? _StartPoints;
        private Pnt _StartPosition;
        private Quaternion _StartRotation;
        private double _StartBaseWidth;
        private double _StartBaseHeight;
        /// <summary>
        /// Placement of the OBB handle box relative to the body, recorded by _UpdateActions so an
        /// OBB move can carry the box along without recomputing it.
        /// </summary>
        private Trsf _StartLocalTrsf;
        private Pnt[]? _StartWorldPoints;
        private Bnd_Box? _StartWorldBox;
        /// <summary>
        /// World AABB snapshot taken in AABB mode; AABB scaling and AABB moving are both measured
        /// from these values.
        /// </summary>
        private Pnt _StartAabbMin;
        private Pnt _StartAabbMax;
        private double _StartAabbW;
        private double _StartAabbH;

        /// <summary>
        /// Set while a gesture is running. _UpdateActions returns early while any of them is true,
        /// so ShapeChanged events during a drag cannot overwrite the snapshot.
        /// </summary>
        private bool _IsScaling;
        private bool _IsMoving;
        private bool _IsRotating;
        private bool _IsSkewing;

        // 拖拽状态缓存
        private bool _IsDragInitialized;
        /// <summary>
        /// Sign of the handle direction at the first preview event of a scale drag. It is reset in
        /// _UpdateActions so each drag decides it again.
        /// </summary>
        private bool _IsDragInvertedX;
        private bool _IsDragInvertedY;

        private double _CurrentSkewAngle;
        /// <summary>
        /// Skew snapshot in world coordinates, plus the inverse body transform used to bring the
        /// sheared corners back into local space when the skew finishes.
        /// </summary>
        private Bnd_Box? _StartSkewBox;
        private Pnt[]? _StartSkewCorners;
        private Trsf _StartSkewBodyTrsfInv; // 斜切插手临时缓存
        
        /// <summary>
        /// Skew uses its own four outline lines, separate from _PreviewObbLines, and
        /// _CleanupSkewLines removes them.
        /// </summary>
        private HintLine[]? _SkewObbLines;
        // 预览状态
        private Pnt[]? _PreviewCorners;
        private HintLine[]? _PreviewObbLines;
        private Pnt? _PreviewBodyPosition;
        private Quaternion? _PreviewBodyRotation;

        /// <summary>
        /// Creates the four outline lines once per gesture. _RemovePreviewLines sets the array back
        /// to null, so the next gesture creates them again.
        /// </summary>
        private void _EnsurePreviewLines()
        {
            if (_PreviewObbLines is null)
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
            if (_PreviewObbLines is null || corners is null) return;
            for (int i = 0; i < 4; i++)
            {
                // Joins corner i to corner i+1, and the modulo closes the outline from corner 3
                // back to corner 0.
                _PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
            }
        }

        private void _RemovePreviewLines()
        {
            if (_PreviewObbLines is not null)
            {
                foreach (var line in _PreviewObbLines)
                {
                    if (line is not null) Remove(line);
                }
                _PreviewObbLines = null;
            }
            // Also drops the preview corners, so any finished handler that needs them has to read
            // them before this call.
            _PreviewCorners = null;
        }



        /// <summary>
        /// Maps the unit rectangle of the snapshot base size through the shape's mirror, scale and
        /// skew. Example: w=10, h=5, ScaleX=2, ScaleY=1, SkewX=45°, no mirror gives m11=2, m12=2,
        /// m21=0, m22=1 and corners (0,0), (20,0), (30,5), (10,5). Corner 0 is always the origin,
        /// so the result is relative to the body origin. It uses _StartBaseWidth/Height, so
        /// _UpdateActions must have run first.
        /// </summary>
        private Pnt2d[] _GetLocalCornersFromShape()
        {
            var dw = Entity;
            // The 0.001 floor keeps the rectangle from collapsing to zero size.
            double w = Math.Max(0.001, _StartBaseWidth);
            double h = Math.Max(0.001, _StartBaseHeight);
            
            double fx = dw.MirrorX ? -1.0 : 1.0;
            double fy = dw.MirrorY ? -1.0 : 1.0;
            double tanX = Math.Tan(dw.SkewX);
            double tanY = Math.Tan(dw.SkewY);
            
            // Linear Transform Matrix M applied to (dx, dy) to get (w*sx*fx, h*sy*fy)
            // Local = C + [[sx*fx, sx*tanx*fy], [sy*tany*fx, sy*fy]] * [w;h]
            double sx = dw.ScaleX;
            double sy = dw.ScaleY;
            
            double m11 = sx * fx;
            double m12 = sx * tanX * fy;
            double m21 = sy * tanY * fx;
            double m22 = sy * fy;
            
            Pnt2d Apply(double bx, double by) => new Pnt2d(
                m11 * bx + m12 * by,
                m21 * bx + m22 * by);

            return new Pnt2d[4]
            {
                Apply(0, 0),
                Apply(w, 0),
                Apply(w, h),
                Apply(0, h),
            };
        }

        /// <summary>
        /// Inverts _GetLocalCornersFromShape. (corner1 - corner0)/w gives the first matrix column
        /// and (corner3 - corner0)/h the second. The diagonal signs set the mirrors and the
        /// off-diagonals give the skew tangents. Example: w=10, h=5, corners (0,0), (20,0), _,
        /// (10,5) give coefficients 2, 0, 2, 1, so no mirror, ScaleX=2, ScaleY=1, tanX=2/(2·1)=1,
        /// SkewX=45°. It writes only mirror, scale and skew; the corner 0 offset is returned for
        /// the caller to apply.
        /// </summary>
        private bool _ApplyCornersToShape(Pnt2d[] corners, out Vec2d outLocalBodyDelta)
        {
            outLocalBodyDelta = new Vec2d(0, 0);
            if (corners is null || corners.Length != 4) return false;

            var dw = Entity;
            double w = Math.Max(0.001, _StartBaseWidth);
            double h = Math.Max(0.001, _StartBaseHeight);

            // 1. 定位偏移
            outLocalBodyDelta = new Vec2d(corners[0].X, corners[0].Y);

            var origin = corners[0];
            var cx = corners[1];
            var cy = corners[3];

            // 2. 基础缩放 (两个方向独立，通过角点向量投影提取纯量)
            double dx_coeff_x = (cx.X - origin.X) / w;
            double dx_coeff_y = (cx.Y - origin.Y) / w;
            double dy_coeff_x = (cy.X - origin.X) / h;
            double dy_coeff_y = (cy.Y - origin.Y) / h;

            // The mirror flags follow the sign of the diagonal terms, so rawSx and rawSy below
            // come out positive apart from the tiny floor.
            bool mx = dx_coeff_x < 0.0;
            bool my = dy_coeff_y < 0.0;
            double fx = mx ? -1.0 : 1.0;
            double fy = my ? -1.0 : 1.0;
            
            double rawSx = dx_coeff_x * fx;
            double rawSy = dy_coeff_y * fy;

            // Prevent singularity (sx=0) when dragging width from 0 along the height
            if (Math.Abs(rawSx) < 0.000001) 
                rawSx = 0.000001 * (mx ? -1 : 1);
            if (Math.Abs(rawSy) < 0.000001) 
                rawSy = 0.000001 * (my ? -1 : 1);

            // cx = origin + [W*sx*fx; W*sy*tany*fx]
            // cy = origin + [H*sx*tanx*fy; H*sy*fy]
            double tanX_val = rawSx * fy != 0.0 ? dy_coeff_x / (rawSx * fy) : 0.0;
            double tanY_val = rawSy * fx != 0.0 ? dx_coeff_y / (rawSy * fx) : 0.0;
            
            // Protect against singularity (-90 deg or 90 deg shear)
            if (Math.Abs(tanX_val) > 10.0) tanX_val = 10.0 * Math.Sign(tanX_val);
            if (Math.Abs(tanY_val) > 10.0) tanY_val = 10.0 * Math.Sign(tanY_val);

            dw.MirrorX = mx;
            dw.MirrorY = my;
            dw.ScaleX = rawSx;
            dw.ScaleY = rawSy;
            dw.SkewX = Math.Atan(tanX_val);
            dw.SkewY = Math.Atan(tanY_val);

            return true;
        }

        /// <summary>
        /// Moves corner 0 to the origin and moves the body by the same offset, so the shape stays
        /// where the preview showed it while its base corner stays at the body origin. The offset
        /// is a vector, so only the body rotation is applied to it to get the world shift. The
        /// caller's array is changed in place.
        /// </summary>
        private void _ApplyCornersToShapeWithBodyShift(Pnt2d[] corners)
        {
            if (corners is null || corners.Length != 4) return;

            Vec2d localDelta;
            
            // 预偏移：因为 BaseX/Y 其实就是 [0,0] 角点，先平移 BaseX/Y 变量
            localDelta = new Vec2d(corners[0].X, corners[0].Y);
            // A squared-length threshold of 1e-12 means offsets shorter than 1e-6 are not shifted.
            if (localDelta.SquareMagnitude() > 1e-12)
            {
                for (int i = 0; i < 4; i++)
                {
                    corners[i] = new Pnt2d(corners[i].X - localDelta.X, corners[i].Y - localDelta.Y);
                }
                // 因为 BaseX 发生偏移了，我们在物理世界里必须相应补偿 BodyPosition
                var bodyTrsf = new Trsf(Entity.Body.Rotation);
                var shiftVec = new Vec(localDelta.X, localDelta.Y, 0);
                var worldShift = shiftVec.Transformed(bodyTrsf);
                Entity.Body.Position = Entity.Body.Position.Translated(worldShift);
            }

            _ApplyCornersToShape(corners, out _);
        }

        protected override void OnStart()
        {
            CreatePanel<VectorShapePropertyPanel>(Entity);
        }

        /// <summary>
        /// Paired with the unsubscription in OnToolsStop, which keeps the handler from staying
        /// attached after the tools stop.
        /// </summary>
        protected override void OnToolsStart()
        {
            Shape.ShapeChanged += _Shape_ShapeChanged;
            _ShowActions();
        }

        /// <summary>
        /// Tears down in this order: HUD, preview lines, gesture flags, skew lines, all ten action
        /// subscriptions, the action itself, then the shape-change subscription.
        /// </summary>
        protected override void OnToolsStop()
        {
            _HudElements.ForEach(Remove);
            Array.Fill(_HudElements, null);
            _RemovePreviewLines();
            _IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
            _CleanupSkewLines(); // 确保释放占用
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

        private void _Shape_ShapeChanged(Core.Shapes.Shape shape)
        {
            // Reacts only to changes of the edited entity. During a drag _UpdateActions returns
            // early anyway.
            if (ReferenceEquals(shape, Entity)) _UpdateActions();
        }

        private void _CleanupSkewLines()
        {
            if (_SkewObbLines is not null)
            {
                foreach (var line in _SkewObbLines)
                {
                    if (line is not null) Remove(line);
                }
                _SkewObbLines = null;
            }
        }

        /// <summary>
        /// Without a body there is nothing to frame, so all actions stop. Otherwise the action is
        /// created and wired only once, and later calls just refresh it.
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
                _ScaleAction = new BoxScaleLiveAction(true, Entity.Body); // 启用 BBox 变换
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
        /// Takes the snapshot that every later preview is measured from, then sets up the handle
        /// box for the current mode. Rotate mode uses the world AABB of the four corners, centred
        /// on its middle. AABB mode uses the bounds of the transformed shape, and any other box
        /// type uses the oriented local box.
        /// </summary>
        private void _UpdateActions()
        {
            if (_ScaleAction is null) return;

            // 交互中不要强行覆盖位姿与手柄
            if (_IsScaling || _IsMoving || _IsRotating || _IsSkewing) return;

            // 初始化位姿与局部包围盒
            _StartPosition = Entity.Body.Position;
            _StartRotation = Entity.Body.Rotation;
            _StartBaseWidth = Entity.BaseWidth;
            _StartBaseHeight = Entity.BaseHeight;
            _StartPoints = _GetLocalCornersFromShape();
            // Clearing this makes the next scale drag record its handle polarity again.
            _IsDragInitialized = false; // 每次模式/数据重置时重新判断拖拽极性

            // 构建世界坐标 4 点包围盒
            var bodyTrsf = Entity.Body.GetTransformation();
            _StartWorldPoints = new Occt.Pnt[4];
            _StartWorldBox = new Bnd_Box();
            for (int i = 0; i < 4; i++)
            {
                var localPt = new Pnt(_StartPoints[i].X, _StartPoints[i].Y, 0);
                var worldPt = localPt.Transformed(bodyTrsf);
                _StartWorldPoints[i] = worldPt;
                _StartWorldBox.Add(worldPt);
            }

            // 设置 BBox 框体供手柄计算（针对不同模式可能有所不同）
            if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
            {
                _ScaleAction.Box = _StartWorldBox;
                _ScaleAction.Transformation = default;
                _ScaleAction.SkewX = 0.0;
                _ScaleAction.SkewY = 0.0;
                // 将中心点设置为当前包围盒中心
                var min = _StartWorldBox.CornerMin();
                var max = _StartWorldBox.CornerMax();
                // The rotation centre is the box centre in X and Y, with Z set to 0.
                _ScaleAction.RotationCenter = new Pnt((min.X + max.X) / 2.0, (min.Y + max.Y) / 2.0, 0.0);
                SetHintMessage(Strings.Hint_Rotate_Black_Skew);
            }
            else if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                _UpdateActionsForAABB();
                SetHintMessage(Strings.Hint_AABB_Scale_Green);
            }
            else
            {
                _UpdateActionsForOBB();
                SetHintMessage(Strings.Hint_OBB_Scale_LocalAxes);
            }
        }

        private void _UpdateActionsForOBB()
        {
            _UpdateObbActionFromLocalPoints(_StartPoints, true);
        }

        /// <summary>
        /// Splits the local parallelogram into a rotation, a width, a height, a Y-mirror and an
        /// X-skew for the handle box. Example: corners (0,0), (20,0), _, (10,5) give angle 0,
        /// sx=20, sy=5, skew=10, so the box is 20×5 with SkewX=atan(2). The box sits at the local
        /// origin, and Transformation places it in the world as body · translate · rotate · flip,
        /// so the flip is applied first.
        /// </summary>
        private void _UpdateObbActionFromLocalPoints(Pnt2d[]? localPoints, bool recordStartLocalTrsf = false)
        {
            if (localPoints is null || localPoints.Length != 4) return;

            var p00 = new Pnt(localPoints[0].X, localPoints[0].Y, 0.0);
            var p10 = new Pnt(localPoints[1].X, localPoints[1].Y, 0.0);
            var p01 = new Pnt(localPoints[3].X, localPoints[3].Y, 0.0);

            var vecX = new Vec(p00, p10);
            var vecY = new Vec(p00, p01);
            double angle = Math.Atan2(vecX.Y, vecX.X);

            // Handle 纯坐标系还原引起的 Virtual 数据提取
            var axisXrot = vecX.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);
            var axisYrot = vecY.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angle);

            double sx = axisXrot.X; // 一定 >= 0
            double sy = axisYrot.Y; // 此时如果 < 0 代表镜像
            double skew = axisYrot.X;

            bool localMirrorY = sy < 0;
            if (localMirrorY) sy = -sy;

            double boxW = Math.Max(sx, 0.001);
            double boxH = Math.Max(sy, 0.001);
            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(boxW, boxH, 0));

            var tanX = boxH > 1e-9 ? skew / boxH : 0.0;
            _ScaleAction.SkewX = Math.Atan(tanX);
            _ScaleAction.SkewY = 0.0;

            Trsf localFlip = default;
            // Reflecting in the ZOX plane negates local Y, which restores a negative sy made
            // positive above.
            if (localMirrorY) localFlip.SetMirror(Ax2.ZOX);
            Trsf locRot = default;
            locRot.SetRotation(Ax1.OZ, angle);
            localFlip = locRot.Multiplied(localFlip);
            Trsf locTran = default;
            locTran.SetTranslation(p00.ToVec());
            localFlip = locTran.Multiplied(localFlip);

            if (recordStartLocalTrsf)
            {
                _StartLocalTrsf = localFlip;
            }

            _ScaleAction.Transformation = Entity.Body.GetTransformation().Multiplied(localFlip);
        }

        /// <summary>
        /// Frames the world bounds of the transformed shape geometry, falling back to the box of
        /// the four snapshot corners when there is no geometry. The handle box starts at the origin
        /// with size W×H and is translated to the minimum corner; Z depth is dropped from the size
        /// but the minimum Z is kept in the translation.
        /// </summary>
        private void _UpdateActionsForAABB()
        {
            var transformedShape = Entity.Body.GetTransformedBRep();
            var bbox = new Bnd_Box();
            if (transformedShape is not null && !transformedShape.IsNull())
            {
                BRepBndLib.Add(transformedShape, bbox);
            }
            else
            {
                bbox = _StartWorldBox;
            }

            if (bbox.IsVoid()) return;

            double xmin = 0.0, ymin = 0.0, zmin = 0.0, xmax = 0.0, ymax = 0.0, zmax = 0.0;
            bbox.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);

            _StartAabbMin = new Pnt(xmin, ymin, zmin);
            _StartAabbMax = new Pnt(xmax, ymax, zmax);
            _StartAabbW = xmax - xmin;
            _StartAabbH = ymax - ymin;

            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(_StartAabbW, _StartAabbH, 0));
            _ScaleAction.Transformation = new Trsf(_StartAabbMin.ToVec());
            _ScaleAction.SkewX = 0.0;
            _ScaleAction.SkewY = 0.0;
        }

        private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            // Set before any work so ShapeChanged events raised during the preview cannot
            // re-snapshot.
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
        /// Scales the snapshot parallelogram in body-local space along its own edges, keeping an
        /// anchor fixed. It draws the result in world space and reshapes the OBB handle box from
        /// the new local corners, and the entity is left untouched until the drag finishes.
        /// </summary>
        private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
        {
            SetHintMessage(Strings.Hint_OBB_Mode_Snap);
            if (_StartPoints is null) return;

            var startPoints = new Pnt[]
            {
                new Pnt(_StartPoints[0].X, _StartPoints[0].Y, 0.0),
                new Pnt(_StartPoints[1].X, _StartPoints[1].Y, 0.0),
                new Pnt(_StartPoints[2].X, _StartPoints[2].Y, 0.0),
                new Pnt(_StartPoints[3].X, _StartPoints[3].Y, 0.0)
            };

            var p00 = startPoints[0];
            var p10 = startPoints[1];
            var p01 = startPoints[3];

            var axisX0 = new Vec(p00, p10);
            var axisY0 = new Vec(p00, p01);
            double localSx0 = Math.Max(axisX0.Magnitude(), 0.001);
            double localSy0 = Math.Max(axisY0.Magnitude(), 0.001);

            // Example: first event Direction.X=-1, so the X inversion is on. With DeltaSum=3 the X
            // delta is 3·(-1)·(-1)=3, so the delta sign follows DeltaSum whichever side the handle
            // is on.
            if (!_IsDragInitialized)
            {
                _IsDragInvertedX = args.Direction.X < 0;
                _IsDragInvertedY = args.Direction.Y < 0;
                _IsDragInitialized = true;
            }

            var delta = new XY(
                args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
                args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));

            bool centerMode = args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift);
            if (centerMode)
            {
                // With Shift both opposite sides move by the drag amount, so the size change is
                // doubled.
                delta.Multiply(2.0);
            }

            // 1D 吸附逻辑：如果按下 Ctrl，将位移量吸附到整数倍的 GridStep 上
            if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Control))
            {
                // Snaps the resulting edge length to the grid, not the delta. Example: length 10,
                // delta 3.4, grid 1 gives 13.4, which rounds to 13, so the delta becomes 3.
                if (delta.X != 0.0)
                {
                    // 计算目标新长度
                    double targetNewLen = localSx0 + delta.X;
                    // 吸附到最近的 GridStep
                    targetNewLen = Maths.RoundToNearest(targetNewLen, WorkspaceController.Workspace.GridStep);
                    delta.X = targetNewLen - localSx0;
                }
                if (delta.Y != 0.0)
                {
                    double targetNewLen = localSy0 + delta.Y;
                    targetNewLen = Maths.RoundToNearest(targetNewLen, WorkspaceController.Workspace.GridStep);
                    delta.Y = targetNewLen - localSy0;
                }
            }

            double newSx = localSx0 + delta.X;
            double newSy = localSy0 + delta.Y;
            
            // Values within 0.001 of zero are pushed to ±0.001, keeping their sign (plus when
            // exactly 0). A drag across zero therefore mirrors the shape rather than collapsing
            // it.
            if (Math.Abs(newSx) < 0.001) newSx = 0.001 * Math.Sign(newSx == 0 ? 1 : newSx);
            if (Math.Abs(newSy) < 0.001) newSy = 0.001 * Math.Sign(newSy == 0 ? 1 : newSy);

            var sxRatio = newSx / localSx0;
            var syRatio = newSy / localSy0;

            // 确定锚点
            double anchorU, anchorV;
            if (centerMode)
            {
                // 中心模式：无论拉哪个柄，固定中心
                anchorU = 0.5;
                anchorV = 0.5;
            }
            else
            {
                // 标准模式：拉正方向的柄 anchor 是对面的 0，拉负方向的柄 anchor 是 1，拉中间柄是 0.5 维持原样
                anchorU = args.Direction.X > 0 ? 0.0 : (args.Direction.X < 0 ? 1.0 : 0.5);
                anchorV = args.Direction.Y > 0 ? 0.0 : (args.Direction.Y < 0 ? 1.0 : 0.5);
            }

            var axisX = new Vec(p00, p10);
            var axisY = new Vec(p00, p01);

            // Cross product of the two edges; it is zero when the parallelogram has degenerated to
            // a line or a point.
            var det = axisX.X * axisY.Y - axisX.Y * axisY.X;
            // The anchor is given in edge fractions (u, v) of the start parallelogram, for example
            // (0.5, 0.5) for its centre.
            var anchorPt = p00.Translated(axisX.Multiplied(anchorU).Added(axisY.Multiplied(anchorV)));

            var newPoints = new Pnt[4];
            
            if (Math.Abs(det) < 1e-10)
            {
                // --- 当比例缩减至退化线段/点时的子域修复策略 ---
                var uDir = axisX.Magnitude() > 1e-10 ? axisX.Normalized() : new Vec(1, 0, 0);
                var vDir = new Vec(-uDir.Y, uDir.X, 0);
                
                for (int i = 0; i < 4; i++)
                {
                    var vP = new Vec(anchorPt, startPoints[i]);
                    var pu = vP.Dot(uDir) * sxRatio;
                    var pv = vP.Dot(vDir) * syRatio;
                    newPoints[i] = anchorPt.Translated(uDir.Multiplied(pu).Added(vDir.Multiplied(pv)));
                }
            }
            else
            {
                // --- 正常情况下的仿射几何投影 ---
                for (int i = 0; i < 4; i++)
                {
                    var vP = new Vec(anchorPt, startPoints[i]);
                    // P = anchor + u * axisX + v * axisY
                    
                    var u = (vP.X * axisY.Y - vP.Y * axisY.X) / det;
                    var v = (axisX.X * vP.Y - axisX.Y * vP.X) / det;
                    
                    var shiftA = axisX.Multiplied(u * sxRatio);
                    var shiftB = axisY.Multiplied(v * syRatio);
                    
                    var newP = anchorPt.Translated(shiftA.Added(shiftB));
                    newPoints[i] = newP;
                }
            }

            var bodyTrsf = Entity.Body.GetTransformation();
            var worldPoints = new Occt.Pnt[4];
            var localPointsForAction = new Pnt2d[4];
            for (int i = 0; i < 4; i++)
            {
                worldPoints[i] = newPoints[i].Transformed(bodyTrsf);
                localPointsForAction[i] = new Pnt2d(newPoints[i].X, newPoints[i].Y);
            }

            _PreviewCorners = worldPoints;
            _EnsurePreviewLines();
            _UpdatePreviewLines(worldPoints);
            // Called without recording _StartLocalTrsf, so a later move still uses the frame taken
            // before this drag.
            _UpdateObbActionFromLocalPoints(localPointsForAction);
            _SetHud(0, $"{Tr.T("Hud_W")}: {Math.Abs(newSx):F2}  {Tr.T("Hud_H")}: {Math.Abs(newSy):F2}");
        }

        /// <summary>
        /// Scales the four world corners about a world-space anchor along world X and Y. A rotated
        /// shape can therefore end up sheared in its own frame; the finished handler turns that
        /// into ScaleX/ScaleY/SkewX/SkewY through _ApplyCornersToShape.
        /// </summary>
        private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
        {
            SetHintMessage(Strings.Hint_AABB_Mode_SupportsFlip);
            if (!_IsDragInitialized)
            {
                _IsDragInvertedX = args.Direction.X < 0;
                _IsDragInvertedY = args.Direction.Y < 0;
                _IsDragInitialized = true;
            }

            var delta = new XY(
                args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
                args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));

            bool centerMode = args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift);
            if (centerMode)
            {
                delta.Multiply(2.0);
            }

            // 防止原始宽高为0，导致比例计算出 NaN 的奇点
            double safeStartW = Abs(_StartAabbW) < 1e-9 ? 1e-9 : _StartAabbW;
            double safeStartH = Abs(_StartAabbH) < 1e-9 ? 1e-9 : _StartAabbH;

            double newW = _StartAabbW + delta.X;
            double newH = _StartAabbH + delta.Y;

            double ratioX = newW / safeStartW;
            double ratioY = newH / safeStartH;

            // 确定中心缩放的源点（锚点）
            double anchorX = _IsDragInvertedX ? _StartAabbMax.X : _StartAabbMin.X;
            double anchorY = _IsDragInvertedY ? _StartAabbMax.Y : _StartAabbMin.Y;

            if (centerMode)
            {
                anchorX = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
                anchorY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
            }

            // 应用突变变换时，将 4 个物理角点围绕动锚点缩放
            Pnt[] newWorldPoints = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                var p = _StartWorldPoints![i];
                double nx = anchorX + (p.X - anchorX) * ratioX;
                double ny = anchorY + (p.Y - anchorY) * ratioY;
                newWorldPoints[i] = new Pnt(nx, ny, p.Z);
            }
            _PreviewCorners = newWorldPoints;
            _EnsurePreviewLines();
            _UpdatePreviewLines(newWorldPoints);

            // 确定视觉镜像状态
            bool mirrored_x = newW < 0;
            bool mirrored_y = newH < 0;

            // 平移锚点修正
            var shift = new Vec();
            // Dragging a minimum-side handle moves the box minimum by -delta; with Shift the
            // minimum moves by half of that.
            if (delta.X != 0.0 && ((_IsDragInvertedX) || centerMode)) shift.X -= delta.X;
            if (delta.Y != 0.0 && ((_IsDragInvertedY) || centerMode)) shift.Y -= delta.Y;
            if (centerMode) shift.Scale(0.5);

            var absW = Math.Max(Math.Abs(newW), 0.001);
            var absH = Math.Max(Math.Abs(newH), 0.001);

            var newA = _StartAabbMin.Translated(shift);
            // A negative size moves the minimum back so the box keeps a positive extent. Example:
            // min X=0, W=10, a max-side drag with delta -14 gives newW=-4, so the box spans -4 to
            // 0, matching corners scaled about 0 by -0.4.
            if (newW < 0) newA.X += newW;
            if (newH < 0) newA.Y += newH;

            _ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(absW, absH, 0));
            _ScaleAction.Transformation = new Trsf(newA.ToVec());
            _ScaleAction.SkewX = 0.0;
            _ScaleAction.SkewY = 0.0;

            string flipStr = "";
            if (mirrored_x && mirrored_y) flipStr = $" {Tr.T("Common_FlipXY")}";
            else if (mirrored_x) flipStr = $" {Tr.T("Common_FlipX")}";
            else if (mirrored_y) flipStr = $" {Tr.T("Common_FlipY")}";

            _SetHud(0, $"AABB: {absW:F2} × {absH:F2}{flipStr}");
        }

        /// <summary>
        /// Brings the preview corners back into body space through the current body transform,
        /// which the preview did not change, and applies them before _RemovePreviewLines clears
        /// them. The flag is cleared first so that the final _UpdateActions takes a new snapshot.
        /// </summary>
        private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
        {
            _IsScaling = false;

            if (_PreviewCorners != null)
            {
                var bodyTrsfInv = Entity.Body.GetTransformation().Inverted();
                var localCorners = new Pnt2d[4];
                for (int i = 0; i < 4; i++)
                {
                    var pt = _PreviewCorners[i].Transformed(bodyTrsfInv);
                    localCorners[i] = new Pnt2d(pt.X, pt.Y);
                }
                _ApplyCornersToShapeWithBodyShift(localCorners);
            }

            _RemovePreviewLines();
            // Commits only when the accumulated drag differs from zero.
            if (!args.DeltaSum.IsEqual(0.0, double.Epsilon)) CommitChanges();

            // These snapshot arrays are cleared here and rebuilt by the _UpdateActions call below.
            _StartPoints = null;
            _StartWorldPoints = null;
            _StartWorldBox = null;
            _HudElements.ForEach(Remove);
            Array.Fill(_HudElements, null);
            RemoveHintMessage();
            _UpdateActions();
        }

        private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            _IsMoving = true;
            SetHintMessage(Strings.Hint_DragInsideBBox_Move);
            // The corners are taken again only when a previous finish cleared them.
            if (_StartPoints == null) _StartPoints = _GetLocalCornersFromShape();

            var deltaSum = args.DeltaSum;
            // Ctrl 吸附逻辑：对位移实行绝对坐标吸附
            if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Control))
            {
                // Snaps the absolute body position, not the offset. Example: start X 3.2, drag
                // 1.5, grid 1 gives a target of 5, so the X delta becomes 1.8.
                double targetX = Maths.RoundToNearest(_StartPosition.X + deltaSum.X, WorkspaceController.Workspace.GridStep);
                double targetY = Maths.RoundToNearest(_StartPosition.Y + deltaSum.Y, WorkspaceController.Workspace.GridStep);
                deltaSum = new Vec(targetX - _StartPosition.X, targetY - _StartPosition.Y, 0.0);
            }
            
            // The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
            var worldDelta = deltaSum;
            _PreviewBodyPosition = _StartPosition.Translated(worldDelta);

            var worldCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                var p = new Pnt(_StartPoints[i].X, _StartPoints[i].Y, 0.0);
                // Corners are placed with the start rotation and the previewed position, so the
                // outline translates rigidly.
                var flip = new Trsf(_StartRotation, _PreviewBodyPosition.Value.ToVec());
                worldCorners[i] = p.Transformed(flip);
            }
            _PreviewCorners = worldCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(worldCorners);

            if (_ScaleAction!.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
            {
                // In AABB mode the handle box follows by moving its snapshot minimum. In OBB mode
                // it is rebuilt as the previewed body pose times the recorded local box placement.
                _ScaleAction.Transformation = new Trsf(_StartAabbMin.Translated(worldDelta).ToVec());
            }
            else
            {
                var bodyT = new Trsf(_StartRotation, _PreviewBodyPosition.Value.ToVec());
                _ScaleAction.Transformation = bodyT.Multiplied(_StartLocalTrsf);
            }
        }

        private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
        {
            _IsMoving = false;

            if (_PreviewBodyPosition != null)
            {
                // Only the position is written back; the rotation is unchanged by a move.
                Entity.Body.Position = _PreviewBodyPosition.Value;
            }
            _RemovePreviewLines();
            _PreviewBodyPosition = null;

            if (!args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10)) CommitChanges();
            _HudElements.ForEach(Remove);
            Array.Fill(_HudElements, null);
            RemoveHintMessage();
            _UpdateActions();
        }

        private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            // The first preview event of a rotation takes its own pose snapshot, because the mode
            // snapshot may be older than the current body.
            if (!_IsRotating)
            {
                _IsRotating = true;
                _StartPosition = Entity.Body.Position;
                _StartRotation = Entity.Body.Rotation;
                if (_StartPoints == null) _StartPoints = _GetLocalCornersFromShape();
            }

            double angle = args.DeltaSum;
            if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift))
            {
                // Shift snaps the angle to multiples of 15°.
                double step = Math.PI / 12.0;
                angle = Math.Round(angle / step) * step;
            }

            var center = args.RotationCenter;
            _ScaleAction!.RotationCenter = center;

            Trsf rot = default;
            rot.SetRotation(new Ax1(center, Dir.DZ), angle);

            // Rotates the body origin about the Z axis through the centre, and pre-multiplies the
            // orientation by the same world Z rotation, so the pair describes a rigid rotation
            // about the centre.
            var newPos = _StartPosition.Transformed(rot);
            var rotQ = new Quaternion(Dir.DZ.ToVec(), angle);
            var newRot = rotQ.Multiplied(_StartRotation);

            _PreviewBodyPosition = newPos;
            _PreviewBodyRotation = newRot;

            var bodyTrsf = Entity.Body.GetTransformation();
            var worldCorners = new Pnt[4];
            var previewBox = new Bnd_Box();
            for (int i = 0; i < 4; i++)
            {
                var p = new Occt.Pnt(_StartPoints[i].X, _StartPoints[i].Y, 0.0);
                // The body is still in its start pose, so its transformation followed by the
                // preview rotation gives the rotated corners.
                worldCorners[i] = p.Transformed(bodyTrsf).Transformed(rot);
                previewBox.Add(worldCorners[i]);
            }
            _PreviewCorners = worldCorners;
            _EnsurePreviewLines();
            _UpdatePreviewLines(worldCorners);

            // 对旋转，显示世界坐标 AABB
            _ScaleAction.Box = previewBox;
            _ScaleAction.Transformation = default;

            _SetHud(0, $"{Tr.T("Common_Rotation")}: {angle * 180.0 / Math.PI:F1}°");
        }

        private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _IsRotating = false;
            // Position and rotation are applied separately; both were computed from the same start
            // pose, so they stay consistent.
            if (_PreviewBodyPosition != null) Entity.Body.Position = _PreviewBodyPosition.Value;
            if (_PreviewBodyRotation != null) Entity.Body.Rotation = _PreviewBodyRotation.Value;

            _RemovePreviewLines();
            _PreviewBodyPosition = null;
            _PreviewBodyRotation = null;
            if (!args.DeltaSum.IsEqual(0.0, 1e-10)) CommitChanges();
            _StartPoints = null;
            _HudElements.ForEach(Remove);
            Array.Fill(_HudElements, null);
            RemoveHintMessage();
            _UpdateActions();
        }

        private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            // The first preview event snapshots the world corners, their world box and the inverse
            // body transform, and creates the skew outline lines.
            if (!_IsSkewing)
            {
                _IsSkewing = true;
                var bodyTrsf = Entity.Body.GetTransformation();
                _StartSkewCorners = new Pnt[4];
                _StartSkewBox = new Bnd_Box();
                _StartSkewBodyTrsfInv = bodyTrsf.Inverted();
                if (_StartPoints == null) _StartPoints = _GetLocalCornersFromShape();
                for (int i = 0; i < 4; i++)
                {
                    var p = new Pnt(_StartPoints[i].X, _StartPoints[i].Y, 0);
                    _StartSkewCorners[i] = p.Transformed(bodyTrsf);
                    _StartSkewBox.Add(_StartSkewCorners[i]);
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
            if (args.MouseEventData.ModifierKeys.HasFlag(System.Windows.Input.ModifierKeys.Shift))
            {
                // Shift snaps the shear angle to multiples of 5°.
                double step = Math.PI / 36.0; // 5 deg
                angle = Math.Round(angle / step) * step;
            }
            if (args.HandleIndex == 5 || args.HandleIndex == 6)
            {
                // SkewY 方向映射为镜像的右侧中间向下，则剪切顺时针 (负转正保持直觉统一)
                angle = -angle;
            }
            _CurrentSkewAngle = angle;
            var min = _StartSkewBox.CornerMin();
            var max = _StartSkewBox.CornerMax();
            double tanA = Math.Tan(angle);

            var newWorldCorners = new Pnt[4];
            for (int i = 0; i < 4; i++)
            {
                var pt = _StartSkewCorners[i];
                double nx = pt.X, ny = pt.Y;
                // Each handle shears along world axes, with the opposite edge of the start world
                // box held fixed. Example: handle 6 at 45° with min.Y=0 moves a corner at Y=5
                // right by 5 while corners at Y=0 stay put. Any other index leaves the corners
                // unchanged.
                switch (args.HandleIndex) // 中点编号 4,6 调整 X，5,7 调整 Y
                {
                    case 4: nx = pt.X + (max.Y - pt.Y) * tanA; break;
                    case 5: ny = pt.Y + (max.X - pt.X) * tanA; break;
                    case 6: nx = pt.X + (pt.Y - min.Y) * tanA; break;
                    case 7: ny = pt.Y + (pt.X - min.X) * tanA; break;
                }
                newWorldCorners[i] = new Pnt(nx, ny, pt.Z);
            }

            for (int i = 0; i < 4; i++)
            {
                _SkewObbLines[i].Set(newWorldCorners[i], newWorldCorners[(i + 1) % 4]);
            }

            // 将当前预览状态转变为一个世界坐标 BBox 显示给手柄
            var b2 = new Bnd_Box();
            foreach (var pw in newWorldCorners) b2.Add(pw);
            // The handles frame the world AABB of the sheared corners, with no transformation or
            // skew.
            _ScaleAction.Box = b2;
            _ScaleAction.Transformation = default;
            _ScaleAction.SkewX = 0.0;
            _ScaleAction.SkewY = 0.0;

            _SetHud(0, $"{Tr.T("Common_Shear")}: {angle * 180.0 / Math.PI:F1}°");
            // Stored for the finished handler, which needs them in body space.
            _PreviewCorners = newWorldCorners;
        }

        private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
        {
            _IsSkewing = false;
            // The corners are applied only for a nonzero drag, so a click with no drag leaves the
            // shape as it was.
            if (!args.DeltaSum.IsEqual(0.0, 1e-10) && _StartSkewCorners != null && _PreviewCorners != null)
            {
                var localCorners = new Pnt2d[4];
                for (int i = 0; i < 4; i++)
                {
                    // Uses the inverse transform saved at skew start; the body has not moved
                    // since, so this returns body-local coordinates.
                    var pt = _PreviewCorners[i].Transformed(_StartSkewBodyTrsfInv);
                    localCorners[i] = new Pnt2d(pt.X, pt.Y);
                }
                _ApplyCornersToShapeWithBodyShift(localCorners);
                CommitChanges();
            }
            _StartSkewCorners = null;
            _CleanupSkewLines();
            _RemovePreviewLines();
            _HudElements.ForEach(Remove);
            Array.Fill(_HudElements, null);
            RemoveHintMessage();
            _UpdateActions();
        }

        private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode)
        {
            // Switching mode needs a handle box built for that mode, so the snapshot and box are
            // rebuilt.
            _UpdateActions();
        }

        private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType boxType)
        {
            _UpdateActions();
        }

        private void _SetHud(int idx, string text)
        {
            // Creates and adds the label on first use of the slot; after that only its text
            // changes.
            if (_HudElements[idx] is null) { _HudElements[idx] = new LabelHudElement(); Add(_HudElements[idx]); }
            _HudElements[idx].SetValue(text);
        }

        /// <summary>
        /// Registers this class as the editor for VectorShape through the base class.
        /// </summary>
        [AutoRegister]
        internal static void Register() => RegisterEditor<VectorShapeEditor>();
    }
}
