using System.Collections.Generic;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// A curve whose nodes the node editor edits: it hands out its outline as curve paths and
    /// takes edited ones back. While a drag runs, TransientCurvePaths holds the edited paths and
    /// the shape shows them instead of its own.
    /// </summary>
    public interface INodeEditable
    {
        List<Boolean2DTool.CurvePath> GetCurvePaths();

        void SetCurvePaths(List<Boolean2DTool.CurvePath> paths);

        List<Boolean2DTool.CurvePath> TransientCurvePaths { get; set; }

        double ScaleX { get; }

        double ScaleY { get; }

        double SkewAngle { get; }

        double SkewAngleY { get; }

        void Invalidate();
    }
}
