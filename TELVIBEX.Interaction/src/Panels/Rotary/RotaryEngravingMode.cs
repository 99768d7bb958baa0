/*
 * What rotary engraving marks: line content or text content.
 */
namespace TELVIBEX.Interaction.Panels.Rotary;

public enum RotaryEngravingMode
{
    Line,
    Text
}
