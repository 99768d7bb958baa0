using System.Windows;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>One adjacent measured span on the SOLROVIA source mark.</summary>
internal sealed record Mm3dMeasurementSegment(
    string Axis,
    int FromRing,
    int ToRing,
    Point FromMm,
    Point ToMm)
{
    /// <summary>
    /// Axis plus destination ring: axis "X" to ring 3 gives "X3".
    /// </summary>
    public string Label => Axis + ToRing;
}
