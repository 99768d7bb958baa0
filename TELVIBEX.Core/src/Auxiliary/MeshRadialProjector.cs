/*
 * Finds where a ray leaving the X axis at right angles to it crosses a triangulated shape. The
 * constructor triangulates the shape once, optionally transforms each triangle into world
 * coordinates, and files triangle indices into equal-width buckets by X extent. CastRadialRay then
 * tests only the bucket that holds the ray's X with a Moller-Trumbore intersection, and keeps
 * either the nearest or the farthest hit. A failed or empty load leaves IsValid false, and every
 * cast then returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;

namespace TELVIBEX.Core.Auxiliary
{
    /// <summary>
    /// 曲面网格射线投影器：从 X 轴上的点沿 YZ 平面内的方向向外发射射线，找到与形状表面的交点。
    /// 使用轴向分桶加速，只遍历可能相交的三角形。
    /// 与 MeshZProjector（重力射线）互补：本类处理"射线从轴向外"的场景。
    /// </summary>
    public class MeshRadialProjector
    {
        // 三角面
        private struct Triangle
        {
            public Pnt P1, P2, P3;
            /// <summary>
            /// The cached X extent decides which buckets the triangle is filed into.
            /// </summary>
            public double MinX, MaxX; // 沿 X 轴的包围范围（用于分桶）
        }

        /// <summary>
        /// Each slot lists indices into _Triangles; a triangle appears in every bucket its X extent
        /// overlaps, so one bucket holds all candidates for a ray at that X.
        /// </summary>
        private List<int>[] _AxisBuckets;  // 按轴向分桶，存放三角形索引
        private List<Triangle> _Triangles;

        private double _AxisMin, _AxisMax;   // 网格轴向范围
        private double _BucketSize;           // 每桶宽度
        private int _BucketCount;            // 桶数量

        /// <summary>网格数据是否有效。</summary>
        public bool IsValid { get; private set; }

        /// <summary>三角形数量（调试用）。</summary>
        public int TriangleCount => _Triangles?.Count ?? 0;

        #region 构造与加载

        /// <summary>
        /// 从 OCC TopoDS_Shape 构建射线投影器。
        /// 自动三角化并建立轴向分桶索引。
        /// </summary>
        /// <param name="shape">待投影的几何形状。</param>
        /// <param name="transform">可选变换，用于将形状坐标转换到世界坐标系下。</param>
        /// <param name="bucketCount">分桶数量，默认 128，最少 16。形状越大可适当增大。</param>
        public MeshRadialProjector(TopoDS_Shape shape, Trsf? transform = null, int bucketCount = 128)
        {
            // Counts below 16 are raised to 16; for example, 4 becomes 16.
            _BucketCount = Math.Max(16, bucketCount);
            LoadShape(shape, transform);
        }

        /// <summary>
        /// 从 TopoDS_Shape 加载并建立轴向分桶索引。
        /// </summary>
        /// <param name="shape">待投影的几何形状。</param>
        /// <param name="transform">可选变换。</param>
        private void LoadShape(TopoDS_Shape shape, Trsf? transform)
        {
            _Triangles = new List<Triangle>();
            // Starting at opposite extremes lets the first triangle set both bounds.
            _AxisMin = double.MaxValue;
            _AxisMax = double.MinValue;

            try
            {
                // 获取三角网格数据
                TriangulationData triData = TriangulationHelper.GetTriangulation(shape, doubleSidedUv: false);
                if (triData == null || triData.Vertices == null || triData.Vertices.Length == 0)
                    return;

                Pnt[] vertices = triData.Vertices;
                int[] indices = triData.Indices;

                bool hasXform = transform != null;
                Trsf xform = hasXform ? transform.Value : Trsf.Identity;

                // 构建三角列表（应用外部变换，转世界坐标）
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    // The loop condition drops a trailing incomplete index triple; the unsigned
                    // cast turns a negative index into a huge value, so one comparison rejects
                    // both negative and too-large indices and the triangle is skipped.
                    int idx1 = indices[i], idx2 = indices[i + 1], idx3 = indices[i + 2];
                    if ((uint)idx1 >= (uint)vertices.Length || (uint)idx2 >= (uint)vertices.Length || (uint)idx3 >= (uint)vertices.Length)
                        continue;

                    Pnt p1 = vertices[idx1];
                    Pnt p2 = vertices[idx2];
                    Pnt p3 = vertices[idx3];

                    if (hasXform)
                    {
                        p1 = p1.Transformed(xform);
                        p2 = p2.Transformed(xform);
                        p3 = p3.Transformed(xform);
                    }

                    // The X extent is taken after the transform, so buckets are in the same world
                    // coordinates as the rays.
                    double minX = Math.Min(p1.X, Math.Min(p2.X, p3.X));
                    double maxX = Math.Max(p1.X, Math.Max(p2.X, p3.X));

                    _Triangles.Add(new Triangle
                    {
                        P1 = p1,
                        P2 = p2,
                        P3 = p3,
                        MinX = minX,
                        MaxX = maxX
                    });

                    if (minX < _AxisMin) _AxisMin = minX;
                    if (maxX > _AxisMax) _AxisMax = maxX;
                }

                if (_Triangles.Count == 0)
                    return;

                // 计算桶大小
                double range = _AxisMax - _AxisMin;
                // When every triangle has the same X, as with a flat face perpendicular to the
                // axis, a width of 1.0 avoids a zero bucket size, and the buckets then span
                // _AxisMin to _AxisMin + 1.
                if (range < 1e-6) range = 1.0;
                _BucketSize = range / _BucketCount;

                // 初始化轴向分桶列表
                _AxisBuckets = new List<int>[_BucketCount];
                for (int b = 0; b < _BucketCount; b++)
                    _AxisBuckets[b] = new List<int>();

                // 将每个三角面按其 X 范围分配到对应桶
                for (int t = 0; t < _Triangles.Count; t++)
                {
                    var tri = _Triangles[t];
                    // Example with _AxisMin 0, _AxisMax 100 and 128 buckets: the size is 0.78125,
                    // so a triangle spanning X 10 to 11 lands in buckets 12 through 14.
                    int bMin = AxisToBucket(tri.MinX);
                    int bMax = AxisToBucket(tri.MaxX);
                    for (int b = bMin; b <= bMax; b++)
                        _AxisBuckets[b].Add(t);
                }

                // This is reached only after the buckets exist, so IsValid true guarantees
                // _AxisBuckets is filled.
                IsValid = true;
            }
            catch (Exception)
            {
                // Any exception during triangulation or indexing ends here; IsValid stays false,
                // so CastRadialRay returns before touching the buckets.
                IsValid = false;
            }
        }

        #endregion

        #region 射线投影

        /// <summary>
        /// 从轴上点 (axisX, 0, 0) 沿方向 D = (0, dirY, dirZ) 发射射线，
        /// 找到与形状表面的交点。
        /// preferInner=true 时返回最内侧交点（距离最近），false 时返回最外侧（距离最远）。
        /// </summary>
        /// <param name="axisX">射线起点的轴向（X）坐标。</param>
        /// <param name="dirY">射线方向的 Y 分量。</param>
        /// <param name="dirZ">射线方向的 Z 分量。</param>
        /// <param name="hitPoint">输出：射线与形状的交点坐标。</param>
        /// <param name="hitDist">输出：交点沿射线的距离。</param>
        /// <param name="preferInner">为 true 时返回最内侧（最近）的交点，默认 false 返回最外侧。</param>
        /// <returns>如果至少有一个三角面被射线击中则返回 true，否则 false。</returns>
        public bool CastRadialRay(double axisX, double dirY, double dirZ, out Pnt hitPoint, out double hitDist, bool preferInner = false)
        {
            hitPoint = default;
            // These sentinels let the first accepted hit win. With preferInner, any t is below
            // double.MaxValue; otherwise any accepted t (at least 1e-6) exceeds -1. On a miss,
            // hitDist keeps its sentinel and hitPoint stays default.
            hitDist = preferInner ? double.MaxValue : -1.0;
            bool found = false;

            if (!IsValid)
                return false;

            // 快速排除：射线 X 坐标不在形状轴向范围内
            if (axisX < _AxisMin - 1.0 || axisX > _AxisMax + 1.0)
                return false;

            // 取射线所在位置对应的桶
            int bucket = AxisToBucket(axisX);
            // A ray within the 1.0 margin outside the mesh range is not rejected; AxisToBucket
            // clamps it to the first or last bucket.
            List<int> candidates = _AxisBuckets[bucket];
            if (candidates.Count == 0)
                return false;

            // 射线方向（X 分量为 0）
            double rdx = 0.0, rdy = dirY, rdz = dirZ;
            // 射线起点（位于 X 轴上）
            double rx0 = axisX, ry0 = 0.0, rz0 = 0.0;

            // The direction is used as given, not normalized, so t and hitDist are multiples of
            // its length and equal a true distance only for a unit (dirY, dirZ).
            foreach (int index in candidates)
            {
                var tri = _Triangles[index];

                // Moller-Trumbore 射线-三角形相交，裁剪效率已在桶级别实现
                double edge1X = tri.P2.X - tri.P1.X;
                double edge1Y = tri.P2.Y - tri.P1.Y;
                double edge1Z = tri.P2.Z - tri.P1.Z;

                double edge2X = tri.P3.X - tri.P1.X;
                double edge2Y = tri.P3.Y - tri.P1.Y;
                double edge2Z = tri.P3.Z - tri.P1.Z;

                // h is the cross product of the ray direction and edge2; the terms multiplied by
                // rdx are zero here.
                double hx = rdy * edge2Z - rdz * edge2Y;
                double hy = rdz * edge2X - rdx * edge2Z;
                double hz = rdx * edge2Y - rdy * edge2X;

                double a = edge1X * hx + edge1Y * hy + edge1Z * hz;
                // A near-zero determinant means the ray runs parallel to the triangle's plane, so
                // there is no single crossing.
                if (a > -1e-10 && a < 1e-10)
                    continue; // 平行

                double f = 1.0 / a;
                double sx = rx0 - tri.P1.X;
                double sy = ry0 - tri.P1.Y;
                double sz = rz0 - tri.P1.Z;

                double u = f * (sx * hx + sy * hy + sz * hz);
                // u and v are the barycentric coordinates of the crossing; the 1e-5 slack accepts
                // hits that land exactly on shared edges, so a ray is not lost between
                // neighbouring triangles.
                if (u < -0.00001 || u > 1.00001)
                    continue;

                double qx = sy * edge1Z - sz * edge1Y;
                double qy = sz * edge1X - sx * edge1Z;
                double qz = sx * edge1Y - sy * edge1X;

                double v = f * (rdx * qx + rdy * qy + rdz * qz);
                if (v < -0.00001 || u + v > 1.00001)
                    continue;

                double t = f * (edge2X * qx + edge2Y * qy + edge2Z * qz);
                // t is the position along the direction; values under 1e-6 are crossings at or
                // behind the axis point and are ignored.
                if (t < 0.000001)
                    continue; // 交点在射线反方向

                // Only a strictly better t replaces the current hit, so among equal distances the
                // first candidate in bucket order is kept.
                if (preferInner ? (t < hitDist) : (t > hitDist))
                {
                    hitDist = t;
                    hitPoint = new Pnt(rx0 + rdx * t, ry0 + rdy * t, rz0 + rdz * t);
                    found = true;
                }
            }

            return found;
        }

        #endregion

        #region 内部辅助

        /// <summary>将轴坐标转换为桶索引。</summary>
        /// <param name="x">轴向坐标。</param>
        /// <returns>对应的桶索引，钳制到 [0, _BucketCount-1] 范围内。</returns>
        private int AxisToBucket(double x)
        {
            // Example: with _AxisMin 0, _BucketSize 0.78125 and 128 buckets, x = 50 gives bucket
            // 64, and x = 100 gives 128, which is clamped to 127; values below _AxisMin clamp to
            // 0.
            int b = (int)Math.Floor((x - _AxisMin) / _BucketSize);
            return Math.Max(0, Math.Min(_BucketCount - 1, b));
        }

        #endregion
    }
}
