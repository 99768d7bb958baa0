using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Panels.Rotary;

/// <summary>
/// Text of a rotary scale or ring text, already wrapped onto the workpiece surface: the wrapped
/// glyphs are the shape itself and are engraved with the text's engraving settings. The font and
/// size it was built with are kept with it. The geometry is kept in its binary form, which is what
/// is saved and rebuilt from.
/// </summary>
[SerializeType]
public sealed class RotaryScaleText : RotaryWrappedShape
{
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
}
