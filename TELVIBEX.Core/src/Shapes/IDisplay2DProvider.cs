using TELVIBEX.Occt;
using System.Collections.Generic;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// Axis-aligned bounds where an inverted box (XMin &gt; XMax or YMin &gt; YMax) stands for "no
/// geometry"; Width and Height clamp to 0 for such a box.
/// </summary>
public readonly record struct DisplayBounds2D(
	double XMin,
	double YMin,
	double XMax,
	double YMax)
{
	/// <summary>
	/// The extreme values let any real point shrink the box, and they make IsValid false until one
	/// does.
	/// </summary>
	public static DisplayBounds2D Empty => new(
		double.MaxValue,
		double.MaxValue,
		double.MinValue,
		double.MinValue);

	/// <summary>
	/// The inverted empty box gives 0 here rather than a huge negative width.
	/// </summary>
	public double Width => XMax >= XMin ? XMax - XMin : 0.0;

	public double Height => YMax >= YMin ? YMax - YMin : 0.0;

	public bool IsValid => XMax >= XMin && YMax >= YMin;

	/// <summary>
	/// An invalid side is ignored, so Empty works as the identity; e.g. (0,0,2,1) ∪ (1,-1,3,0) =
	/// (0,-1,3,1).
	/// </summary>
	public DisplayBounds2D Union(DisplayBounds2D other)
	{
		if (!other.IsValid)
			return this;
		if (!IsValid)
			return other;
		return new DisplayBounds2D(
			System.Math.Min(XMin, other.XMin),
			System.Math.Min(YMin, other.YMin),
			System.Math.Max(XMax, other.XMax),
			System.Math.Max(YMax, other.YMax));
	}
}

/// <summary>
/// Geometry provider for 2D rendering (polyline output).
/// </summary>
public interface IDisplay2DProvider
{
    /// <summary>
    /// Actual LightBurn visible cutting geometry.
    ///
    /// This preserves open curves as open polylines. Closed curves must
    /// explicitly repeat the first point as their last point.
    /// </summary>
    IReadOnlyList<Pnt2d[]> GetDisplayPolylines();

    /// <summary>
    /// LightBurn-style internal cutting geometry used by solver/device emission.
    ///
    /// Open shapes may return ordinary open polylines.
    ///
    /// Closed contours must return closed local polylines with duplicated first/last point.
    ///
    /// This is required because LightBurn-style completion markers, scan order,
    /// and the last cut segment need explicit contour closure even when the contour is clockwise.
    /// </summary>
    IReadOnlyList<Pnt2d[]> GetBooleanPolylines(double localTolerance)
        => System.Array.Empty<Pnt2d[]>();

    /// <summary>
    /// Internal ordered cutting path used for GRBL emission and firing-time estimation.
    ///
    /// This includes internal closure, auto S-pitch subdivision, leading/execution/final-dot
    /// points, and final machine-axis mirroring. It excludes user Cut Settings head/tail extension.
    ///
    /// Open paths remain open: no synthetic closure and no stitching.
    /// </summary>
    IReadOnlyList<Pnt2d[]> GetPathPolylines(double localTolerance)
        => GetBooleanPolylines(localTolerance);

    /// <summary>
    /// By default the continuity tolerance is ignored and only localTolerance is applied.
    /// </summary>
    IReadOnlyList<Pnt2d[]> GetPathPolylines(
		double localTolerance,
		double localContinuityTolerance)
		=> GetPathPolylines(localTolerance);

    /// <summary>
    /// Polyline contours collected from boolean engraving/masking geometry.
    ///
    /// This provider contract does NOT stitch these boolean pieces.
    ///
    /// Stitching belongs to EngravingConfig.BuildContourPolylinesFromBoolean,
    /// because that is the layer that knows whether the source boolean shape
    /// represents engraving, masking, or one of the regeneration representations.
    ///
    /// localTolerance remains in feature-local 2D coordinates. Recursive composite
    /// descendants must not use global-coordinate-distance comparisons for closure decisions.
    /// </summary>
    IReadOnlyList<IReadOnlyList<Pnt2d[]>> GetBooleanContourSets(double localTolerance)
    {
        var polylines = GetBooleanPolylines(localTolerance);
        // Null or empty gives no sets; otherwise all boolean polylines form one unstitched set.
        return polylines == null || polylines.Count == 0
            ? System.Array.Empty<IReadOnlyList<Pnt2d[]>>()
            : new IReadOnlyList<Pnt2d[]>[] { polylines };
    }

    /// <summary>
	/// Continuity-based contour collection. The boolean engraving contract must
	/// not join independent pieces merely because their endpoints are close.
	/// </summary>
	IReadOnlyList<IReadOnlyList<Pnt2d[]>> GetBooleanContourSets(
		double localTolerance,
		double localClosureTolerance)
		=> GetBooleanContourSets(localTolerance);

    #region LightBurn-style visual compatibility

    /// <summary>
    /// Display line geometry.
    ///
    /// Returns no outlines when the engraving outline is disabled. Dashed shapes
    /// are split into their dash segments; otherwise the display polylines pass through.
    /// </summary>
    IReadOnlyList<Pnt2d[]> GetDisplayOutlines()
	{
		// A disabled outline suppresses display outlines entirely, before any dashing.
		if (this is IEngravable engravable &&
			engravable.Engraving != null &&
			!engravable.Engraving.IsOutlineEnabled)
			return System.Array.Empty<Pnt2d[]>();

		// A provider that is not a Shape gives null here, and Apply then returns the polylines
		// undashed.
		return DashedPolyline2DHelper.Apply(this as Shape, GetDisplayPolylines());
	}

    /// <summary>
    /// Display hatch geometry. The default provider has no hatches.
    /// </summary>
    IReadOnlyList<Pnt2d[]> GetDisplayHatches()
	{
		return System.Array.Empty<Pnt2d[]>();
	}

	/// <summary>
	/// False makes RequiresBRepForCompositeDescendants report true whenever this shape has fill
	/// enabled.
	/// </summary>
	bool SupportsDirectHatch => false;

	/// <summary>
	/// Stable 2D bounds for display-model vertices. These bounds intentionally
	/// include Host/preview vertices that are not serialized or emitted by the
	/// native device path.
	/// </summary>
	DisplayBounds2D GetDisplayBounds()
    {
        var polylines = GetDisplayPolylines();
        if (polylines == null || polylines.Count == 0)
            return DisplayBounds2D.Empty;

        double xMin = double.MaxValue, yMin = double.MaxValue;
        double xMax = double.MinValue, yMax = double.MinValue;

		foreach (var poly in polylines)
		{
			// Null entries are skipped; empty arrays contribute no points.
			if (poly == null)
				continue;

			foreach (var p in poly)
			{
				if (p.X < xMin) xMin = p.X;
				if (p.Y < yMin) yMin = p.Y;
				if (p.X > xMax) xMax = p.X;
				if (p.Y > yMax) yMax = p.Y;
			}
		}

		// All polylines null or empty leaves the extents inverted, so Empty is returned.
		if (xMin > xMax || yMin > yMax)
			return DisplayBounds2D.Empty;

		return new DisplayBounds2D(xMin, yMin, xMax, yMax);
	}

	#endregion
}

public readonly record struct PenIndexedPolylines(
	IReadOnlyList<Pnt2d[]> Polylines,
	IReadOnlyList<int> PenNumbers = null);

public static class DashedPolyline2DHelper
{
	private const double Epsilon = 1e-9;

	public static IReadOnlyList<Pnt2d[]> Apply(
		Shape shape,
		IReadOnlyList<Pnt2d[]> polylines)
	{
		if (polylines == null || polylines.Count == 0)
			return System.Array.Empty<Pnt2d[]>();

		// The negated "> Epsilon" form also rejects NaN dash lengths.
		if (shape is not Shape2D shape2D ||
			!shape2D.DashedMode ||
			!(shape2D.DashL1 > Epsilon) ||
			!(shape2D.DashL2 > Epsilon))
		{
			return polylines;
		}

		var result = new List<Pnt2d[]>();
		foreach (var polyline in polylines)
			AppendDashedPolyline(
				polyline,
				shape2D.DashL1,
				shape2D.DashL2,
				result);
		return result;
	}

	public static PenIndexedPolylines Apply(
		Shape shape,
		PenIndexedPolylines indexed)
	{
		var polylines = indexed.Polylines;
		if (polylines == null || polylines.Count == 0)
			return new PenIndexedPolylines(System.Array.Empty<Pnt2d[]>(), System.Array.Empty<int>());

		if (shape is not Shape2D shape2D ||
			!shape2D.DashedMode ||
			!(shape2D.DashL1 > Epsilon) ||
			!(shape2D.DashL2 > Epsilon))
		{
			return indexed;
		}

		// Pen numbers are carried only when they pair one-to-one with the polylines; otherwise the
		// result has null pen numbers.
		bool hasIndices = indexed.PenNumbers?.Count == polylines.Count;
		var dashedPolylines = new List<Pnt2d[]>();
		var dashedIndices = hasIndices ? new List<int>() : null;
		for (int i = 0; i < polylines.Count; i++)
		{
			int before = dashedPolylines.Count;
			AppendDashedPolyline(
				polylines[i],
				shape2D.DashL1,
				shape2D.DashL2,
				dashedPolylines);
			if (dashedIndices != null)
			{
				// Every dash cut from polyline i inherits that polyline's pen number.
				for (int j = before; j < dashedPolylines.Count; j++)
					dashedIndices.Add(indexed.PenNumbers[i]);
			}
		}

		return new PenIndexedPolylines(dashedPolylines, dashedIndices);
	}

	/// <summary>
	/// The dash phase carries across vertices, so one dash can bend round a corner, but it restarts
	/// with a full dash for each polyline. Zero-length segments are skipped. E.g. dash 2, gap 1 on
	/// a straight line of length 5 gives dashes [0,2] and [3,5].
	/// </summary>
	private static void AppendDashedPolyline(
		Pnt2d[] polyline,
		double dashLength,
		double gapLength,
		List<Pnt2d[]> destination)
	{
		if (polyline == null || polyline.Length < 2)
			return;

		bool draw = true;
		double remaining = dashLength;
		List<Pnt2d> current = null;

		for (int segment = 1; segment < polyline.Length; segment++)
		{
			var start = polyline[segment - 1];
			var end = polyline[segment];
			double dx = end.X - start.X;
			double dy = end.Y - start.Y;
			double length = System.Math.Sqrt(dx * dx + dy * dy);
			if (length <= Epsilon)
				continue;

			double ux = dx / length;
			double uy = dy / length;
			double walked = 0;
			var point = start;

			while (length - walked > Epsilon)
			{
				double step = System.Math.Min(length - walked, remaining);
				// Within Epsilon of the segment end, the exact vertex is used so rounding does not
				// drift across segments.
				var next = step >= length - walked - Epsilon
					? end
					: new Pnt2d(
						point.X + ux * step,
						point.Y + uy * step);

				if (draw)
				{
					current ??= new List<Pnt2d>();
					AddDistinct(current, point);
					AddDistinct(current, next);
				}

				point = next;
				walked += step;
				remaining -= step;
				if (remaining <= Epsilon)
				{
					// A dash without two distinct points is dropped.
					if (draw && current != null && current.Count >= 2)
						destination.Add(current.ToArray());

					current = null;
					draw = !draw;
					remaining = draw ? dashLength : gapLength;
				}
			}
		}

		// A dash still open at the end of the polyline is flushed here.
		if (draw && current != null && current.Count >= 2)
			destination.Add(current.ToArray());
	}

	/// <summary>
	/// Skips points within Epsilon of the previous one, e.g. a corner vertex appended both as one
	/// step's end and the next step's start.
	/// </summary>
	private static void AddDistinct(List<Pnt2d> points, Pnt2d point)
	{
		if (points.Count == 0 ||
			points[points.Count - 1].Distance(point) > Epsilon)
		{
			points.Add(point);
		}
	}
}
