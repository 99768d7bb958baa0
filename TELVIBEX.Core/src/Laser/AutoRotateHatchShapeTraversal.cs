/*
 * Walks a shape graph and gathers, by reference identity, every engraving config whose auto-rotate
 * hatch angle is enabled, descending through group children and array source shapes. A group with
 * any active fill slot keeps its members out. Depth and path tracking stop runaway recursion.
 */
using System.Collections.Generic;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// 自动旋转填充共享的 Shape 图遍历策略。<para/>
/// 单个 Circle/Rectangle/Path/Data/MotionPath/Text 本身可独享配置；
/// Group2D 的“允许生效”应决定整个输入对象是否可收集配置，并拒绝整对象被动填充。
/// </summary>
internal static class AutoRotateHatchShapeTraversal
{
    /// <summary>
    /// Shapes nested more than 64 levels below the starting shape are silently skipped.
    /// </summary>
    private const int MaxDepth = 64;

    internal static bool HasEnabledConfig(Shape? shape)
    {
        var result = new HashSet<EngravingConfig>(ReferenceEqualityComparer.Instance);
        CollectEnabledConfigs(shape, result);
        return result.Count > 0;
    }

    internal static void CollectEnabledConfigs(Shape? shape, ISet<EngravingConfig> result)
        => CollectEnabledConfigs(shape, result, 0, new HashSet<Shape>(ReferenceEqualityComparer.Instance));

    private static void CollectEnabledConfigs(
        Shape? shape,
        ISet<EngravingConfig> result,
        int depth,
        ISet<Shape> active)
    {
        // The active set holds only shapes on the current path, so a cycle returns here while a
        // shape reached through two branches is still visited twice.
        if (shape == null || result == null || depth > MaxDepth || !active.Add(shape))
            return;
        try
        {
            if (shape is IEngravable engravable && engravable.Engraving?.HasEnabledAutoRotateHatchAngle == true)
                result.Add(engravable.Engraving);

            if (shape is Group2D group)
            {
                // P0-A：整个 Group 的允许生效决定是否能收集成员配置；阻止整对象被动填充。
                var conf = group.Engraving;
                // Since && binds before ||, each slot counts only when enabled with a non-None
                // style; any such slot, or null children, skips all members.
                if (conf?.IsFillEnabled == true && conf.Style != HatchStyle.None ||
                    conf?.Slot2Enabled == true && conf.Slot2Style != HatchStyle.None ||
                    conf?.Slot3Enabled == true && conf.Slot3Style != HatchStyle.None
                    || group.Children == null)
                    return;
                foreach (var child in group.Children)
                    CollectEnabledConfigs(child?.Shape, result, depth + 1, active);
                return;
            }

            if (shape is MatrixArrayShape matrix)
            {
                CollectEnabledConfigs(matrix.SourceShape, result, depth + 1, active);
                return;
            }

            if (shape is RingArrayShape ring)
                CollectEnabledConfigs(ring.SourceShape, result, depth + 1, active);
        }
        finally
        {
            active.Remove(shape);
        }
    }
}
