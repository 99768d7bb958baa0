/*
 * Which drive sets relief focus: legacy, optical, or external Z.
 */
using TELVIBEX.Interaction.Visual;

namespace TELVIBEX.Interaction.Panels.Relief;

public enum ReliefFocusDrive
{
    Legacy,
    Optical,
    ExternalZ
}
