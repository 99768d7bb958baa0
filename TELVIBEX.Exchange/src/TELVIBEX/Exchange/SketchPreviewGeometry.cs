/*
 * Holds lines, circles and ellipses in plain lists that readers fill and that preview and import
 * code consume. It also offers an emptiness check and an axis-aligned bounding box.
 */
using System.Collections.Generic;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange;

/// <summary>Simple 2D geometry extracted from any supported import format for UI preview.</summary>
public sealed class SketchPreviewGeometry
{
	/// <summary>Line segments: pairs of (start, end) in drawing/arbitrary user units.</summary>
	public List<(Pnt2d Start, Pnt2d End)> Lines { get; } = new();

	/// <summary>Circles: center + radius.</summary>
	public List<(Pnt2d Center, double Radius)> Circles { get; } = new();

	/// <summary>Ellipses: center + semi-major + semi-minor + rotation.</summary>
	public List<(Pnt2d Center, double SemiMajor, double SemiMinor, double Rotation)> Ellipses { get; } = new();

	public bool IsEmpty => Lines.Count == 0 && Circles.Count == 0 && Ellipses.Count == 0;

	/// <summary>Compute bounding box in X/Y.</summary>
	public void GetBounds(out double xmin, out double ymin, out double xmax, out double ymax)
	{
		// Starts from inverted extremes so the first point always wins. If nothing updated them,
		// xmin stays above xmax and all four bounds become 0.
		xmin = double.MaxValue; ymin = double.MaxValue;
		xmax = double.MinValue; ymax = double.MinValue;

		foreach (var (start, end) in Lines)
		{
			if (start.X < xmin) xmin = start.X;
			if (start.Y < ymin) ymin = start.Y;
			if (start.X > xmax) xmax = start.X;
			if (start.Y > ymax) ymax = start.Y;

			if (end.X < xmin) xmin = end.X;
			if (end.Y < ymin) ymin = end.Y;
			if (end.X > xmax) xmax = end.X;
			if (end.Y > ymax) ymax = end.Y;
		}

		foreach (var (center, radius) in Circles)
		{
			if (center.X - radius < xmin) xmin = center.X - radius;
			if (center.Y - radius < ymin) ymin = center.Y - radius;
			if (center.X + radius > xmax) xmax = center.X + radius;
			if (center.Y + radius > ymax) ymax = center.Y + radius;
		}

		// Bounds each ellipse by a square of its larger radius around the center and ignores
		// rotation. The box can therefore exceed the ellipse but never cuts into it.
		foreach (var (center, semiMajor, semiMinor, _) in Ellipses)
		{
			double max = semiMajor > semiMinor ? semiMajor : semiMinor;
			if (center.X - max < xmin) xmin = center.X - max;
			if (center.Y - max < ymin) ymin = center.Y - max;
			if (center.X + max > xmax) xmax = center.X + max;
			if (center.Y + max > ymax) ymax = center.Y + max;
		}

		if (xmin > xmax) { xmin = ymin = 0; xmax = ymax = 0; }
	}
}
