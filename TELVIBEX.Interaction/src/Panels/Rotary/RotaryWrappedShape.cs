using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;

namespace TELVIBEX.Interaction.Panels.Rotary;

/// <summary>
/// Content of a rotary layout already wrapped onto the workpiece surface: the wrapped geometry is
/// the shape itself and is engraved with the content's engraving settings. The geometry is kept in
/// its binary form, which is what is saved and rebuilt from.
/// </summary>
public abstract class RotaryWrappedShape : Shape, IEngravable
{
    private TopoDS_Shape? _Geometry;

    [SerializeMember]
    public byte[]? Data { get; private set; }

    /// <summary>The content wrapped onto the workpiece surface.</summary>
    public TopoDS_Shape? WrappedBRep
    {
        get => _Geometry;
        set
        {
            _Geometry = value;
            Data = value is null || value.IsNull() ? null : BRepExchange.WriteBinary(value, false);
        }
    }

    [SerializeMember]
    public EngravingConfig Engraving { get; set; } = new EngravingConfig();

    protected override bool MakeInternal(MakeFlags flags)
    {
        // After loading only Data is there, and the geometry is read back from it.
        if (_Geometry is null && Data is { Length: > 0 })
            _Geometry = BRepExchange.ReadBinary(Data);
        if (_Geometry is null || _Geometry.IsNull()) return false;
        BRep = _Geometry;
        return base.MakeInternal(flags);
    }
}
