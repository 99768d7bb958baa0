using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>One choice of the encoder readout's input list: the input and the text shown for it.</summary>
public sealed record RotaryEncoderInputOption(RotaryEncoderInput Input, string Label)
{
    public override string ToString() => Label;
}
