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

    public override ShapeType ShapeType => ShapeType.Sketch;

    /// <summary>
    /// An empty sketch; creation records no undo.
    /// </summary>
    public static Sketch Create() => new();
}
