/*
 * Maps an equal X and Y travel to the index of a matching preset, or returns -1 when none matches.
 */
namespace TELVIBEX.Window;

internal static class TiledStageTravelPresets
{
    internal static readonly double[] Sizes = [300, 500, 800];

    internal static int Match(double x, double y) =>
        Array.FindIndex(Sizes, size =>
            Math.Abs(x - size) < 0.000001 && Math.Abs(y - size) < 0.000001);
}
