/*
 * Reports whether a shape, or any shape nested inside it through Group2D children or the
 * SourceShape of a MatrixArrayShape or RingArrayShape, is a PathCurve flagged as a vector-union
 * object. The public entry point starts a recursive walk with a fresh visited set and depth zero.
 * Warn posts the matching user warning through Messages.Warning.
 */
using System.Collections.Generic;

namespace TELVIBEX.Core.Shapes;

internal static class VectorUnionTransformGuard
{
    internal static bool ContainsVectorUnionObject(Shape shape)
    {
        // A new visited set per call means results never depend on earlier queries.
        return ContainsVectorUnionObject(shape, new HashSet<Shape>(), 0);
    }

    private static bool ContainsVectorUnionObject(Shape shape, HashSet<Shape> visited, int depth)
    {
        if (shape == null)
        {
            return false;
        }
        // Depth beyond 64, or a shape already seen on this walk, counts as containing a vector
        // union. Cycles, over-deep nesting and shapes reached through two branches therefore all
        // answer true.
        if (depth > 64 || !visited.Add(shape))
        {
            return true;
        }
        if (shape is PathCurve pathCurve && pathCurve.IsVectorUnionObject)
        {
            return true;
        }
        if (shape is Group2D group)
        {
            // A null Children list is walked as empty. A null entry passes a null shape, which
            // yields false and lets the loop continue.
            foreach (Group2D.ChildEntry child in group.Children ?? new List<Group2D.ChildEntry>())
            {
                if (ContainsVectorUnionObject(child?.Shape, visited, depth + 1))
                {
                    return true;
                }
            }
            return false;
        }
        if (shape is MatrixArrayShape matrix)
        {
            return ContainsVectorUnionObject(matrix.SourceShape, visited, depth + 1);
        }
        if (shape is RingArrayShape ring)
        {
            return ContainsVectorUnionObject(ring.SourceShape, visited, depth + 1);
        }
        return false;
    }

    internal static void Warn()
    {
        Messages.Warning("复合对象包含向量组合结果，不能通过父级缩放或斜切放大离散误差；请先拆分向量组合并变换原对象。");
    }
}
