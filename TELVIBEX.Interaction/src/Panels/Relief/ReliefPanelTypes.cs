/*
 * Choices for the relief model scale reference and the optical height mode.
 */
namespace TELVIBEX.Interaction.Panels.Relief;

public enum ReliefModelScaleReference
{
    Width,
    Depth,
    Height,
    Maximum
}

public enum ReliefOpticalHeightMode { CurrentPlane, ModelWorld }
