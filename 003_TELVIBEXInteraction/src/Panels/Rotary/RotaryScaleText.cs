using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;

namespace TELVIBEX.Interaction.Panels.Rotary;

/// <summary>
/// Text of a rotary scale or ring text, already wrapped onto the workpiece surface: the wrapped
/// glyphs are the shape itself and are engraved with the text's engraving settings. The font and
/// size it was built with are kept with it. The geometry is kept in its binary form, which is what
/// is saved and rebuilt from.
/// </summary>
[SerializeType]
public sealed class RotaryScaleText : Shape, IEngravable
{
    private TopoDS_Shape? _Geometry;

    [SerializeMember]
    public byte[]? Data { get; private set; }

    /// <summary>The glyphs wrapped onto the workpiece surface.</summary>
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

    [SerializeMember]
    public double Height { get; set; }

    [SerializeMember]
    public double TextSpacing { get; set; }

    [SerializeMember]
    public TextFontType FontType { get; set; }

    /// <summary>The TrueType font file.</summary>
    [SerializeMember]
    public string? FontPath { get; set; }

    /// <summary>The SHX font file.</summary>
    [SerializeMember]
    public string? CnFontPath { get; set; }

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
