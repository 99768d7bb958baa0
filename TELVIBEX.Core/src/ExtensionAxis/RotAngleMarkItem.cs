/*
 * Holds the data for one rotation-angle mark: shape, laser tracks, angle in degrees, pen and
 * source references, all settable only at initialisation.
 */
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using System.Collections.Generic;

namespace TELVIBEX.Core.ExtensionAxis
{
    /// <summary>
    /// 旋转角度打标项：图形、轨迹、旋转角度及所用笔号
    /// </summary>
    public class RotAngleMarkItem
    {
        public TopoDS_Shape Shape { get; init; }
        public IReadOnlyList<LaserTrack> Tracks { get; init; }
        public double AngleDegrees { get; init; }
        /// <summary>
        /// Defaults to -1 when no pen is given.
        /// </summary>
        public int PenIndex { get; init; } = -1;
        public string Name { get; init; }
        public object Source { get; init; }
        public TELVIBEX.Core.Shapes.Shape SourceShape { get; init; }
    }
}
