/*
 * Removes the fixed display lift that ordinary 3D projection adds to laser track points before a
 * rotary surface is processed. It walks the body's shape tree to find which projection target each
 * engravable leaf is bound to, and uses a cached lift check per target to learn whether that
 * target carries the lift. All leaves must agree on this. Only when they all carry the lift is the
 * body transform's Z-axis offset subtracted from every collected track point, in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>普通三维投影加工旋转曲面前，从加工轨迹副本中移除兼容性显示高度。</summary>
public static class RotarySurfaceLegacyProjectionLift
{
    /// <summary>
    /// Returns true only when points were shifted. It returns false when there are no usable
    /// tracks, no participating enabled leaf, or the leaves carry no lift.
    /// </summary>
    public static bool RemoveInPlace(Body body, IReadOnlyList<TELVIBEXPenGroup> groups)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(groups);
        // Tracks that several groups share are kept once, by reference, so no point is shifted
        // twice.
        var tracks = groups.Where(group => group?.Tracks != null)
            .SelectMany(group => group.Tracks)
            .Where(track => track != null && !track.IsInputWait && !track.IsOutputWrite && track.Points?.Count > 0)
            .Distinct<LaserTrack>(ReferenceEqualityComparer.Instance)
            .ToArray();
        if (tracks.Length == 0) return false;
        var document = CoreContext.Current?.Document;
        var pens = document?.Pens;
        var visiting = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
        // Null until the first leaf is checked; afterwards it holds the value every later leaf
        // must match.
        bool? bodyHasLift = null;
        // Caches the lift result for each target body, so each target's geometry is queried once.
        var targetModes = new Dictionary<Guid, bool>();

        void Visit(Shape shape, int pen, BackingModel? inherited, int depth)
        {
            if (shape == null || !ObjectMarkingParticipation.Participates(body.Shape, shape)) return;
            // The depth limit and the set of shapes on the current path stop runaway or cyclic
            // nesting.
            if (depth > 64 || !visiting.Add(shape))
                throw new InvalidOperationException("旋转曲面组合或阵列嵌套无效。");
            try
            {
                // A shape with its own enabled 3D model overrides the model inherited from its
                // container.
                var model = shape is IEngravable engravable && engravable.Engraving is { Enable3D: true, Model3D: not null }
                    ? engravable.Engraving.Model3D : inherited;
                if (shape is Group2D group)
                {
                    foreach (var child in group.Children)
                        if (child?.Shape != null) Visit(child.Shape, child.PenNumber, model, depth + 1);
                    return;
                }
                if (shape is MatrixArrayShape matrix) { Visit(matrix.SourceShape, pen, model, depth + 1); return; }
                if (shape is RingArrayShape ring) { Visit(ring.SourceShape, pen, model, depth + 1); return; }
                if (shape is not IEngravable || pens?.GetPen(pen)?.IsEnabled == false) return;

                var hasLift = false;
                // If the cache has the guid, TryGetValue fills hasLift from it. Any other model,
                // or a custom model with a mapping, leaves hasLift false.
                if (model is CustomBackingModel custom && custom.Mapping == null &&
                    !targetModes.TryGetValue(custom.TargetBodyGuid, out hasLift))
                {
                    if (document?.FindInstance(custom.TargetBodyGuid) is not Body target || target.Shape == null)
                        throw new InvalidOperationException("找不到普通三维投影绑定的目标模型，不能确定其高度约定。");
                    var targetShape = target.Shape.GetBRep();
                    if (targetShape == null || targetShape.IsNull() || target.Shape.HasErrors)
                        throw new InvalidOperationException("普通三维投影目标几何无效，不能确定其高度约定。");
                    hasLift = ProjectionHelper.OrdinaryProjectionDisplayLift(targetShape) != 0;
                    targetModes.Add(custom.TargetBodyGuid, hasLift);
                }
                // The tracks carry no record of which leaf they came from, so one offset must fit
                // them all.
                if (bodyHasLift.HasValue && bodyHasLift.Value != hasLift)
                    throw new InvalidOperationException(
                        "同一组合或阵列混合了不同三维投影高度约定，轨迹已无法逐项对应。请先拆分该混合组合，再进行旋转曲面加工。");
                bodyHasLift = hasLift;
            }
            finally
            {
                // Removed on exit so a shape reached again through a sibling branch is not
                // mistaken for a cycle.
                visiting.Remove(shape);
            }
        }

        Visit(body.Shape, body.PenNumber, null, 0);
        if (bodyHasLift != true) return false;

        var offset = WorldDisplayLift(body.GetTransformation());
        // Every point is checked before any is changed, so a bad coordinate leaves the tracks
        // untouched.
        foreach (var track in tracks)
            foreach (var point in track.Points)
                if (!double.IsFinite(point.X - offset.X) || !double.IsFinite(point.Y - offset.Y) ||
                    !double.IsFinite(point.Z - offset.Z))
                    throw new InvalidOperationException("普通三维投影轨迹包含无效坐标，不能移除显示高度。");

        foreach (var track in tracks)
            for (var i = 0; i < track.Points.Count; i++)
            {
                var point = track.Points[i];
                track.Points[i] = new Pnt(point.X - offset.X, point.Y - offset.Y, point.Z - offset.Z);
            }
        return true;
    }

    internal static Vec WorldDisplayLift(Occt.Trsf sourceToWorld)
    {
        const double normalOffset = 0.015; // mm，兼容旧轨迹中已经投影到目标表面的显示抬升量。
        // Scales the third column of the transform, which is the body's local Z axis in world
        // space. For the identity transform this is (0, 0, 0.015), so a point at Z = 2.015 moves
        // to Z = 2.
        var lift = new Vec(
            sourceToWorld.Value(1, 3) * normalOffset,
            sourceToWorld.Value(2, 3) * normalOffset,
            sourceToWorld.Value(3, 3) * normalOffset);
        if (!double.IsFinite(lift.X) || !double.IsFinite(lift.Y) || !double.IsFinite(lift.Z))
            throw new InvalidOperationException("三维图形变换无效，不能换算投影显示高度。");
        return lift;
    }
}
