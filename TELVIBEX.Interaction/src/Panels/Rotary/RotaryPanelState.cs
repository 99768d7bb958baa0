/*
 * Serializable snapshot of a rotary axis position in degrees and whether it sits at home.
 */
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Interaction.Panels.Rotary;

[SerializeType]
internal sealed class RotaryPanelState
{
    [SerializeMember]
    public double PositionDegrees { get; set; }

    [SerializeMember]
    public bool IsHome { get; set; }
}
