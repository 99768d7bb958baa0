namespace TELVIBEX.Core.Relief;

/// <summary>One slicing plane: its index, its Z relative to the stack and its world Z values.</summary>
public readonly record struct ReliefZPlanes(int Index, double RelativeZMm, double WorldZMm, double WorldCutZMm);

/// <summary>Plane tests shared by slicing and by the stored-layer readers.</summary>
public static class ReliefSliceGeometry
{
    /// <summary>
    /// True when the plane is inside the layer range of the options: the legacy layer window
    /// (LayerStart..LayerEnd) where it applies, and the explicit Z endpoints where they are set.
    /// The same test decides whether the slicer schedules a layer.
    /// </summary>
    public static bool IsPlaneInLayerRange(ReliefZPlanes plane, ReliefSliceOptions options)
        => ReliefSlicer.IsInLayerRange(options, plane.Index, plane.WorldZMm);
}
