using System;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Common.Serialization;
namespace TELVIBEX.Core.Auxiliary;
/// <summary>Binds an artwork-target package to the work height at which it was laid out.</summary>
[SerializeType]
public sealed class SurfaceMappingZPlacement
{
    [SerializeMember] public double WorkHeight { get; set; }
    [SerializeMember] public EngravingZAlign Alignment { get; set; }
    // Artwork is authored only through its frozen surface frame.
    // Height is retained solely so an old project can move its pre-Z-Crop target to preserve its frame.
    [SerializeMember] public double HeightInLayout { get; set; }
    // Same-origin clones of the binding frame; the binding remains owned by CustomBackingModel.
    [SerializeMember] public double[] FrameToTarget { get; set; }
    public SurfaceMappingZPlacement Clone() => new() { WorkHeight = WorkHeight, Alignment = Alignment, HeightInLayout = HeightInLayout, FrameToTarget = (double[])FrameToTarget?.Clone() };
    /// <summary>
    /// Coat mode reads its frame from CoatLayout, other modes from LayoutFrame; either may be null.
    /// </summary>
    internal static double[] Frame(CustomBackingModel model) => model.Mapping?.Mode == SurfaceMappingMode.Coat
        ? model.CoatLayout?.FrameToTarget : model.LayoutFrame?.FrameToTarget;
    /// <summary>
    /// Ignores HeightInLayout; compares exactly, and a null frame on either side never matches.
    /// </summary>
    internal bool Matches(CustomBackingModel model) => WorkHeight == model.WorkHeight && Alignment == model.ZAlignment && Same(FrameToTarget, Frame(model));
    private static bool Same(double[] a, double[] b) { if (a == null || b == null || a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }
    public override bool Equals(object obj) => obj is SurfaceMappingZPlacement v && WorkHeight == v.WorkHeight && Alignment == v.Alignment && HeightInLayout == v.HeightInLayout && (ReferenceEquals(FrameToTarget, v.FrameToTarget) || Same(FrameToTarget, v.FrameToTarget));
    public override int GetHashCode() => HashCode.Combine(WorkHeight, Alignment, HeightInLayout);
    /// <summary>
    /// Example with bounds Z 2..10: Center gives 6, Above gives 2, any other alignment gives 10.
    /// </summary>
    internal static double Anchor(double min, double max, EngravingZAlign alignment) => alignment switch
    {
        EngravingZAlign.Center => (min + max) / 2.0,
        EngravingZAlign.Above => min,
        _ => max,
    };
    /// <summary>World-Z delta needed after assigning a new artwork height while keeping the model in place.</summary>
    public static double WorldZDelta(Body target, EngravingZAlign alignment, double height)
    {
        if (target?.Shape == null || !Enum.IsDefined(alignment) || !double.IsFinite(height)) throw new ArgumentException("模型位置无效。");
        using var bounds = new Bnd_Box(); BRepBndLib.AddOptimal(target.Shape.GetTransformedBRep(), bounds, false, false); bounds.SetGap(0);
        if (bounds.IsVoid()) throw new SurfaceMappingException("工件模型没有有效范围。");
        // Example: bounds Z 2..10, Center, height 15 gives a delta of 9.
        return height - Anchor(bounds.CornerMin().Z, bounds.CornerMax().Z, alignment);
    }
    public static SurfaceMappingZPlacement Capture(CustomBackingModel model, Body target, Trsf placedTargetToWorld)
    {
        if (model == null || target == null || model.TargetBodyGuid != target.Guid) throw new ArgumentException("贴图工件无效。");
        var artworkFrame = Frame(model);
        if (artworkFrame == null) return null;
        var artworkToTarget = new SurfaceMappingFrame { FrameToTarget = artworkFrame }.Resolve(Trsf.Identity);
        // Expressing the target in the artwork frame makes the Z bounds run along that frame's Z
        // axis.
        using var artwork = target.Shape.GetBRep().Moved(new TopLoc_Location(artworkToTarget.Inverted()));
        using var bounds = new Bnd_Box();
        BRepBndLib.AddOptimal(artwork, bounds, false, false); bounds.SetGap(0);
        if (bounds.IsVoid()) throw new SurfaceMappingException("工件模型没有有效范围。");
        // The frame is cloned so later edits to the model's frame leave this capture unchanged.
        return new() { WorkHeight = model.WorkHeight, Alignment = model.ZAlignment, FrameToTarget = (double[])artworkFrame.Clone(), HeightInLayout = Anchor(bounds.CornerMin().Z, bounds.CornerMax().Z, model.ZAlignment) };
    }
    internal static bool MoveArtwork(CustomBackingModel model, Body target)
    {
        // New documents' artwork Z-symmetry can safely follow the bound plane during pan/zoom/Z jobs.
        if (model.LayoutFrame != null && model.Mapping?.Mode != SurfaceMappingMode.Coat) return true;
        var frame = Frame(model);
        if (frame == null) return false;
        var artworkToTarget = new SurfaceMappingFrame { FrameToTarget = frame }.Resolve(target.GetTransformation());
        // Row 3, columns 1 and 2 hold the world-Z parts of the frame's X and Y axes; nonzero means
        // the layout plane tilts against world Z.
        return Math.Abs(artworkToTarget.Value(3, 1)) + Math.Abs(artworkToTarget.Value(3, 2)) > 1e-8;
    }
}
