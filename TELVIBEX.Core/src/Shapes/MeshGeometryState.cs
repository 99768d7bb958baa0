/*
 * Holds a mesh's persisted twelve-coefficient transform alongside two runtime triangle lists, a
 * base list and a transformed list, that are set or cleared as a pair.
 */
using System.Collections.Generic;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Serializable mesh geometry. The 12 affine coefficients are always persisted.
/// </summary>
[SerializeType]
public sealed class MeshGeometryState
{
    /// <summary>
    /// Arrays are references, so code that writes into the returned array changes this state
    /// directly.
    /// </summary>
    [SerializeMember]
    public double[] Transform { get; set; } = CreateIdentityTransform();

    // Runtime triangle data; not serialized.
    internal List<(Pnt v1, Pnt v2, Pnt v3)> BaseTriangles { get; private set; }
    internal List<(Pnt v1, Pnt v2, Pnt v3)> TransformedTriangles { get; private set; }

    public MeshGeometryState() { }

    internal MeshGeometryState(
        double[] transform,
        List<(Pnt v1, Pnt v2, Pnt v3)> baseTriangles,
        List<(Pnt v1, Pnt v2, Pnt v3)> transformedTriangles)
    {
        // A null transform falls back to identity, so Transform is non-null after this
        // constructor.
        Transform = transform ?? CreateIdentityTransform();
        BaseTriangles = baseTriangles;
        TransformedTriangles = transformedTriangles;
    }

    internal void SetRuntimeTriangles(
        List<(Pnt v1, Pnt v2, Pnt v3)> baseTriangles,
        List<(Pnt v1, Pnt v2, Pnt v3)> transformedTriangles)
    {
        BaseTriangles = baseTriangles;
        TransformedTriangles = transformedTriangles;
    }

    internal void ClearRuntimeTriangles()
    {
        BaseTriangles = null;
        TransformedTriangles = null;
    }

    /// <summary>
    /// Builds a new array on each call so instances never share one; ones sit at indices 0, 5 and
    /// 10 and every other entry is zero.
    /// </summary>
    internal static double[] CreateIdentityTransform()
        => new double[] { 1d, 0d, 0d, 0d, 0d, 1d, 0d, 0d, 0d, 0d, 1d, 0d };
}
