using System;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// Line engraving of one segment (a merged run of code modules): the segment is filled with
    /// scan lines <c>lineSpacing</c> apart, across its height for horizontal engraving or across
    /// its width otherwise. ParallelNoConnect leaves the lines separate; any other style joins
    /// their ends into one serpentine path. A segment that cannot be measured, a None style or a
    /// spacing that is not positive leaves the input shape as it is (IsOriginal).
    /// </summary>
    internal static class TextEngravingHelper
    {
        internal readonly record struct Result(TopoDS_Shape Shape, bool IsOriginal);

        internal static Result Process(TopoDS_Shape inputShape, double segmentWidth, double segmentHeight,
            HatchStyle hatchStyle, bool isHorizontal, double lineSpacing, double baseY)
        {
            if (inputShape == null || inputShape.IsNull() || hatchStyle == HatchStyle.None ||
                !(lineSpacing > 0) || !(segmentWidth > 0) || !(segmentHeight > 0))
                return new Result(inputShape, true);
            var box = new Bnd_Box();
            BRepBndLib.Add(inputShape, box);
            if (box.IsVoid()) return new Result(inputShape, true);
            double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
            box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

            // The segment runs from the shape's left edge over segmentWidth and is centred on
            // baseY over segmentHeight.
            double x0 = xMin, x1 = xMin + segmentWidth;
            double y0 = baseY - segmentHeight * 0.5, y1 = baseY + segmentHeight * 0.5;
            double span = isHorizontal ? y1 - y0 : x1 - x0;
            int count = Math.Max(1, (int)Math.Floor(span / lineSpacing));
            // The lines are centred in the segment: 3 lines 0.1 apart in a 0.35 high segment sit
            // at 0.075, 0.175 and 0.275.
            double first = (span - (count - 1) * lineSpacing) * 0.5;

            var builder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            builder.MakeCompound(compound);
            bool connect = hatchStyle != HatchStyle.ParallelNoConnect;
            Pnt? previousEnd = null;
            for (int i = 0; i < count; i++)
            {
                double at = (isHorizontal ? y0 : x0) + first + i * lineSpacing;
                Pnt a = isHorizontal ? new Pnt(x0, at, 0) : new Pnt(at, y0, 0);
                Pnt b = isHorizontal ? new Pnt(x1, at, 0) : new Pnt(at, y1, 0);
                // Serpentine order: every other line runs backwards so its start meets the last end.
                if (connect && i % 2 == 1) (a, b) = (b, a);
                if (connect && previousEnd is Pnt end && end.Distance(a) > 1e-9)
                    builder.Add(compound, new BRepBuilderAPI_MakeEdge(end, a).Edge());
                builder.Add(compound, new BRepBuilderAPI_MakeEdge(a, b).Edge());
                previousEnd = b;
            }
            return new Result(compound, false);
        }
    }
}
