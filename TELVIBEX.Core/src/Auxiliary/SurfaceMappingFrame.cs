using System;
using TELVIBEX.Core.SurfaceMapping;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
namespace TELVIBEX.Core.Auxiliary;
/// <summary>
/// Freezes a target-local package coordinate system. A picked star may contain others, so a body center is unreliable.
/// </summary>
[SerializeType]
public sealed class SurfaceMappingFrame
{
    /// <summary>
    /// Twelve values, a row-major 3x4 frame-to-target matrix; Resolve reads all twelve and throws
    /// when the array is null.
    /// </summary>
    [SerializeMember] public double[] FrameToTarget { get; set; }
    // Preserves projects from builds that made object Z-crop exceed the visible flat layout limits by the cutter gap.
    [SerializeMember] public bool UseLegacyAlignmentBounds { get; set; }
    /// <summary>
    /// Stores the inverse of the target placement, so the frame coincides with world axes at
    /// capture time.
    /// </summary>
    public static SurfaceMappingFrame Capture(Trsf targetToWorld) => new() { FrameToTarget = SurfaceCoatMapping.Frame(targetToWorld.Inverted()).ToRowMajor3x4() };
    public static SurfaceMappingFrame Capture(CustomBackingModel binding, Body target)
    {
        if (binding == null || target == null || binding.TargetBodyGuid != target.Guid) throw new ArgumentException("请选择该包裹关系的工件模型。");
        // An existing layout frame is cloned so the capture never shares its array with the
        // binding.
        return binding.LayoutFrame?.Clone() ?? Capture(target.GetTransformation());
    }
    public SurfaceMappingFrame Clone() => new() { FrameToTarget = (double[])FrameToTarget?.Clone(), UseLegacyAlignmentBounds = UseLegacyAlignmentBounds };
    /// <summary>
    /// Keeps the frame fixed in world: Resolve(next) on the result equals Resolve(previous) on this
    /// one.
    /// </summary>
    public SurfaceMappingFrame Rebase(Trsf previousTargetToWorld, Trsf nextTargetToWorld) => new() { FrameToTarget = SurfaceCoatMapping.Frame(nextTargetToWorld.Inverted().Multiplied(Resolve(previousTargetToWorld))).ToRowMajor3x4(), UseLegacyAlignmentBounds = UseLegacyAlignmentBounds };
    internal Trsf Resolve(Trsf targetToWorld)
    {
        // Persist as rows only: upstream serializers must not guess how to encode an OpenCascade matrix.
        if (FrameToTarget == null) throw new SurfaceMappingException("排版坐标系数据不完整。");
        var frame = CoatLocalFrame.FromRowMajor3x4(FrameToTarget).ToRowMajor3x4();
        var frameTransform = Trsf.Identity; frameTransform.SetValues(frame[0], frame[1], frame[2], frame[3], frame[4], frame[5], frame[6], frame[7], frame[8], frame[9], frame[10], frame[11]);
        return targetToWorld.Multiplied(frameTransform);
    }
    public override bool Equals(object obj)
    {
        // Exact element comparison with no tolerance; GetHashCode hashes every element to match.
        if (obj is not SurfaceMappingFrame f || UseLegacyAlignmentBounds != f.UseLegacyAlignmentBounds || FrameToTarget?.Length != f.FrameToTarget?.Length) return false;
        if (FrameToTarget == null) return f.FrameToTarget == null;
        for (int i = 0; i < FrameToTarget.Length; i++) if (FrameToTarget[i] != f.FrameToTarget[i]) return false;
        return true;
    }
    public override int GetHashCode() { var h = new HashCode(); h.Add(UseLegacyAlignmentBounds); if (FrameToTarget != null) foreach (var value in FrameToTarget) h.Add(value); return h.ToHashCode(); }
}
