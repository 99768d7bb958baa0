using System.Collections.Generic;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// A shape a creation tool shows as a preview before the user completes it.
    /// </summary>
    public interface ICreationPreview
    {
        bool IsCreationPreview { get; }

        void EndPreview();
    }

    /// <summary>
    /// An array whose unit (the copied source) has its own placement inside the array.
    /// </summary>
    public interface IUnitArrayShape
    {
        ArrayAffine2D ResidualTransform { get; set; }

        ArrayAffine2D UnitAdjustment { get; set; }

        double UnitOffsetX { get; set; }

        double UnitOffsetY { get; set; }

        double UnitRotation { get; set; }

        double UnitSkewX { get; set; }

        double UnitSkewY { get; set; }

        bool UnitMirrorX { get; set; }

        bool UnitMirrorY { get; set; }

        TopoDS_Shape GetUnitBRep();
    }

    /// <summary>
    /// A 3D primitive whose size fields a model scale reads and writes by name.
    /// </summary>
    public interface IPrimitiveSizeFields
    {
        Dictionary<string, double> ReadSizes();

        /// <summary>
        /// Writes the sizes without undo or notification.
        /// </summary>
        void InstallSizes(IReadOnlyDictionary<string, double> values);

        /// <summary>
        /// Raises the notifications of installed sizes.
        /// </summary>
        void PublishSizes(IEnumerable<string> properties);

        /// <summary>
        /// The sizes along X, Y and Z that a scale of each axis changes.
        /// </summary>
        (double X, double Y, double Z) ResizeAxes { get; }
    }

    /// <summary>
    /// A composite whose display geometry carries a pen number per polyline.
    /// </summary>
    public interface IPenIndexedDisplay2DProvider
    {
        PenIndexedPolylines GetDisplayOutlinesByPen();

        PenIndexedPolylines GetDisplayHatchesByPen();
    }

    /// <summary>
    /// A shape shown (and picked) as points.
    /// </summary>
    public interface IDisplayPoint2DProvider
    {
        IReadOnlyList<Pnt2d> GetDisplayPoints();
    }

    /// <summary>
    /// A solid whose bounding size can be read and set along three axes.
    /// </summary>
    public interface IResizable3DShape
    {
        void GetDimensions3D(out double sizeX, out double sizeY, out double sizeZ);

        void SetDimensions3D(double newX, double newY, double newZ);
    }
}
