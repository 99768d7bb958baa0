/*
 * Stores a chosen face of a target solid together with how the source outline is placed in that
 * face's UV chart, and is serialized with the document. Value equality lets IsCurrent tell whether
 * a prepared result still matches the layout. Validate checks that the parameters are usable.
 * Resolve finds the face on a shape and rejects it when the stored geometry signature no longer
 * matches.
 */
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using System;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>Picked-solid target face whose own UV chart can be filled by the source outline.</summary>
[SerializeType]
public sealed class SurfaceFaceLayout {
    /// <summary>Volume-relative reference of the selected solid face.</summary>
    [SerializeMember] public SubshapeReference Face { get; set; } = null!;
    /// <summary>Signature used to reject a stale face selection.</summary>
    [SerializeMember] public string GeometrySignature { get; set; } = null!;
    /// <summary>
    /// Source and chart centre coordinates must be finite; Validate rejects NaN and infinities.
    /// </summary>
    [SerializeMember] public double SourceCenterX { get; set; }
    [SerializeMember] public double SourceCenterY { get; set; }
    [SerializeMember] public double ChartCenterX { get; set; }
    [SerializeMember] public double ChartCenterY { get; set; }
    /// <summary>
    /// Scale and SizePercent must be finite and above zero.
    /// </summary>
    [SerializeMember] public double Scale { get; set; } = 1d;
    [SerializeMember] public double SizePercent { get; set; } = 100d;

    /// <summary>
    /// Shallow copy: the clone shares the same Face reference object.
    /// </summary>
    public SurfaceFaceLayout Clone() => (SurfaceFaceLayout)MemberwiseClone();
    /// <summary>
    /// Doubles compare with ==, so a layout holding NaN is not equal even to itself.
    /// </summary>
    public override bool Equals(object? obj) =>
        obj is SurfaceFaceLayout other &&
        Equals(Face, other.Face) && GeometrySignature == other.GeometrySignature &&
        SourceCenterX == other.SourceCenterX && SourceCenterY == other.SourceCenterY &&
        ChartCenterX == other.ChartCenterX && ChartCenterY == other.ChartCenterY &&
        Scale == other.Scale && SizePercent == other.SizePercent;
    /// <summary>
    /// Hashes the same members as Equals, with Face represented by its string.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Face?.ToString(), GeometrySignature, SourceCenterX, SourceCenterY,
            ChartCenterX, ChartCenterY, Scale, SizePercent);

    /// <summary>
    /// Throws a SurfaceMappingException unless Face is a face reference and every number is finite,
    /// with Scale and SizePercent positive.
    /// </summary>
    public void Validate() {
        if (Face?.Type != SubshapeType.Face || !double.IsFinite(Scale) || Scale <= 0 ||
            !double.IsFinite(SizePercent) || SizePercent <= 0 ||
            !double.IsFinite(SourceCenterX) || !double.IsFinite(SourceCenterY) ||
            !double.IsFinite(ChartCenterX) || !double.IsFinite(ChartCenterY))
            throw new SurfaceMappingException(
                "选面排版参数无效，请重新选择面并适配。");
    }

    /// <summary>
    /// Requires exactly one FACE match (a null shape counts as none), then an ordinal match between
    /// the stored signature and the face's current one.
    /// </summary>
    public TopoDS_Face Resolve(Shape? shape) {
        Validate();
        var matches = shape?.FindSubshape(Face);
        if (matches?.Count != 1 || matches[0].ShapeType() != TopAbs_ShapeEnum.FACE)
            throw new SurfaceMappingException("原来选择的面已不存在，请重新选择面。");
        var face = matches[0].ToFace();
        if (!string.Equals(GeometrySignature, SurfaceFaceChart.Signature(face), StringComparison.Ordinal))
            throw new SurfaceMappingException("所选面的几何已改变，请重新选面适配。");
        return face;
    }
}
