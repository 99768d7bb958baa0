/*
 * Builds straight polishing strokes across a shape by casting parallel horizontal rays through it
 * and pairing the hits. The shape's location is baked into its geometry first, then loaded once
 * into an intersector that is reused for every ray, and its bounding box sets how far the sweep
 * reaches. Each ray's hits are sorted along the ray, paired in order, and each pair becomes a
 * two-point path.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Occt;
using TELVIBEX.Core;

public class MeshPolishingHelper
{
    public class PolishingPath
    {
        public List<Pnt> Points { get; set; } = new List<Pnt>();
    }

    /// <summary>
    /// 生成网格抛光路径（返回路径数据而非 Shape）
    /// </summary>
    /// <param name="shape">输入重构网格</param>
    /// <param name="interval">扫描线间距 (mm)</param>
    /// <param name="angleDeg">扫描方向角度（度）</param>
    public static List<PolishingPath> GeneratePolishingPaths(TopoDS_Shape shape, double interval = 0.5, double angleDeg = 0)
    {
        var result = new List<PolishingPath>();
        if (shape == null) return result;

        // 强制归零位置
        if (!shape.Location().IsIdentity())
        {
            // Strips the location and applies its transformation to the geometry itself (copy flag
            // true), so the bounding box and intersection points are in world coordinates.
            shape = new BRepBuilderAPI_Transform(shape.Located(new TopLoc_Location()), shape.Location().Transformation(), true).Shape();
        }

        var intersector = new IntCurvesFace_ShapeIntersector();
        intersector.Load(shape, 1e-6);

        // 获取包围盒
        var box = shape.BoundingBox();
        if (box == null) return result;

        double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
        box.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);

        // 计算对角线长度，确定扫描范围外扩，确保覆盖旋转后的边界
        double diag = Math.Sqrt(Math.Pow(xmax - xmin, 2) + Math.Pow(ymax - ymin, 2));
        double centerX = (xmin + xmax) / 2.0;
        double centerY = (ymin + ymax) / 2.0;

        // The box's width measured along any horizontal direction never exceeds its XY diagonal,
        // so this range covers the box at any angle.
        double minOffset = -diag / 2.0;
        double maxOffset = diag / 2.0;

        // 预计算扫描轴与光线方向
        double rad = angleDeg * Math.PI / 180.0;
        // axisDir is rayDir turned 90 degrees. At 0 degrees the rays run along +X and successive
        // rays step along Y.
        var axisDir = new Dir(-Math.Sin(rad), Math.Cos(rad), 0);
        var rayDir = new Dir(Math.Cos(rad), Math.Sin(rad), 0);

        // 沿扫描轴方向平移
        for (double o = minOffset; o <= maxOffset; o += interval)
        {
            double originX = centerX + axisDir.X * o;
            double originY = centerY + axisDir.Y * o;

            // All rays lie in the mid-height plane, so only that one horizontal slice of the shape
            // is scanned.
            var rayOrigin = new Pnt(originX, originY, (zmin + zmax) / 2.0);
            var ray = new gp_Lin(rayOrigin, rayDir);

            // The parameter range is open on both sides, so hits behind the origin count as well
            // as those ahead of it.
            intersector.Perform(ray, double.MinValue, double.MaxValue);

            if (intersector.IsDone() && intersector.NbPnt() > 0)
            {
                var intersections = new List<Pnt>();
                // The intersector numbers its hits from 1.
                for (int i = 1; i <= intersector.NbPnt(); i++)
                {
                    intersections.Add(intersector.Pnt(i));
                }

                // 沿光线方向排序
                intersections.Sort((a, b) =>
                {
                    // The projection onto rayDir is each hit's signed distance along the ray from
                    // the origin, which puts the hits in ray order.
                    double t1 = (a.X - originX) * rayDir.X + (a.Y - originY) * rayDir.Y;
                    double t2 = (b.X - originX) * rayDir.X + (b.Y - originY) * rayDir.Y;
                    return t1.CompareTo(t2);
                });

                // 两两配对生成抛光直线
                for (int i = 0; i < intersections.Count - 1; i += 2)
                {
                    var p1 = intersections[i];
                    var p2 = intersections[i + 1];

                    // 过滤过短的线段
                    if (p1.Distance(p2) < 0.01) continue;

                    var path = new PolishingPath();
                    path.Points.Add(p1);
                    path.Points.Add(p2);
                    result.Add(path);
                }
            }
        }

        return result;
    }
}
