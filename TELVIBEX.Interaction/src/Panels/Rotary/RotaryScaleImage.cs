using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Panels.Rotary;

/// <summary>
/// Image content of a circumferential split, already wrapped onto the workpiece surface: the
/// wrapped geometry is the shape itself and is engraved with the content's engraving settings.
/// The geometry is kept in its binary form, which is what is saved and rebuilt from.
/// </summary>
[SerializeType]
public sealed class RotaryScaleImage : RotaryWrappedShape
{
}
