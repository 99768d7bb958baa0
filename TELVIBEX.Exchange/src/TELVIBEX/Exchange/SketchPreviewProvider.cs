/*
 * Builds SketchPreviewGeometry from a file, choosing the format by extension. SVG and DXF
 * documents are parsed here and their elements flattened into lines, circles and ellipses, while
 * AI/EPS and HP-GL files go straight to their format readers. Curves that the lists cannot hold
 * directly, such as Bezier segments and DXF arcs, are approximated by a fixed number of straight
 * chords, and SVG arcs by a single chord. A missing file, an unknown extension, any exception, or
 * an SVG or DXF file without collectable geometry yields null.
 */
using System;
using System.IO;
using System.Threading;

using TELVIBEX.Occt;

using TELVIBEX.Exchange.Ai;
using TELVIBEX.Exchange.Dxf;
using TELVIBEX.Exchange.Plt;
using TELVIBEX.Exchange.Svg;

namespace TELVIBEX.Exchange;

#nullable enable

/// <summary>Loads a minimal 2D geometry representation from supported import formats for UI preview.</summary>
public static class SketchPreviewProvider
{
	/// <summary>Try to extract 2D preview geometry from the given file.</summary>
	public static SketchPreviewGeometry? TryLoad(string filePath)
	{
		if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
			return null;

		// Compared without the dot and case-insensitively, so Drawing.DXF selects dxf.
		string ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
		try
		{
			// FileShare.Read lets other readers keep the file open while the preview loads.
			using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

			// AI/EPS and HP-GL use the same fixed 256 MiB cap as the sketch import, cannot be
			// cancelled, and discard the error text. Their geometry is returned even when it is
			// empty.
			return ext switch
			{
				"svg" => _LoadSvg(stream),
				"dxf" => _LoadDxf(stream),
				"eps" or "ai" => AiGeometryReader.TryRead(
					stream, out var artwork, out _, 268435456L, CancellationToken.None) ? artwork : null,
				"plt" or "hpg" or "hgl" or "hpgl" => PltGeometryReader.TryRead(
					stream, out var vector, out _, 268435456L, CancellationToken.None) ? vector : null,
				_ => null,
			};
		}
		catch
		{
			// Any failure, including parse and I/O exceptions, means no preview rather than an
			// error for the caller.
			return null;
		}
	}

	#region SVG

	/// <summary>
	/// Flattens every top-level child recursively; an SVG with nothing collectable yields null.
	/// </summary>
	private static SketchPreviewGeometry? _LoadSvg(Stream stream)
	{
		var svg = new SvgDocument();
		if (!svg.ReadFromStream(stream, 96.0))
			return null;

		var preview = new SketchPreviewGeometry();
		foreach (var child in svg.Children)
			_CollectSvg(child, preview);

		return preview.IsEmpty ? null : preview;
	}

	/// <summary>
	/// Adds each element by type and then always recurses into its children, so nested content is
	/// included. Types not listed add nothing of their own.
	/// </summary>
	private static void _CollectSvg(SvgDomElement element, SketchPreviewGeometry preview)
	{
		switch (element)
		{
			case SvgDomLine line:
				preview.Lines.Add((line.Start, line.End));
				break;
			case SvgDomPolyline polyline:
				// Polygons also reach this case and gain a closing edge from the last point to the
				// first; a single point adds nothing.
				if (polyline.Points is { } pts)
				{
					for (int i = 1; i < pts.Length; ++i)
						preview.Lines.Add((pts[i - 1], pts[i]));
					if (polyline is SvgDomPolygon && pts.Length > 1)
						preview.Lines.Add((pts[^1], pts[0]));
				}
				break;
			case SvgDomCircle circle:
				if (circle.Radius > 0)
					preview.Circles.Add((circle.Center, circle.Radius));
				break;
			case SvgDomEllipse ellipse:
				// Rotation is always 0 here because none is read from the element; zero or
				// negative radii are dropped.
				if (ellipse.RadiusX > 0 && ellipse.RadiusY > 0)
					preview.Ellipses.Add((ellipse.Center, ellipse.RadiusX, ellipse.RadiusY, 0.0));
				break;
			case SvgDomRect rect:
				_AddRect(rect.Start, rect.Width, rect.Height, preview);
				break;
			case SvgDomPath path:
				_AddPath(path, preview);
				break;
		}

		foreach (var child in element.Children)
			_CollectSvg(child, preview);
	}

	/// <summary>
	/// Walks the corners in order: start, then plus width, then plus height, then back. For
	/// example, start (1,2), width 3 and height 4 give (1,2), (4,2), (4,6) and (1,6).
	/// </summary>
	private static void _AddRect(Pnt2d start, double width, double height, SketchPreviewGeometry preview)
	{
		Pnt2d p0 = start;
		Pnt2d p1 = new Pnt2d(start.X + width, start.Y);
		Pnt2d p2 = new Pnt2d(start.X + width, start.Y + height);
		Pnt2d p3 = new Pnt2d(start.X, start.Y + height);
		preview.Lines.Add((p0, p1));
		preview.Lines.Add((p1, p2));
		preview.Lines.Add((p2, p3));
		preview.Lines.Add((p3, p0));
	}

	/// <summary>
	/// Tracks the current point through the segments. A drawing segment met before any moveto adds
	/// nothing but still sets the current point. Arcs become one straight chord, and closepath adds
	/// an edge only when its end differs from the current point.
	/// </summary>
	private static void _AddPath(SvgDomPath path, SketchPreviewGeometry preview)
	{
		Pnt2d? current = null;
		foreach (var seg in path.Segments)
		{
			switch (seg)
			{
				case SvgPathSegMoveto move:
					current = move.End;
					break;
				case SvgPathSegLineto line:
					if (current is { } start)
						preview.Lines.Add((start, line.End));
					current = line.End;
					break;
				case SvgPathSegCurvetoCubic cubic:
					if (current is { } s1)
						_AddCubicBezier(s1, cubic.C1, cubic.C2, cubic.End, preview);
					current = cubic.End;
					break;
				case SvgPathSegCurvetoQuadratic quad:
					if (current is { } s3)
						_AddQuadBezier(s3, quad.C1, quad.End, preview);
					current = quad.End;
					break;
				case SvgPathSegArc arc:
					if (current is { } s4)
						preview.Lines.Add((s4, arc.End));
					current = arc.End;
					break;
				case SvgPathSegClosePath close:
					if (current is { } s5 && close.End != s5)
						preview.Lines.Add((s5, close.End));
					current = close.End;
					break;
			}
		}
	}

	/// <summary>
	/// Samples 16 equal parameter steps, giving 16 chords from p0 to p3. At t = 0.5 the weights are
	/// 1/8, 3/8, 3/8 and 1/8.
	/// </summary>
	private static void _AddCubicBezier(Pnt2d p0, Pnt2d p1, Pnt2d p2, Pnt2d p3, SketchPreviewGeometry preview)
	{
		const int SEGMENTS = 16;
		Pnt2d prev = p0;
		for (int i = 1; i <= SEGMENTS; ++i)
		{
			double t = (double)i / SEGMENTS;
			double mt = 1.0 - t;
			// Explicit cubic Bezier expansion: B(t) = (1-t)^3 P0 + 3(1-t)^2 t P1 + 3(1-t) t^2 P2 + t^3 P3.
			double x = mt * mt * mt * p0.X + (3.0 * mt * mt * t) * p1.X + (3.0 * mt * t * t) * p2.X + t * t * t * p3.X;
			double y = mt * mt * mt * p0.Y + (3.0 * mt * mt * t) * p1.Y + (3.0 * mt * t * t) * p2.Y + t * t * t * p3.Y;
			Pnt2d cur = new Pnt2d(x, y);
			preview.Lines.Add((prev, cur));
			prev = cur;
		}
	}

	/// <summary>
	/// Samples 12 equal steps. At t = 0.5 the weights are 1/4, 1/2 and 1/4, so that point lies
	/// halfway between p1 and the midpoint of p0 and p2.
	/// </summary>
	private static void _AddQuadBezier(Pnt2d p0, Pnt2d p1, Pnt2d p2, SketchPreviewGeometry preview)
	{
		const int SEGMENTS = 12;
		Pnt2d prev = p0;
		for (int i = 1; i <= SEGMENTS; ++i)
		{
			double t = (double)i / SEGMENTS;
			double mt = 1.0 - t;
			// Explicit quadratic Bezier expansion: B(t) = (1-t)^2 P0 + 2(1-t) t P1 + t^2 P2.
			double x = mt * mt * p0.X + 2.0 * mt * t * p1.X + t * t * p2.X;
			double y = mt * mt * p0.Y + 2.0 * mt * t * p1.Y + t * t * p2.Y;
			Pnt2d cur = new Pnt2d(x, y);
			preview.Lines.Add((prev, cur));
			prev = cur;
		}
	}

	#endregion SVG

	#region DXF

	/// <summary>
	/// Flattens the top-level entities; a DXF with nothing collectable yields null.
	/// </summary>
	private static SketchPreviewGeometry? _LoadDxf(Stream stream)
	{
		var dxf = new DxfDomDocument(DxfVersion.Latest, DxfFlags.None);
		if (!dxf.ReadFromStream(stream, 1.0, CancellationToken.None))
			return null;

		var preview = new SketchPreviewGeometry();
		foreach (var entity in dxf.Entities)
			_CollectDxf(entity, preview);

		return preview.IsEmpty ? null : preview;
	}

	/// <summary>
	/// Polylines are joined point to point without a closing edge; entity types not listed are
	/// ignored.
	/// </summary>
	private static void _CollectDxf(DxfDomEntity entity, SketchPreviewGeometry preview)
	{
		switch (entity)
		{
			case DxfDomLine line:
				preview.Lines.Add((line.StartPoint, line.EndPoint));
				break;
			case DxfDomCircle circle:
				if (circle.Radius > 0)
				{
					// Angles are in degrees. When the end is below the start, a full turn is added
					// so the sweep runs in increasing angle: 350° to 10° becomes 350° to 370°, a
					// 20° sweep.
					if (circle.IsArc)
					{
						Pnt2d center = circle.CenterPoint;
						double a0 = circle.StartAngle * Math.PI / 180.0;
						double a1 = circle.EndAngle * Math.PI / 180.0;
						if (a1 < a0) a1 += Math.Tau;
						_AddArc(center, circle.Radius, a0, a1, preview);
					}
					else
					{
						preview.Circles.Add((circle.CenterPoint, circle.Radius));
					}
				}
				break;
			case DxfDomEllipse ellipse:
				_AddDxfEllipse(ellipse, preview);
				break;
			case DxfDomLwPolyline lw:
				if (lw.Points is { } lwPts)
				{
					for (int i = 1; i < lwPts.Length; ++i)
						preview.Lines.Add((lwPts[i - 1], lwPts[i]));
				}
				break;
			case DxfDomPolyline poly:
				if (poly.Points is { } polyPts)
				{
					for (int i = 1; i < polyPts.Length; ++i)
						preview.Lines.Add((polyPts[i - 1], polyPts[i]));
				}
				break;
			case DxfDomSpline spline:
				_AddSpline(spline, preview);
				break;
		}
	}

	/// <summary>
	/// Always uses 24 chords, whatever the sweep, so a full turn and a small arc get the same
	/// count.
	/// </summary>
	private static void _AddArc(Pnt2d center, double radius, double startAngle, double endAngle, SketchPreviewGeometry preview)
	{
		const int SEGMENTS = 24;
		Pnt2d start = new Pnt2d(center.X + radius * Math.Cos(startAngle), center.Y + radius * Math.Sin(startAngle));
		for (int i = 1; i <= SEGMENTS; ++i)
		{
			double t = (double)i / SEGMENTS;
			double a = startAngle + (endAngle - startAngle) * t;
			Pnt2d end = new Pnt2d(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a));
			preview.Lines.Add((start, end));
			start = end;
		}
	}

	/// <summary>
	/// The major radius is the length of the offset vector and the minor radius is that times
	/// Ratio. For example, offset (3,4) and ratio 0.5 give 5 and 2.5, with rotation atan2(4,3).
	/// Full ellipses keep these exact values, while partial ones are sampled into 24 chords, with
	/// the end parameter moved forward by 2π when it is below the start.
	/// </summary>
	private static void _AddDxfEllipse(DxfDomEllipse e, SketchPreviewGeometry preview)
	{
		var center = e.CenterPoint;
		var major = e.MajorAxisPointOffset;
		double majorRadius = Math.Sqrt(major.X * major.X + major.Y * major.Y);
		double minorRadius = majorRadius * e.Ratio;
		if (majorRadius <= 0.0 || minorRadius <= 0.0)
			return;

		double rotation = Math.Atan2(major.Y, major.X);
		// Maps parameter t to the unrotated ellipse, then rotates the result by the major-axis
		// angle and shifts it to the center.
		Pnt2d Sample(double t)
		{
			double localX = majorRadius * Math.Cos(t);
			double localY = minorRadius * Math.Sin(t);
			double x = center.X + localX * Math.Cos(rotation) - localY * Math.Sin(rotation);
			double y = center.Y + localX * Math.Sin(rotation) + localY * Math.Cos(rotation);
			return new Pnt2d(x, y);
		}

		if (!e.IsArc)
		{
			preview.Ellipses.Add((center, majorRadius, minorRadius, rotation));
		}
		else
		{
			double a0 = e.StartParameter;
			double a1 = e.EndParameter;
			if (a1 < a0) a1 += Math.Tau;
			const int SEGMENTS = 24;
			Pnt2d start = Sample(a0);
			for (int i = 1; i <= SEGMENTS; ++i)
			{
				double t = (double)i / SEGMENTS;
				Pnt2d end = Sample(a0 + (a1 - a0) * t);
				preview.Lines.Add((start, end));
				start = end;
			}
		}
	}

	/// <summary>
	/// Joins the chosen points with straight lines instead of evaluating the curve, so control
	/// points give only the control polygon; fewer than two points add nothing.
	/// </summary>
	private static void _AddSpline(DxfDomSpline spline, SketchPreviewGeometry preview)
	{
		// Use fit points when available; fall back to control points.
		var pts = (spline.FitPoints is { Length: > 0 } fit) ? fit : spline.ControlPoints;
		if (pts is null || pts.Length < 2)
			return;

		Pnt2d prev = pts[0];
		for (int i = 1; i < pts.Length; ++i)
		{
			Pnt2d cur = pts[i];
			preview.Lines.Add((prev, cur));
			prev = cur;
		}
	}

	#endregion DXF
}
