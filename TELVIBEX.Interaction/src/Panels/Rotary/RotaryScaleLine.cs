using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Panels.Rotary;

/// <summary>
/// Scale lines of a rotary scale, already wrapped onto the workpiece surface: the wrapped
/// geometry is the shape itself and is engraved with the line's engraving settings. The geometry
/// is kept in its binary form, which is what is saved and rebuilt from.
/// </summary>
[SerializeType]
public sealed class RotaryScaleLine : RotaryWrappedShape
{
}
