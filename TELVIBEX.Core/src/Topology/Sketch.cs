using System.Collections.Generic;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Topology;

/// <summary>
/// A 2D sketch: its points in local coordinates, each under a key that edits keep.
/// </summary>
[SerializeType]
public sealed class Sketch : Shape2D
{
    private Dictionary<int, Pnt2d> _Points = new();

    /// <summary>
    /// Setting a new map replaces all points at once (a null map empties the sketch).
    /// </summary>
    [SerializeMember]
    public Dictionary<int, Pnt2d> Points
    {
        get => _Points;
        set
        {
            SaveUndo();
            _Points = value ?? new Dictionary<int, Pnt2d>();
            Invalidate();
            RaisePropertyChanged();
        }
    }

    private Dictionary<int, SketchSegment> _Segments = new();

    /// <summary>
    /// The segments between the points, each under a key that edits keep; a new map replaces them
    /// all at once (a null map removes them).
    /// </summary>
    [SerializeMember]
    public Dictionary<int, SketchSegment> Segments
    {
        get => _Segments;
        set
        {
            SaveUndo();
            _Segments = value ?? new Dictionary<int, SketchSegment>();
            Invalidate();
            RaisePropertyChanged();
        }
    }

    public override ShapeType ShapeType => ShapeType.Sketch;

    /// <summary>
    /// One edge in the XY plane per segment that has a curve; a segment without one adds nothing.
    /// </summary>
    protected override bool MakeInternal(MakeFlags flags)
    {
        var builder = new BRep_Builder();
        var compound = new TopoDS_Compound();
        builder.MakeCompound(compound);
        var plane = new Geom_Plane(Ax3.XOY);
        foreach (var segment in _Segments.Values)
        {
            var curve = segment?.MakeCurve(_Points);
            if (curve == null) continue;
            var edgeMaker = new BRepBuilderAPI_MakeEdge(curve, plane);
            if (edgeMaker.IsDone()) builder.Add(compound, edgeMaker.Edge());
        }
        BRep = compound;
        return base.MakeInternal(flags);
    }

    /// <summary>
    /// An empty sketch; creation records no undo.
    /// </summary>
    public static Sketch Create() => new();
}
