/*
 * Mutable struct carrying U, V and E values and an out-of-field flag.
 */
namespace TELVIBEX.Interaction.Tools.Laser;

public struct GalvoSignal
{
    public double U;
    public double V;
    public double E;
    public bool IsOutOfField;
}
