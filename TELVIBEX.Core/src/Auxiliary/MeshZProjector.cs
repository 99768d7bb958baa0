/*
 * Answers, for a world XY point, the Z of the topmost surface of a triangulated shape at that
 * point, as if a vertical ray were dropped onto it. Loading triangulates the shape under
 * memory-budget checks and applies the optional transform. It then caches each triangle with its
 * XY box while growing the global bounds, and builds a spatial hash that lists each triangle in
 * every square cell its box touches. ProjectPoint looks up only the cell containing the point and
 * interpolates Z with barycentric weights. Bad input and memory shortfalls surface as
 * SurfaceMappingException; other load failures leave an empty projector with IsValid false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;

namespace TELVIBEX.Core.Auxiliary
{
    /// <summary>
    /// 曲面网格投影器（基于射线法）
    /// </summary>
    public class MeshZProjector
    {
        // 内部高效存储的三角面结构
        private struct Triangle
        {
            public Pnt P1, P2, P3;
            /// <summary>
            /// The XY box is used both to choose grid cells and to cheaply reject triangles before
            /// the barycentric test.
            /// </summary>
            public double MinX, MaxX, MinY, MaxY; // 预计算包围盒，加速射线拦截
        }

        // 空间哈希网格 (Spatial Hash Grid)：极速定位 XY 坐标所在的局部三角形集合
        private Dictionary<long, List<int>> _Grid;
        private List<Triangle> _Triangles;

        private double _CellSize;
        /// <summary>
        /// These are set to the global XY minimum, so every triangle's cell coordinates are zero or
        /// positive.
        /// </summary>
        private double _OriginX;
        private double _OriginY;

        public bool IsValid { get; private set; }
        public int TriangleCount => _Triangles?.Count ?? 0;

        // 曲面在世界坐标系中的 XY 全局包围盒。
        // GlobalMinX / GlobalMaxX 为曲面占据的 X 范围，GlobalMinY / GlobalMaxY 为 Y 范围。
        // 这些值用于快速判定查询点是否在曲面投影范围内，不在范围内可以跳过逐三角形的重心坐标计算。
        // 初始为极端值（double.MaxValue 和 double.MinValue），表示尚未扫描任何三角形。
        public double GlobalMinX { get; private set; } = double.MaxValue;
        public double GlobalMaxX { get; private set; } = double.MinValue;
        public double GlobalMinY { get; private set; } = double.MaxValue;
        public double GlobalMaxY { get; private set; } = double.MinValue;

        #region 构造与加载

        public MeshZProjector(TopoDS_Shape shape, Trsf? transform = null, double cellSize = 2.0)
        {
            // `cellSize` 是空间哈希网格的单元格边长（世界单位），决定投影加速结构的精度与速度权衡。
            // 数值越小网格越细：射线查询时需遍历的桶外三角形越少、但桶数量越多，builder 阶段内存与耗时上升。
            // 数值越大网格越粗：桶数更少、构建更快，但每条射线可能命中更多无关三角形。
            // 默认值 2.0 为通用平衡点；若曲面三角形密集可调小，若过度细碎可适当调大。
            // 非有限数或非正数无法建立网格，立即停止。
            if (!double.IsFinite(cellSize) || cellSize <= 0.0)
                throw new SurfaceMappingException("模型投影范围无效，请检查模型尺寸后重试。");

            _CellSize = cellSize;
            LoadShape(shape, transform);
        }

        private void LoadShape(TopoDS_Shape shape, Trsf? transform)
        {
            _Triangles = [];
            _Grid = null;

            try
            {
                SurfaceMeshMemoryBudget.EnsureExtractionHeadroom();
                // 提取并获取已经三角化的面
                TriangulationData triData = TriangulationHelper.GetTriangulation(shape, doubleSidedUv: false);
                if (triData == null || triData.Vertices == null || triData.Vertices.Length == 0)
                {
                    // 没有网格的空形状只能让初始化保持未完成状态。
                    return;
                }

                Pnt[] vertices = triData.Vertices;
                int[] indices = triData.Indices;
                // An index count that is not a multiple of three is rejected outright instead of
                // being trimmed.
                if (indices is null || indices.Length == 0 || indices.Length % 3 != 0)
                    throw new SurfaceMappingException("模型缺少有效的三角面，请修复模型后重试。");
                // The second budget check waits until here because triangle and vertex counts are
                // only known once the indices have been validated.
                SurfaceMeshMemoryBudget.EnsureTriangleIndex(indices.Length / 3, vertices.Length);
                _Triangles.Capacity = indices.Length / 3;

                // 构建三角列表并直接应用局部形状变换矩阵
                Trsf eff = Trsf.Identity;
                if (transform.HasValue)
                    eff = transform.Value;

                bool hasXform = transform.HasValue;

                for (int i = 0; i < indices.Length; i += 3)
                {
                    if (i + 2 >= indices.Length) break;

                    int idx1 = indices[i];
                    int idx2 = indices[i + 1];
                    int idx3 = indices[i + 2];

                    // The unsigned cast turns a negative index into a huge value, so one
                    // comparison rejects both negative and out-of-range indices; such triangles
                    // are skipped without error.
                    if ((uint)idx1 < (uint)vertices.Length && (uint)idx2 < (uint)vertices.Length && (uint)idx3 < (uint)vertices.Length)
                    {
                        Pnt p1 = vertices[idx1];
                        Pnt p2 = vertices[idx2];
                        Pnt p3 = vertices[idx3];

                        if (hasXform)
                        {
                            p1 = p1.Transformed(eff);
                            p2 = p2.Transformed(eff);
                            p3 = p3.Transformed(eff);
                        }
                        // AddTriangle throws for non-finite coordinates, which aborts the whole
                        // load through the SurfaceMappingException handler.
                        AddTriangle(p1, p2, p3);
                    }
                }

                if (_Triangles.Count == 0) return;

                // 初始化偏移原点并构建空间哈希索引网格
                _OriginX = GlobalMinX;
                _OriginY = GlobalMinY;

                RebuildGrid();
                // The count is nonzero at this point, so a completed build sets IsValid true.
                IsValid = _Triangles.Count > 0;
            }
            catch (SurfaceMappingException)
            {
                _Grid = null;
                _Triangles = null;
                IsValid = false;
                throw;
            }
            catch (OutOfMemoryException)
            {
                _Grid = null;
                _Triangles = null;
                IsValid = false;
                // Out-of-memory is turned into a SurfaceMappingException that carries a
                // user-facing message.
                throw new SurfaceMappingException("当前可用内存不足以完成曲面贴合，请关闭其他模型或简化工件后重试。");
            }
            catch (Exception)
            {
                // Any other failure is swallowed and leaves an empty projector with IsValid false.
                _Grid = null;
                _Triangles = null;
                // Restoring the extreme bounds makes ProjectPoint's range test reject every finite
                // point, so the null grid is not queried.
                GlobalMinX = double.MaxValue;
                GlobalMaxX = double.MinValue;
                GlobalMinY = double.MaxValue;
                GlobalMaxY = double.MinValue;
                IsValid = false;
            }
        }

        /// <summary>重建空间哈希网格索引</summary>
        private void RebuildGrid()
        {
            // Count every triangle-cell reference and check the memory budget first, then build the index.
            long referenceCount = 0;
            foreach (var tri in _Triangles)
            {
                // This first pass only totals triangle-to-cell references through
                // SurfaceMeshMemoryBudget, so EnsureGrid can refuse before any dictionary or list
                // is allocated.
                referenceCount = SurfaceMeshMemoryBudget.AddGridCellReferences(
                    referenceCount,
                    SurfaceMeshMemoryBudget.GridCoordinate(tri.MinX, _OriginX, _CellSize),
                    SurfaceMeshMemoryBudget.GridCoordinate(tri.MaxX, _OriginX, _CellSize),
                    SurfaceMeshMemoryBudget.GridCoordinate(tri.MinY, _OriginY, _CellSize),
                    SurfaceMeshMemoryBudget.GridCoordinate(tri.MaxY, _OriginY, _CellSize));
            }
            // Because the origin is the global minimum, cells 0 up to the largest coordinate in
            // each axis form the bounding rectangle. The number of distinct keys can exceed
            // neither that product nor the reference count, hence the smaller of the two is
            // passed.
            long boundingCellCount = (SurfaceMeshMemoryBudget.GridCoordinate(GlobalMaxX, _OriginX, _CellSize) + 1L) *
                (SurfaceMeshMemoryBudget.GridCoordinate(GlobalMaxY, _OriginY, _CellSize) + 1L);
            SurfaceMeshMemoryBudget.EnsureGrid(referenceCount, Math.Min(referenceCount, boundingCellCount));
            _Grid = new Dictionary<long, List<int>>();

            for (int i = 0; i < _Triangles.Count; i++)
            {
                var tri = _Triangles[i];

                // 直接利用已经预缓存的包围盒 (MinX/MaxX/MinY/MaxY)
                int minGridX = WorldToGridX(tri.MinX);
                int maxGridX = WorldToGridX(tri.MaxX);
                int minGridY = WorldToGridY(tri.MinY);
                int maxGridY = WorldToGridY(tri.MaxY);

                // 将三角形及其索引同时注册进覆盖到的所有网格格子
                for (int gx = minGridX; gx <= maxGridX; gx++)
                {
                    for (int gy = minGridY; gy <= maxGridY; gy++)
                    {
                        long key = GetGridKey(gx, gy);
                        if (!_Grid.TryGetValue(key, out List<int> cellList))
                        {
                            cellList = new List<int>();
                            _Grid[key] = cellList;
                        }
                        // A triangle whose box spans cells 1–2 in X and 0–1 in Y is added to four
                        // lists.
                        cellList.Add(i);
                    }
                }
            }
        }

        private void AddTriangle(Pnt p1, Pnt p2, Pnt p3)
        {
            // A NaN or infinite coordinate would corrupt the bounds and grid coordinates, so the
            // load fails instead.
            if (!Finite(p1) || !Finite(p2) || !Finite(p3))
                throw new SurfaceMappingException("模型三角面坐标无效，请修复模型后重试。");
            Triangle tri = new Triangle
            {
                P1 = p1,
                P2 = p2,
                P3 = p3,
                MinX = Math.Min(p1.X, Math.Min(p2.X, p3.X)),
                MaxX = Math.Max(p1.X, Math.Max(p2.X, p3.X)),
                MinY = Math.Min(p1.Y, Math.Min(p2.Y, p3.Y)),
                MaxY = Math.Max(p1.Y, Math.Max(p2.Y, p3.Y))
            };

            _Triangles.Add(tri);

            // 持续收集全局包围盒边界
            if (tri.MinX < GlobalMinX) GlobalMinX = tri.MinX;
            if (tri.MaxX > GlobalMaxX) GlobalMaxX = tri.MaxX;
            if (tri.MinY < GlobalMinY) GlobalMinY = tri.MinY;
            if (tri.MaxY > GlobalMaxY) GlobalMaxY = tri.MaxY;
        }

        private static bool Finite(Pnt point)
        {
            return double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);
        }

        #endregion

        #region 投影辅助方法

        private int WorldToGridX(double x)
        {
            return (int)Math.Floor((x - _OriginX) / _CellSize);
        }

        private int WorldToGridY(double y)
        {
            return (int)Math.Floor((y - _OriginY) / _CellSize);
        }

        /// <summary>
        /// Casting y to uint first stops a negative y from sign-extending over the bits of x; for
        /// example, x = 1 and y = -1 give 0x00000001FFFFFFFF.
        /// </summary>
        private long GetGridKey(int x, int y)
        {
            // 低开销将两个 32 位整数组成 64 位唯一哈希键
            return ((long)x << 32) | (uint)y;
        }

        #endregion

        #region 公开投影接口

        /// <summary>
        /// 在给定的 XY 坐标下发射垂直射线，计算并返回最近表面的 Z 轴值
        /// </summary>
        public bool ProjectPoint(double x, double y, out double zHeight)
        {
            // `zHeight` 输出该 XY 平面点处最顶层表面点的 Z 值（射线命中时为有效世界 Z，未命中时为 `double.MinValue`）。
            // 射线方向沿 -Z 发射，多个三角形在同一点有交点时取最大 Z（最顶层表面）。
            // 调用方在使用前应检查返回值：未命中时 zHeight 不应被使用。
            zHeight = double.MinValue;
            bool found = false;

            // 容差校正：防止坐标在模型极限边缘微小偏移造成的丢失
            if (x < GlobalMinX - 1.0 || x > GlobalMaxX + 1.0 ||
                y < GlobalMinY - 1.0 || y > GlobalMaxY + 1.0)
            {
                // 预过滤：点在曲面包围盒之外
                return false;
            }

            // Points inside the 1.0 margin beyond the bounds still reach here, and they count as
            // hits only if a triangle actually contains them.
            int gx = WorldToGridX(x);
            int gy = WorldToGridY(y);

            // Only the point's own cell is searched: every triangle whose box contains the point
            // was registered in that cell, so neighbouring cells need no check.
            if (_Grid.TryGetValue(GetGridKey(gx, gy), out List<int> triangleIndices))
            {
                foreach (int index in triangleIndices)
                {
                    var tri = _Triangles[index];

                    // 精确包围盒碰撞检测
                    if (x < tri.MinX || x > tri.MaxX || y < tri.MinY || y > tri.MaxY)
                        continue;

                    // 计算三角形投影面积（分母）
                    double denom = (tri.P2.Y - tri.P3.Y) * (tri.P1.X - tri.P3.X) +
                                   (tri.P3.X - tri.P2.X) * (tri.P1.Y - tri.P3.Y);

                    // A near-zero denominator means the triangle has almost no area seen from
                    // above, as with a vertical wall, so it has no single Z at this point.
                    if (Math.Abs(denom) < 1e-9) continue;

                    // 重心坐标 barycentric
                    double w1 = ((tri.P2.Y - tri.P3.Y) * (x - tri.P3.X) + (tri.P3.X - tri.P2.X) * (y - tri.P3.Y)) / denom;
                    // Worked example: the triangle (0,0,0), (2,0,0), (0,2,4) and the point (0.5,
                    // 0.5) give denom 4, w1 0.5, w2 0.25, w3 0.25 and z 1.
                    double w2 = ((tri.P3.Y - tri.P1.Y) * (x - tri.P3.X) + (tri.P1.X - tri.P3.X) * (y - tri.P3.Y)) / denom;
                    double w3 = 1.0 - w1 - w2;

                    // 收紧阈值到 -1e-5，剔除虚假覆盖
                    const double epsilon = -1e-5;
                    // The small negative tolerance admits points on shared edges and vertices,
                    // where rounding can make one weight slightly negative.
                    if (w1 >= epsilon && w2 >= epsilon && w3 >= epsilon)
                    {
                        double z = tri.P1.Z * w1 + tri.P2.Z * w2 + tri.P3.Z * w3;
                        // Keeping the largest Z picks the topmost layer where the shape overlaps
                        // itself in XY.
                        if (z > zHeight)
                        {
                            zHeight = z;
                            found = true;
                        }
                    }
                }
            }

            return found;
        }

        #endregion
    }
}
