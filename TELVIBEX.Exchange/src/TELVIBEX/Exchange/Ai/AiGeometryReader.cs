/*
 * Reads painted vector paths from an Illustrator document and returns them as straight line
 * segments in millimetres. TryRead buffers the input under a size cap and checks the first 4096
 * bytes to choose between two readers. One reader slices the page body out of PostScript text; the
 * other indexes a PDF object graph by regex, expands object streams, decodes filtered content
 * streams and follows Form XObjects through a Do callback. Both feed a shared
 * VectorPathInterpreter, which applies the current transform to each point and appends lines and
 * flattened cubics to one SketchPreviewGeometry. Parse and decode failures become a false result
 * with a message, while cancellation propagates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Ai;

/// <summary>
/// Reads real vector geometry from an Adobe Illustrator AI document.
///
/// PDF-compatible AI files are read as a PDF object graph:
///
/// * the document's objects, including those stored in compressed
///   object streams, are readable;
/// * every stream is decoded through its declared filters (Flate,
///   ASCII85, ASCIIHex, RunLength) and traversed through nested Form
///   XObjects with their matrices;
/// * when a stream dictionary carries no usable Length, the length falls
///   back to the byte distance from the `stream` keyword to `endstream`.
///
/// Illustrator EPS/PostScript files are read through a conservative subset
/// of the vector operators in their page body.
/// </summary>
internal static class AiGeometryReader
{
	/// <summary>
	/// Caps the buffered source, each filter's output and each decoded stream. TryRead takes the
	/// smaller of this and the caller's maximumBytes, so a caller can lower the limit but not raise
	/// it; 256 × 1024 × 1024 = 268,435,456 bytes.
	/// </summary>
	internal const long MaximumSourceBytes = 256L * 1024L * 1024L;

	/// <summary>
	/// A point is 1/72 inch, so 25.4 / 72 ≈ 0.3528 mm per point; 72 pt maps to 25.4 mm.
	/// </summary>
	private const double MillimetresPerPoint = 25.4 / 72.0;

	/// <summary>
	/// Maximum chord deviation, in page units, of the cubic-to-polyline flattening.
	/// The preview renders at megapixel scale, where 2.5 µm of deviation is well
	/// below a pixel; arc commands in dense vector art may expand to many dozens
	/// of segments to honour it.
	/// </summary>
	internal const double CubicChordToleranceMm = 0.0025; // 2.5 µm

	/// <summary>
	/// Bounds the recursion in _FlattenCubic, so a single cubic yields at most 2^12 = 4096 lines
	/// whatever the tolerance.
	/// </summary>
	private const int MaximumCubicSubdivisionDepth = 12;

	/// <summary>Reads vector geometry from an AI stream.</summary>
	public static bool TryRead(Stream stream, out SketchPreviewGeometry? geometry, out string? error,
		long maximumBytes = MaximumSourceBytes, CancellationToken cancellationToken = default)
	{
		// Both out values are set before any return, so every failure path leaves geometry null.
		geometry = null;
		error = null;
		if (stream is null || !stream.CanRead)
		{
			error = "AI stream is not readable.";
			return false;
		}

		try
		{
			// A false result from the buffer helper is reported as empty or oversized data; its
			// limit is the clamped value above.
			if (!BoundedImportBuffer.TryRead(stream, Math.Min(maximumBytes, MaximumSourceBytes), out byte[] bytes, cancellationToken))
			{
				error = "AI data is empty or exceeds the supported size limit.";
				return false;
			}

			// Every reader appends into this one instance, and it reaches the caller only after
			// the emptiness check below.
			var result = new SketchPreviewGeometry();
			// Unknown content matches the default arm and yields false with error still null,
			// which the next check fills in.
			bool parsed = _DetectContentKind(bytes) switch
			{
				AiContentKind.IllustratorPostScript => _TryReadPostScript(bytes, result, out error),
				AiContentKind.PdfCompatible => PdfCompatibleAiReader.TryRead(bytes, result, out error),
				_ => false,
			};

			// A reader's own message takes precedence; the generic message is used only when no
			// reader set one.
			if (!parsed && error is null)
			{
				error = "AI file is neither PDF-compatible Illustrator data nor Illustrator EPS/PostScript data.";
			}

			if (!parsed)
			{
				return false;
			}

			// A file can parse cleanly and still paint nothing, for example when it holds only
			// images or text, or when every path ends with n; that case counts as a failure.
			if (result.IsEmpty)
			{
				error = "AI file does not contain painted vector paths. Raster images and live text are not vector geometry.";
				return false;
			}

			geometry = result;
			return true;
		}
		catch (OperationCanceledException)
		{
			// Rethrown so that cancellation is not turned into an "invalid format" message by the
			// general catch below.
			throw;
		}
		catch (Exception exception)
		{
			// Any other exception, including the InvalidDataException size and structure checks
			// further down, becomes the error text.
			error = "AI data has an invalid format: " + exception.Message;
			return false;
		}
	}

	private static AiContentKind _DetectContentKind(byte[] bytes)
	{
		// Latin-1 maps each byte to exactly one char, so string positions equal byte offsets. The
		// PDF marker is tested first, so a file whose first 4096 bytes hold both a PDF header and
		// PostScript comments is read as PDF.
		string header = Encoding.Latin1.GetString(bytes, 0, Math.Min(bytes.Length, 4096));
		if (header.Contains("%PDF-", StringComparison.Ordinal)) return AiContentKind.PdfCompatible;
		// The "Adobe Illustrator" test ignores case; either match selects the PostScript reader.
		if (header.Contains("%!PS-Adobe", StringComparison.Ordinal) ||
			header.Contains("Adobe Illustrator", StringComparison.OrdinalIgnoreCase)) return AiContentKind.IllustratorPostScript;
		return AiContentKind.Unknown;
	}

	// The legacy slice reader: a conservative subset of Illustrator/PostScript
	// vector operators, retained for version-7/8 EPS-embedded AI files.
	private static bool _TryReadPostScript(byte[] bytes, SketchPreviewGeometry geometry, out string? error)
	{
		error = null;
		var text = Encoding.Latin1.GetString(bytes);

		// start becomes the furthest of the last occurrences of the three markers, which skips
		// prolog and setup code. For example, %%EndProlog at 500 and %%Page: at 900 give start
		// 900; with none found, the whole text is read. The marker itself stays in the slice but
		// is a % comment, which the tokenizer skips.
		var start = 0;
		foreach (string marker in new[] { "%%EndProlog", "%%EndSetup", "%%Page:" })
		{
			int index = text.LastIndexOf(marker, StringComparison.Ordinal);
			if (index >= 0)
			{
				start = Math.Max(start, index);
			}
		}
		// The trailer is searched only after start; without one, the body runs to the end of the
		// text.
		int end = text.IndexOf("%%Trailer", start, StringComparison.Ordinal);
		if (end < 0)
		{
			end = text.Length;
		}
		// This holds only for empty text or for a %%Trailer at offset 0.
		if (end <= start)
		{
			error = "Illustrator EPS does not contain a readable page body.";
			return false;
		}

		string source = text[start..end];

		// The slice is a single page in EPS points; convert to document millimetres.
		var initial = Affine2D.Scale(MillimetresPerPoint, MillimetresPerPoint);
		// With no XObject callback, Do operators in PostScript input do nothing.
		var interpreter = new VectorPathInterpreter(geometry, initial, invokeXObject: null);
		interpreter.Execute(source);
		// Returns true even when nothing was painted; TryRead reports the empty result.
		return true;
	}

	/// <summary>
	/// Holds the six values of a PDF matrix [a b c d e f]; Apply maps (x, y) to (a·x + c·y + e, b·x
	/// + d·y + f).
	/// </summary>
	private readonly struct Affine2D
	{
		public Affine2D(double a, double b, double c, double d, double e, double f)
		{
			A = a; B = b; C = c; D = d; E = e; F = f;
		}

		public double A { get; }
		public double B { get; }
		public double C { get; }
		public double D { get; }
		public double E { get; }
		public double F { get; }

		public static Affine2D Identity => new(1, 0, 0, 1, 0, 0);
		public static Affine2D Scale(double x, double y) => new(x, 0, 0, y, 0, 0);
		public static Affine2D Translation(double x, double y) => new(1, 0, 0, 1, x, y);

		public Pnt2d Apply(double x, double y) => new(A * x + C * y + E, B * x + D * y + F);

		/// <summary>
		/// The result applies next first and then this, so result.Apply(p) equals
		/// Apply(next.Apply(p)). That matches the PDF rule CTM' = M × CTM for cm. Example: with the
		/// 0.3528 point scale as this and a translation by (10, 20) as next, the origin maps to
		/// (3.528, 7.056) mm.
		/// </summary>
		public Affine2D Concat(Affine2D next) => new(
			A * next.A + C * next.B,
			B * next.A + D * next.B,
			A * next.C + C * next.D,
			B * next.C + D * next.D,
			A * next.E + C * next.F + E,
			B * next.E + D * next.F + F);
	}

	// Subset interpreter for PDF 1.x page streams (and the legacy Illustrator/
	// PostScript subset). Tracks the path under construction and a graphics-state
	// stack; Do hands Form XObjects to the supplied callback.
	private sealed class VectorPathInterpreter
	{
		/// <summary>
		/// Counts every line in the shared geometry, so the cap covers the main content and all
		/// nested forms together; reaching it throws, and TryRead reports the message.
		/// </summary>
		private const int MaximumOutputSegments = 3_000_000;

		private readonly SketchPreviewGeometry _geometry;
		/// <summary>
		/// Receives the XObject name and the transform in force at the Do operator.
		/// </summary>
		private readonly Action<string, Affine2D>? _invokeXObject;

		// Path-construction state. A path is a sequence of subpaths; each subpath
		// owns its line and cubic segments. PDF closepath applies per subpath, so
		// closing one subpath leaves any later subpath intact (Illustrator emits
		// multi-part outlines as consecutive subpaths of a single fill path).
		private Affine2D _transform;
		/// <summary>
		/// Null before the first moveto and after each paint or n, so lineto, curveto, v and
		/// closepath issued without a preceding moveto are dropped.
		/// </summary>
		private Subpath? _currentPath;

		/// <summary>
		/// Operands build up until an operator token arrives and are then cleared, whether or not
		/// the operator was recognised.
		/// </summary>
		private readonly List<Operand> _operands = [];
		private readonly List<Subpath> _subpaths = [];
		/// <summary>
		/// Only the transform is saved and restored; pending subpaths and operands are not part of
		/// this stack.
		/// </summary>
		private readonly Stack<Affine2D> _graphicsStack = new();

		public VectorPathInterpreter(
			SketchPreviewGeometry geometry,
			Affine2D initialTransform,
			Action<string, Affine2D>? invokeXObject)
		{
			_geometry = geometry;
			_transform = initialTransform;
			_invokeXObject = invokeXObject;
		}

		public void Execute(string source)
		{
			var tokenizer = new ContentTokenizer(source);
			while (tokenizer.TryRead(out string? token))
			{
				// "NaN" and "Infinity" fail the IsFinite test and are then handled as operator
				// tokens, which match no case but still clear the operands.
				if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && double.IsFinite(number))
				{
					_operands.Add(Operand.FromNumber(number));
					continue;
				}

				// The leading slash is removed, so "/Fm0 Do" passes the name "Fm0" to the Do case.
				if (token!.StartsWith('/'))
				{
					_operands.Add(Operand.FromName(token[1..]));
					continue;
				}

				// Array and dictionary brackets and stray delimiters are dropped without clearing
				// operands, so array contents become operands of the next operator.
				if (token is "[" or "]" or "<<" or ">>" or "{" or "}" or ")" or ">")
				{
					continue;
				}

				// Unknown operators and the "()" and "<>" string placeholders also arrive here;
				// they do nothing but still discard the pending operands.
				_ExecuteOperator(token);
				_operands.Clear();
			}
		}

		private void _ExecuteOperator(string op)
		{
			// Each arm has a when guard; if the guard fails, for example because too few numeric
			// operands remain, no arm runs and the operator is ignored. Operands are taken from
			// the end of the list, so extra leading values are ignored.
			switch (op)
			{
				// 'moveto' (PS/legacy) and 'm' (PDF) both start a new subpath.
				case "moveto" or "M" or "m" when _TryNumbers(2, out double[]? value):
					_MoveTo(_transform.Apply(value![0], value[1]));
					return;
				// 'lineto' (PS/legacy) and 'l' (PDF).
				case "lineto" or "L" or "l" when _TryNumbers(2, out double[]? value):
					_LineTo(_transform.Apply(value![0], value[1]));
					return;
				// 'curveto' (PS/legacy) and 'c' (PDF) both carry three point pairs.
				case "curveto" or "C" or "c" when _TryNumbers(6, out double[]? value):
					_CubicTo(
						_transform.Apply(value![0], value[1]),
						_transform.Apply(value[2], value[3]),
						_transform.Apply(value[4], value[5]));
					return;
				// 'v' x2 y2 x3 y3: first control equals the current point.
				case "V" or "v" when _currentPath is not null && _TryNumbers(4, out double[]? value):
					_CubicTo(
						_currentPath.Current,
						_transform.Apply(value![0], value[1]),
						_transform.Apply(value[2], value[3]));
					return;
				// 'y' x1 y1 x3 y3: second control equals the end point.
				case "Y" or "y" when _TryNumbers(4, out double[]? value):
					{
						var end = _transform.Apply(value![2], value[3]);
						_CubicTo(_transform.Apply(value[0], value[1]), end, end);
						return;
					}
				// 'closepath' (PDF/PS/legacy Illustrator) and single-char 'H'.
				case "closepath" or "H" or "h":
					_CloseCurrentPath();
					return;
				// 're' x y w h: PDF rectangle, append + close subpath.
				case "re" when _TryNumbers(4, out double[]? value):
					_Rectangle(value![0], value[1], value[2], value[3]);
					return;
				// Stroke-like paint operators: paint path; don't close (preserves open lines/polylines).
				case "stroke" or "S":
					_PaintPaths(closeCurrent: false);
					return;
				// EvenOdd and Illustrator's legacy fill forms: close EVERY subpath
				// before painting. Without this, a closed outer outline followed by an
				// inner hole contour is fused into one open polyline ("outline then
				// back-trace inside"), which is what users see on the canvas.
				case "eofill" or "f*" or "B*" or "fill" or "B" or "F" or "f":
					_PaintPaths(closeCurrent: false, closeAllSubpaths: true);
					return;
				// Single-char close-and-paint forms operate on the current subpath only.
				case "s":
					_PaintPaths(closeCurrent: true);
					return;
				// 'b*'/'b' is Illustrator's "close and fill+stroke" with even-odd / non-zero.
				case "b*" or "b":
					_PaintPaths(closeCurrent: true, closeAllSubpaths: true);
					return;
				// End the path without painting; discards the pending subpaths.
				case "newpath" or "N" or "n":
					_ClearPaths();
					return;
				// Graphics state stack (PDF 'q'/'Q').
				case "gsave" or "q":
					_graphicsStack.Push(_transform);
					return;
				// An unmatched Q is ignored rather than throwing, and the current transform stays
				// as it is.
				case "grestore" or "Q":
					if (_graphicsStack.Count > 0)
					{
						_transform = _graphicsStack.Pop();
					}
					return;
				// 'cm' a b c d e f (3x2 affine).
				case "cm" when _TryNumbers(6, out double[]? value):
					// The matrix is prepended in user space, as shown in Concat's comment.
					_transform = _transform.Concat(new Affine2D(value![0], value[1], value[2], value[3], value[4], value[5]));
					return;
				// PostScript 'translate' tx ty and 'scale' sx sy.
				case "translate" when _TryNumbers(2, out double[]? value):
					_transform = _transform.Concat(Affine2D.Translation(value![0], value[1]));
					return;
				case "scale" when _TryNumbers(2, out double[]? value):
					_transform = _transform.Concat(Affine2D.Scale(value![0], value[1]));
					return;
				// 'rotate' angle (degrees about the current origin).
				case "rotate" when _TryNumbers(1, out double[]? value):
					{
						// Builds [cos sin −sin cos 0 0]; at 90 degrees, (1, 0) becomes (0, 1)
						// before the outer transform is applied.
						double radians = value![0] * Math.PI / 180.0;
						double cos = Math.Cos(radians);
						double sin = Math.Sin(radians);
						_transform = _transform.Concat(new Affine2D(cos, sin, -sin, cos, 0, 0));
						return;
					}
				// PostScript 'concat' a b c d e f: affine multiply.
				case "concat" when _TryNumbers(6, out double[]? value):
					_transform = _transform.Concat(new Affine2D(value![0], value[1], value[2], value[3], value[4], value[5]));
					return;
				// PDF 'Do' /Name executes a Form XObject inline at the current CTM,
				// so content wrapped in nested Form XObjects reaches the geometry.
				case "Do" when _operands.Count > 0 && _operands[^1].Name is not null:
					_invokeXObject?.Invoke(_operands[^1].Name!, _transform);
					return;
			}
		}

		/// <summary>
		/// Reads the last count operands and fails if there are fewer or if any is a name. For
		/// example, [/F1, 10, 20] gives {10, 20} for a count of 2, but a count of 3 fails on /F1.
		/// </summary>
		private bool _TryNumbers(int count, out double[]? values)
		{
			values = null;
			if (_operands.Count < count)
			{
				return false;
			}

			int first = _operands.Count - count;
			var result = new double[count];
			for (int index = 0; index < count; index++)
			{
				if (!_operands[first + index].Number.HasValue)
				{
					return false;
				}
				result[index] = _operands[first + index].Number!.Value;
			}
			values = result;
			return true;
		}

		private void _MoveTo(Pnt2d point)
		{
			// A non-finite point starts no subpath, so the previous subpath stays current and
			// later lineto operators extend it.
			if (!_IsFinite(point))
			{
				return;
			}

			_currentPath = new Subpath(point);
			_subpaths.Add(_currentPath);
		}

		private void _LineTo(Pnt2d point)
		{
			if (_currentPath is null || !_IsFinite(point))
			{
				return;
			}

			// Segments store points already transformed into millimetres, so later changes to the
			// transform do not move them.
			_currentPath.Segments.Add(PathSegment.Line(_currentPath.Current, point));
			_currentPath.Current = point;
		}

		private void _CubicTo(Pnt2d control1, Pnt2d control2, Pnt2d end)
		{
			if (_currentPath is null || !_IsFinite(control1) || !_IsFinite(control2) || !_IsFinite(end))
			{
				return;
			}

			_currentPath.Segments.Add(PathSegment.Cubic(_currentPath.Current, control1, control2, end));
			_currentPath.Current = end;
		}

		/// <summary>
		/// Each corner goes through the transform separately, so a rotated or sheared CTM yields a
		/// parallelogram; a negative width or height only reverses the winding.
		/// </summary>
		private void _Rectangle(double x, double y, double width, double height)
		{
			var p0 = _transform.Apply(x, y);
			var p1 = _transform.Apply(x + width, y);
			var p2 = _transform.Apply(x + width, y + height);
			var p3 = _transform.Apply(x, y + height);
			// `re` always opens a fresh subpath, so closing it is safe.
			_MoveTo(p0);
			_LineTo(p1);
			_LineTo(p2);
			_LineTo(p3);
			_CloseCurrentPath();
		}

		/// <summary>
		/// Adds a closing line only when the gap exceeds 1e-9 mm, so an outline that already
		/// returns to its start gets no zero-length edge. Current is reset to Start so that a
		/// following lineto continues from the start point.
		/// </summary>
		private void _CloseCurrentPath()
		{
			if (_currentPath is null)
			{
				return;
			}

			const double closeTolerance = 1e-9;
			if (_currentPath.Current.Distance(_currentPath.Start) > closeTolerance)
			{
				_currentPath.Segments.Add(PathSegment.Line(_currentPath.Current, _currentPath.Start));
			}
			_currentPath.Current = _currentPath.Start;
			_currentPath.IsClosed = true;
		}

		/// <summary>
		/// Emits every pending subpath, not just the current one, and then clears them all, so each
		/// paint operator consumes the path. When closeAllSubpaths is set, closeCurrent has no
		/// further effect, because the current subpath is in _subpaths and is closed by the loop.
		/// </summary>
		private void _PaintPaths(bool closeCurrent, bool closeAllSubpaths = false)
		{
			if (closeAllSubpaths)
			{
				// EvenOdd / Illustrator "close-and-fill" path. Each subpath already
				// represents a separate contour (outer outline, hole, second part), so
				// every subpath that is still open is closed before all are painted.
				foreach (var sub in _subpaths)
				{
					_ClosePath(sub);
				}
			}
			else if (closeCurrent)
			{
				// 's' closes only the current subpath.
				_CloseCurrentPath();
			}

			foreach (var sub in _subpaths)
			{
				foreach (var segment in sub.Segments)
				{
					if (segment.IsCubic)
					{
						_FlattenCubic(segment);
						continue;
					}
					_AddLine(segment.Start, segment.End);
				}
			}

			_ClearPaths();
		}

		/// <summary>
		/// Works like _CloseCurrentPath on any given subpath and skips subpaths already marked
		/// closed, so a second closing line is never added.
		/// </summary>
		private static void _ClosePath(Subpath? path)
		{
			if (path is null || path.IsClosed)
			{
				return;
			}

			const double closeTolerance = 1e-9;
			if (path.Current.Distance(path.Start) > closeTolerance)
			{
				path.Segments.Add(PathSegment.Line(path.Current, path.Start));
			}
			path.Current = path.Start;
			path.IsClosed = true;
		}

		private void _FlattenCubic(PathSegment segment)
		{
			_FlattenCubic(segment.Start, segment.Control1, segment.Control2, segment.End, 0);
		}

		/// <summary>
		/// The points are already in millimetres, so the tolerance applies to the final geometry.
		/// Squared distances are compared with 0.0025² = 6.25e-6 to avoid square roots. A curve is
		/// emitted as its chord once both control points lie that close to it, or once the depth
		/// cap is reached.
		/// </summary>
		private void _FlattenCubic(Pnt2d start, Pnt2d control1, Pnt2d control2, Pnt2d end, int depth)
		{
			double threshold = AiGeometryReader.CubicChordToleranceMm *
				AiGeometryReader.CubicChordToleranceMm;

			if (depth >= MaximumCubicSubdivisionDepth ||
				(_PointSegmentDistanceSquared(control1, start, end) <= threshold &&
				_PointSegmentDistanceSquared(control2, start, end) <= threshold))
			{
				_AddLine(start, end);
				return;
			}

			// De Casteljau split at t = 0.5. For start (0,0), control points (0,1) and (1,1), and
			// end (1,0), mid0123 is (0.5, 0.75), the curve point shared by the two halves.
			Pnt2d mid01 = _Midpoint(start, control1);
			Pnt2d mid12 = _Midpoint(control1, control2);
			Pnt2d mid23 = _Midpoint(control2, end);
			Pnt2d mid012 = _Midpoint(mid01, mid12);
			Pnt2d mid123 = _Midpoint(mid12, mid23);
			Pnt2d mid0123 = _Midpoint(mid012, mid123);

			_FlattenCubic(start, mid01, mid012, mid0123, depth + 1);
			_FlattenCubic(mid0123, mid123, mid23, end, depth + 1);
		}

		private static Pnt2d _Midpoint(Pnt2d first, Pnt2d second) =>
			new((first.X + second.X) * 0.5, (first.Y + second.Y) * 0.5);

		/// <summary>
		/// Projects the point onto the chord and clamps t to [0, 1], so distance is measured to the
		/// segment, not the infinite line. For example, point (0.5, 1) against (0,0)–(1,0) gives t
		/// = 0.5 and a result of 1. A chord of length at most 1e-12 is treated as a point.
		/// </summary>
		private static double _PointSegmentDistanceSquared(Pnt2d point, Pnt2d start, Pnt2d end)
		{
			double vx = end.X - start.X;
			double vy = end.Y - start.Y;
			double lengthSquared = vx * vx + vy * vy;
			if (lengthSquared <= 1e-24)
			{
				double dx = point.X - start.X;
				double dy = point.Y - start.Y;
				return dx * dx + dy * dy;
			}

			double t = ((point.X - start.X) * vx + (point.Y - start.Y) * vy) / lengthSquared;
			t = Math.Clamp(t, 0.0, 1.0);
			double projX = start.X + t * vx;
			double projY = start.Y + t * vy;
			double rx = point.X - projX;
			double ry = point.Y - projY;
			return rx * rx + ry * ry;
		}

		/// <summary>
		/// The cap is checked before the filter below, so it throws once the count reaches
		/// 3,000,000 even if the new line would be dropped. Non-finite lines and lines shorter than
		/// 1e-9 mm are not stored.
		/// </summary>
		private void _AddLine(Pnt2d start, Pnt2d end)
		{
			if (_geometry.Lines.Count >= MaximumOutputSegments)
			{
				throw new InvalidDataException("AI contains too many output segments.");
			}
			if (!_IsFinite(start) || !_IsFinite(end) || start.Distance(end) < 1e-9)
			{
				return;
			}
			_geometry.Lines.Add((start, end));
		}

		/// <summary>
		/// Used by n and at the end of each paint, so geometry built after this point never
		/// includes earlier subpaths.
		/// </summary>
		private void _ClearPaths()
		{
			_subpaths.Clear();
			_currentPath = null;
		}

		private static bool _IsFinite(Pnt2d point) => double.IsFinite(point.X) && double.IsFinite(point.Y);

		/// <summary>
		/// Holds either a number or a name; the factories set exactly one of the two.
		/// </summary>
		private readonly struct Operand
		{
			private Operand(double? number, string? name)
			{
				Number = number;
				Name = name;
			}

			public double? Number { get; }
			public string? Name { get; }

			public static Operand FromNumber(double value) => new(value, null);
			public static Operand FromName(string value) => new(null, value);
		}

		/// <summary>
		/// One contour: Start is fixed at the moveto point, Current follows each appended segment,
		/// and IsClosed stops _ClosePath from closing it twice.
		/// </summary>
		private sealed class Subpath
		{
			public Subpath(Pnt2d start)
			{
				Start = start;
				Current = start;
			}

			public Pnt2d Start { get; }
			public Pnt2d Current { get; set; }
			public bool IsClosed { get; set; }
			public List<PathSegment> Segments { get; } = [];
		}

		/// <summary>
		/// For line segments, Control1 and Control2 are default values that are never read, because
		/// IsCubic is false.
		/// </summary>
		private readonly struct PathSegment
		{
			private PathSegment(Pnt2d start, Pnt2d control1, Pnt2d control2, Pnt2d end, bool cubic)
			{
				Start = start;
				Control1 = control1;
				Control2 = control2;
				End = end;
				IsCubic = cubic;
			}

			public Pnt2d Start { get; }
			public Pnt2d Control1 { get; }
			public Pnt2d Control2 { get; }
			public Pnt2d End { get; }
			public bool IsCubic { get; }

			public static PathSegment Line(Pnt2d start, Pnt2d end) => new(start, default, default, end, false);
			public static PathSegment Cubic(Pnt2d start, Pnt2d c1, Pnt2d c2, Pnt2d end) => new(start, c1, c2, end, true);
		}
	}

	/// <summary>
	/// Splits content text into tokens: numbers, /names, operators and bracket tokens. Comments are
	/// skipped, and literal and hex strings are reduced to the placeholders "()" and "&lt;&gt;", so
	/// their contents never reach the interpreter.
	/// </summary>
	private sealed class ContentTokenizer
	{
		private readonly string _source;
		private int _index;

		public ContentTokenizer(string source)
		{
			_source = source ?? string.Empty;
		}

		/// <summary>
		/// Returns false only when the input is exhausted; every other call consumes at least one
		/// character.
		/// </summary>
		public bool TryRead(out string? token)
		{
			token = null;
			_SkipTrivia();
			if (_index >= _source.Length)
			{
				return false;
			}

			char current = _source[_index];
			// The whole string, nested parentheses included, is skipped, so text such as "(10 20
			// l)" cannot draw a line.
			if (current == '(')
			{
				_SkipString();
				token = "()";
				return true;
			}

			// "<<" opens a dictionary; any other "<" begins a hex string, which is skipped through
			// its closing ">".
			if (current == '<')
			{
				if (_index + 1 < _source.Length && _source[_index + 1] == '<')
				{
					_index += 2;
					token = "<<";
					return true;
				}

				_SkipHexString();
				token = "<>";
				return true;
			}

			// A lone ">" falls through to the single-delimiter branch below and is returned as
			// ">".
			if (current == '>' && _index + 1 < _source.Length && _source[_index + 1] == '>')
			{
				_index += 2;
				token = ">>";
				return true;
			}

			if (current == '[' || current == ']')
			{
				_index++;
				token = current.ToString();
				return true;
			}

			int start = _index;
			// The slash stays in the token and reading continues to the next delimiter. Since '/'
			// is itself a delimiter, "/A/B" yields "/A" and then "/B".
			if (current == '/')
			{
				_index++;
			}
			while (_index < _source.Length && !_IsDelimiter(_source[_index]))
			{
				_index++;
			}
			// Reached only for delimiters that cannot start a token, such as ')', '>', '{' and
			// '}'.
			if (_index == start)
			{
				// A delimiter that starts no token is returned alone and consumed.
				_index++;
				token = current.ToString();
				return true;
			}

			token = _source[start.._index];
			if (token == "BI")
			{
				// Inline images carry their own dictionary and raw image bytes. They
				// are not vector geometry, but the payload is binary and may contain
				// token-looking bytes. Skip through the matching EI delimiter.
				_SkipInlineImage();
			}
			return token.Length > 0 || TryRead(out token);
		}

		/// <summary>
		/// Whitespace and NUL are skipped. A % comment runs to the line break, which the next pass
		/// then skips as whitespace.
		/// </summary>
		private void _SkipTrivia()
		{
			while (_index < _source.Length)
			{
				char current = _source[_index];
				if (char.IsWhiteSpace(current) || current is '\0')
				{
					_index++;
					continue;
				}

				if (current == '%')
				{
					while (_index < _source.Length && _source[_index] is not '\n' and not '\r')
					{
						_index++;
					}
					continue;
				}

				return;
			}
		}

		/// <summary>
		/// Entered at the opening '('. depth counts unescaped parentheses, and a backslash skips
		/// the following character, so "\)" does not close the string. Example: "(a(b)c)" moves
		/// depth through 1, 2, 1, 0 and stops after the last ')'. An unterminated string consumes
		/// the rest of the input.
		/// </summary>
		private void _SkipString()
		{
			var depth = 0;
			while (_index < _source.Length)
			{
				char current = _source[_index++];
				if (current == '\\' && _index < _source.Length)
				{
					_index++;
					continue;
				}

				if (current == '(')
				{
					depth++;
					continue;
				}

				if (current == ')' && --depth <= 0)
				{
					return;
				}
			}
		}

		/// <summary>
		/// Skips the '&lt;' and everything through the first '&gt;'; with no '&gt;', it consumes
		/// the rest of the input.
		/// </summary>
		private void _SkipHexString()
		{
			_index++;
			while (_index < _source.Length && _source[_index++] != '>')
			{
			}
		}

		/// <summary>
		/// Each keyword must be preceded by a space. If " ID" or " EI" is missing, _index is left
		/// just after BI, and the following bytes are tokenized normally.
		/// </summary>
		private void _SkipInlineImage()
		{
			int end = _source.IndexOf(" ID", _index, StringComparison.Ordinal);
			if (end < 0)
			{
				return;
			}
			int payload = _source.IndexOf(" EI", end + 3, StringComparison.Ordinal);
			if (payload >= 0)
			{
				_index = payload + 3;
			}
		}

		/// <summary>
		/// Braces are included for PostScript procedure bodies; '%' ends a token so that a comment
		/// directly after it is still skipped.
		/// </summary>
		private static bool _IsDelimiter(char c) =>
			char.IsWhiteSpace(c) || c is '\0' or '(' or ')' or '/' or '<' or '>' or '[' or ']' or '{' or '}' or '%';
	}

	private enum AiContentKind
	{
		Unknown = 0,
		IllustratorPostScript = 1,
		PdfCompatible = 2,
	}

	/// <summary>
	/// Reads the page description of a PDF-compatible AI document, whose page
	/// content streams may be filtered and whose objects may sit in compressed
	/// object streams.
	/// </summary>
	private static class PdfCompatibleAiReader
	{
		/// <summary>
		/// Pages are found by scanning every object for /Type /Page; the lookahead excludes /Pages
		/// tree nodes. They are ordered by object number rather than page-tree order, and all of
		/// them draw into the same geometry with the same initial transform.
		/// </summary>
		public static bool TryRead(byte[] bytes, SketchPreviewGeometry geometry, out string? error)
		{
			error = null;
			var document = PdfDocument.Parse(bytes);
			var pages = document.Objects.Values
				.Where(obj => Regex.IsMatch(obj.Dictionary, @"/Type\s*/Page(?!s)\b"))
				.OrderBy(obj => obj.Number)
				.ToList();
			if (pages.Count == 0)
			{
				error = "PDF-compatible AI file does not contain a page object.";
				return false;
			}

			var initial = Affine2D.Scale(MillimetresPerPoint, MillimetresPerPoint);
			foreach (var page in pages)
			{
				string? inheritedResources = document.ResolveInheritedResources(page);
				foreach (int contentNumber in document.GetContentReferences(page.Dictionary))
				{
					// Each content stream starts at depth 0 with its own empty set of active
					// forms.
					_ExecuteStream(document, contentNumber, inheritedResources, geometry, initial, new HashSet<int>(), 0);
				}
			}
			return true;
		}

		/// <summary>
		/// Decodes one stream, picks its resources, builds a map from XObject names to object
		/// numbers and runs an interpreter whose Do callback re-enters this method for Form
		/// XObjects.
		/// </summary>
		private static void _ExecuteStream(
			PdfDocument document,
			int objectNumber,
			string? inheritedResources,
			SketchPreviewGeometry geometry,
			Affine2D transform,
			HashSet<int> activeForms,
			int depth)
		{
			// The depth limit stops nesting below 32 levels; missing or stream-less objects are
			// skipped without an error.
			if (depth > 32 ||
				!document.Objects.TryGetValue(objectNumber, out PdfObject? obj) ||
				!obj.HasStream)
			{
				return;
			}

			byte[] decoded = document.DecodeStream(obj);
			string source = Encoding.Latin1.GetString(decoded);
			// A stream's own /Resources wins; otherwise the caller's resources apply. For a nested
			// form, that is the dictionary of the stream that invoked it.
			string? resources = document.ResolveResources(obj.Dictionary) ?? inheritedResources;
			var xObjects = document.GetXObjectReferences(resources);
			var interpreter = new VectorPathInterpreter(
				geometry,
				transform,
				(name, currentTransform) =>
				{
					// Skips unknown names, missing objects, non-Form XObjects such as images, and
					// forms already on the current invocation chain, which cuts reference cycles.
					if (!xObjects.TryGetValue(name, out int formNumber) ||
						!document.Objects.TryGetValue(formNumber, out PdfObject? form) ||
						!Regex.IsMatch(form.Dictionary, @"/Subtype\s*/Form\b") ||
						!activeForms.Add(formNumber))
					{
						return;
					}

					try
					{
						// The form's /Matrix is applied before the transform in force at Do,
						// matching how PDF places form space inside user space.
						Affine2D formTransform = document.GetMatrix(form.Dictionary);
						_ExecuteStream(
							document,
							formNumber,
							resources,
							geometry,
							currentTransform.Concat(formTransform),
							activeForms,
							depth + 1);
					}
					finally
					{
						// Removing the form in finally lets the same form be drawn again at
						// sibling Do calls, even after an exception, while still blocking
						// recursion into itself.
						activeForms.Remove(formNumber);
					}
				});
			interpreter.Execute(source);
		}
	}

	/// <summary>
	/// Builds an object table by scanning the whole Latin-1 text for "N G obj" headers rather than
	/// reading a cross-reference table.
	/// </summary>
	private sealed class PdfDocument
	{
		private static readonly Regex _ObjectStartPattern = new(
			@"(?m)(?<number>\d+)\s+(?<generation>\d+)\s+obj\b",
			RegexOptions.Compiled | RegexOptions.CultureInvariant);

		private readonly byte[] _bytes;
		private readonly string _text;

		/// <summary>
		/// Keyed by object number only; generation numbers are ignored, and a later definition with
		/// the same number replaces an earlier one.
		/// </summary>
		public Dictionary<int, PdfObject> Objects { get; } = [];

		private PdfDocument(byte[] bytes)
		{
			_bytes = bytes;
			_text = Encoding.Latin1.GetString(bytes);
		}

		public static PdfDocument Parse(byte[] bytes)
		{
			var document = new PdfDocument(bytes);
			var matches = _ObjectStartPattern.Matches(document._text).Cast<Match>().ToArray();
			for (int i = 0; i < matches.Length; i++)
			{
				Match match = matches[i];
				int number = int.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture);
				// An object body runs from its header to its own endobj, or to the next header
				// when endobj is missing or lies beyond it.
				int bodyStart = match.Index + match.Length;
				int nextObject = i + 1 < matches.Length ? matches[i + 1].Index : document._text.Length;
				int endObject = document._text.IndexOf("endobj", bodyStart, StringComparison.Ordinal);
				if (endObject < 0 || endObject > nextObject)
				{
					// A start keyword without its own endobj means the file is damaged;
					// treat the body as extending to the next object start rather than
					// dropping the object entirely.
					endObject = nextObject;
				}
				// The first "stream" inside the body is taken as the stream keyword; one found
				// past endobj belongs to another object and is ignored.
				int stream = document._text.IndexOf("stream", bodyStart, StringComparison.Ordinal);
				if (stream < 0 || stream > endObject)
				{
					stream = -1;
				}

				// For stream objects, the dictionary text stops at the keyword; for other objects,
				// it is the whole body, which is where _ResolveStreamLength finds an indirect
				// length value.
				string dictionary = document._text[bodyStart..(stream >= 0 ? stream : endObject)];
				int streamStart = -1;
				int fallbackLength = 0;
				if (stream >= 0)
				{
					// Skips the end-of-line after the keyword, which may be CR, LF or CRLF.
					streamStart = stream + "stream".Length;
					if (streamStart < document._text.Length && document._text[streamStart] == '\r')
					{
						streamStart++;
					}
					if (streamStart < document._text.Length && document._text[streamStart] == '\n')
					{
						streamStart++;
					}

					int streamEnd = document._text.IndexOf("endstream", streamStart, StringComparison.Ordinal);
					if (streamEnd < 0 || streamEnd > endObject)
					{
						streamEnd = endObject;
					}
					// Example: streamStart 100 and endstream at 150, preceded by "\r\n", give 50 −
					// 2 = 48 bytes.
					fallbackLength = Math.Max(0, streamEnd - streamStart);
					while (fallbackLength > 0 &&
						document._text[streamStart + fallbackLength - 1] is '\n' or '\r')
					{
						fallbackLength--;
					}
				}

				document.Objects[number] = new PdfObject(number, dictionary, streamStart, fallbackLength);
			}

			// Object streams are expanded only after every top-level object is indexed, because
			// decoding them may need a /Length held in another object.
			document._ExpandObjectStreams();
			return document;
		}

		/// <summary>
		/// An object stream starts with N pairs of (object number, offset) before /First, and the
		/// offsets are relative to /First. Example: N 2, First 10 and header "5 0 6 20" place
		/// object 5 at decoded[10..30] and object 6 at decoded[30..end].
		/// </summary>
		private void _ExpandObjectStreams()
		{
			// ToArray takes a snapshot, because the loop adds entries to Objects.
			foreach (var objectStream in Objects.Values
				.Where(obj => Regex.IsMatch(obj.Dictionary, @"/Type\s*/ObjStm\b"))
				.ToArray())
			{
				var count = Regex.Match(objectStream.Dictionary, @"/N\s+(?<value>\d+)");
				var first = Regex.Match(objectStream.Dictionary, @"/First\s+(?<value>\d+)");
				if (!count.Success || !first.Success)
				{
					continue;
				}

				int objectCount = int.Parse(count.Groups["value"].Value, CultureInfo.InvariantCulture);
				int firstObject = int.Parse(first.Groups["value"].Value, CultureInfo.InvariantCulture);
				const int MaximumExpandedObjectCount = 1_000_000;
				if (objectCount <= 0 || objectCount > MaximumExpandedObjectCount)
				{
					throw new InvalidDataException("PDF object stream has an invalid object count.");
				}

				byte[] decoded = DecodeStream(objectStream);
				if (firstObject is < 0 || firstObject > decoded.Length)
				{
					throw new InvalidDataException("PDF object stream has an invalid first-object offset.");
				}

				string text = Encoding.Latin1.GetString(decoded);
				// Reads every integer in the header text before /First; the check below requires
				// at least 2·N of them.
				int[] numbers = Regex.Matches(text[..firstObject], @"\d+")
					.Select(match => int.Parse(match.Value, CultureInfo.InvariantCulture))
					.ToArray();
				if (numbers.Length < objectCount * 2)
				{
					throw new InvalidDataException("PDF object stream header is incomplete.");
				}

				for (int index = 0; index < objectCount; index++)
				{
					int number = numbers[index * 2];
					int relativeOffset = numbers[index * 2 + 1];
					int nextRelativeOffset = index + 1 < objectCount
						? numbers[(index + 1) * 2 + 1]
						: decoded.Length - firstObject;
					int start = firstObject + relativeOffset;
					int end = firstObject + nextRelativeOffset;
					// Any bad entry throws, and TryRead turns that into a failure for the whole
					// file.
					if (number is <= 0 || start < firstObject || end < start || end > decoded.Length)
					{
						throw new InvalidDataException("PDF object stream entry is invalid.");
					}

					string body = text[start..end].Trim();
					// Objects from a stream carry no stream data and replace any top-level object
					// with the same number.
					Objects[number] = new PdfObject(number, body, -1, 0);
				}
			}
		}

		/// <summary>
		/// Copies Length bytes from StreamStart and applies the declared filters in order.
		/// StreamStart is a char index into the Latin-1 text, and therefore also a byte offset.
		/// </summary>
		public byte[] DecodeStream(PdfObject obj)
		{
			int length = _ResolveStreamLength(obj);
			// Throws for objects without a stream (StreamStart −1) and for lengths that run past
			// the end of the file.
			if (obj.StreamStart < 0 || length < 0 || obj.StreamStart + length > _bytes.Length)
			{
				throw new InvalidDataException("PDF stream length is invalid.");
			}

			byte[] data = _bytes.AsSpan(obj.StreamStart, length).ToArray();
			foreach (string filter in _GetFilters(obj.Dictionary))
			{
				// Both full filter names and their abbreviations are accepted; any other filter
				// throws, which ends the whole read.
				data = filter switch
				{
					"FlateDecode" or "Fl" => _Inflate(data),
					"ASCII85Decode" or "A85" => _DecodeAscii85(data),
					"AHx" or "ASCIIHexDecode" => _DecodeAsciiHex(data),
					"RL" or "RunLengthDecode" => _DecodeRunLength(data),
					_ => throw new InvalidDataException("Unsupported PDF stream filter: " + filter),
				};
				if (data.Length > MaximumSourceBytes)
				{
					throw new InvalidDataException("Decoded PDF stream exceeds the supported size limit.");
				}
			}
			return data;
		}

		/// <summary>
		/// Tries a direct integer, then an indirect reference resolved to the first integer in the
		/// referenced object, and then the keyword-to-endstream fallback.
		/// </summary>
		private int _ResolveStreamLength(PdfObject obj)
		{
			// The lookahead rejects "/Length 12 0 R": "12" is followed by "0 R", and a shorter
			// digit match such as "1" fails the word boundary, so only a bare integer like
			// "/Length 120" matches here.
			var direct = Regex.Match(obj.Dictionary, @"/Length\s+(?<length>\d+)\b(?!\s+\d+\s+R)");
			if (direct.Success)
			{
				return int.Parse(direct.Groups["length"].Value, CultureInfo.InvariantCulture);
			}

			var reference = Regex.Match(obj.Dictionary, @"/Length\s+(?<number>\d+)\s+\d+\s+R");
			if (reference.Success &&
				Objects.TryGetValue(int.Parse(reference.Groups["number"].Value, CultureInfo.InvariantCulture), out PdfObject? lengthObject))
			{
				// Reads the first whole integer in the referenced object's body text.
				var lengthValue = Regex.Match(lengthObject.Dictionary, @"\b(?<length>\d+)\b");
				if (lengthValue.Success)
				{
					return int.Parse(lengthValue.Groups["length"].Value, CultureInfo.InvariantCulture);
				}
			}

			// Without a usable Length, fall back to the distance from the `stream`
			// keyword to `endstream`.
			return obj.StreamFallbackLength;
		}

		/// <summary>
		/// /Contents may be a single reference or an array; stream object numbers are yielded in
		/// the order they appear.
		/// </summary>
		public IEnumerable<int> GetContentReferences(string dictionary)
		{
			string? contents = _ExtractEntry(dictionary, "Contents");
			if (contents is null)
			{
				yield break;
			}

			foreach (int number in _ResolveContentReferences(contents, new HashSet<int>()))
			{
				yield return number;
			}
		}

		/// <summary>
		/// A reference to an object without a stream, such as an indirect array, is searched again
		/// for nested references. The shared visited set removes duplicates and stops reference
		/// loops.
		/// </summary>
		private IEnumerable<int> _ResolveContentReferences(string entry, HashSet<int> visited)
		{
			foreach (Match match in Regex.Matches(entry, @"(?<number>\d+)\s+\d+\s+R"))
			{
				int number = int.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture);
				if (!visited.Add(number) || !Objects.TryGetValue(number, out PdfObject? obj))
				{
					continue;
				}

				if (obj.HasStream)
				{
					yield return number;
					continue;
				}

				foreach (int nested in _ResolveContentReferences(obj.Dictionary, visited))
				{
					yield return nested;
				}
			}
		}

		/// <summary>
		/// Walks up the /Parent chain until some dictionary yields resources, so a page inherits
		/// them from its Pages node. visited ends the walk on a cycle.
		/// </summary>
		public string? ResolveInheritedResources(PdfObject? page)
		{
			var visited = new HashSet<int>();
			for (PdfObject? current = page; current is not null && visited.Add(current.Number);)
			{
				string? resources = ResolveResources(current.Dictionary);
				if (resources is not null)
				{
					return resources;
				}

				int? parentNumber = _GetReference(current.Dictionary, "Parent");
				current = parentNumber.HasValue &&
					Objects.TryGetValue(parentNumber.Value, out PdfObject? parent) ? parent : null;
			}
			return null;
		}

		/// <summary>
		/// Accepts an indirect reference, returned as the referenced object's text, or an inline
		/// dictionary; any other form yields null.
		/// </summary>
		public string? ResolveResources(string dictionary)
		{
			string? entry = _ExtractEntry(dictionary, "Resources");
			if (entry is null)
			{
				return null;
			}

			var reference = Regex.Match(entry, @"^(?<number>\d+)\s+\d+\s+R");
			if (reference.Success &&
				Objects.TryGetValue(int.Parse(reference.Groups["number"].Value, CultureInfo.InvariantCulture), out PdfObject? obj))
			{
				return obj.Dictionary;
			}

			return entry.StartsWith("<<", StringComparison.Ordinal) ? entry : null;
		}

		/// <summary>
		/// Maps each XObject name to its object number; the /XObject entry may itself be an
		/// indirect reference.
		/// </summary>
		public Dictionary<string, int> GetXObjectReferences(string? resources)
		{
			var result = new Dictionary<string, int>(StringComparer.Ordinal);
			if (string.IsNullOrEmpty(resources))
			{
				return result;
			}

			string? entry = _ExtractEntry(resources, "XObject");
			if (entry is null)
			{
				return result;
			}

			var indirect = Regex.Match(entry, @"^(?<number>\d+)\s+\d+\s+R");
			if (indirect.Success && Objects.TryGetValue(
				int.Parse(indirect.Groups["number"].Value, CultureInfo.InvariantCulture), out PdfObject? obj))
			{
				entry = obj.Dictionary;
			}

			// Only entries whose value is an indirect reference are recorded; for a repeated name,
			// the later entry wins.
			foreach (Match match in Regex.Matches(entry, @"/(?<name>[^\s/<>\[\]()]+)\s+(?<number>\d+)\s+\d+\s+R"))
			{
				result[match.Groups["name"].Value] = int.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture);
			}
			return result;
		}

		/// <summary>
		/// Uses the first six numbers inside /Matrix [...]; a missing or shorter array yields the
		/// identity matrix.
		/// </summary>
		public Affine2D GetMatrix(string dictionary)
		{
			var match = Regex.Match(dictionary, @"/Matrix\s*\[(?<values>[^\]]+)\]");
			if (!match.Success)
			{
				return Affine2D.Identity;
			}

			var values = Regex.Matches(match.Groups["values"].Value, @"[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[Ee][-+]?\d+)?")
				.Cast<Match>()
				.Select(item => double.Parse(item.Value, CultureInfo.InvariantCulture))
				.ToArray();
			return values.Length >= 6 ? new Affine2D(values[0], values[1], values[2], values[3], values[4], values[5]) : Affine2D.Identity;
		}

		/// <summary>
		/// Returns the raw value text after the first "/Key" match: a balanced &lt;&lt;...&gt;&gt;
		/// or [...] block, or else the text up to a line break, bracket or following '/'. Example:
		/// "/Resources 7 0 R /Contents 8 0 R" with key Resources gives "7 0 R".
		/// </summary>
		private static string? _ExtractEntry(string dictionary, string key)
		{
			if (string.IsNullOrEmpty(dictionary))
			{
				return null;
			}

			var match = Regex.Match(dictionary, "/" + Regex.Escape(key) + @"\b");
			if (!match.Success)
			{
				return null;
			}

			int index = match.Index + match.Length;
			while (index < dictionary.Length && char.IsWhiteSpace(dictionary[index]))
			{
				index++;
			}
			if (index >= dictionary.Length)
			{
				return null;
			}

			if (index + 1 < dictionary.Length && dictionary[index] == '<' && dictionary[index + 1] == '<')
			{
				return _ExtractBalanced(dictionary, index, "<<", ">>");
			}

			if (dictionary[index] == '[')
			{
				return _ExtractBalanced(dictionary, index, "[", "]");
			}

			int end = index;
			while (end < dictionary.Length &&
				dictionary[end] is not '\n' and not '\r' and not '<' and not '>' and not '[' and not ']' &&
				!(dictionary[end] == '/' && end > index))
			{
				end++;
			}
			return dictionary[index..end].Trim();
		}

		/// <summary>
		/// Counts nested open and close tokens and returns the text through the close that brings
		/// depth back to 0. "&lt;&lt; /A &lt;&lt; /B 1 &gt;&gt; &gt;&gt;" moves depth through 1, 2,
		/// 1, 0. Unbalanced input returns the rest of the string.
		/// </summary>
		private static string _ExtractBalanced(string source, int start, string open, string close)
		{
			int depth = 0;
			int index = start;
			while (index < source.Length)
			{
				if (source.AsSpan(index).StartsWith(open, StringComparison.Ordinal))
				{
					depth++;
					index += open.Length;
					continue;
				}
				if (source.AsSpan(index).StartsWith(close, StringComparison.Ordinal))
				{
					depth--;
					index += close.Length;
					if (depth == 0)
					{
						return source[start..index];
					}
					continue;
				}
				index++;
			}
			return source[start..];
		}

		private static int? _GetReference(string dictionary, string key)
		{
			var match = Regex.Match(dictionary, "/" + Regex.Escape(key) + @"\s+(?<number>\d+)\s+\d+\s+R");
			return match.Success ? int.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture) : null;
		}

		/// <summary>
		/// A /Filter array keeps its declared order; the single-name form is tried only when no
		/// array is present.
		/// </summary>
		private static IEnumerable<string> _GetFilters(string dictionary)
		{
			var array = Regex.Match(dictionary, @"/Filter\s*\[(?<filters>[^\]]+)\]");
			if (array.Success)
			{
				foreach (Match match in Regex.Matches(array.Groups["filters"].Value, @"/(?<name>[A-Za-z0-9]+)"))
				{
					yield return match.Groups["name"].Value;
				}
				yield break;
			}

			var single = Regex.Match(dictionary, @"/Filter\s*/(?<name>[A-Za-z0-9]+)");
			if (single.Success)
			{
				yield return single.Groups["name"].Value;
			}
		}

		/// <summary>
		/// FlateDecode data in PDF carries a zlib wrapper, which ZLibStream expects; output is read
		/// through _ReadLimited, so it stays under the size cap.
		/// </summary>
		private static byte[] _Inflate(byte[] source)
		{
			using var input = new MemoryStream(source);
			using var zlib = new ZLibStream(input, CompressionMode.Decompress);
			return _ReadLimited(zlib);
		}

		/// <summary>
		/// Turns each group of five base-85 digits into four bytes. A 'z' at a group boundary
		/// stands for four zero bytes, and '~' starts the end marker. Characters outside '!'..'u'
		/// are skipped.
		/// </summary>
		private static byte[] _DecodeAscii85(byte[] source)
		{
			var output = new List<byte>();
			uint value = 0;
			int count = 0;
			for (int i = 0; i < source.Length; i++)
			{
				char c = (char)source[i];
				if (char.IsWhiteSpace(c))
				{
					continue;
				}
				if (c == '~')
				{
					break;
				}
				if (c == 'z' && count == 0)
				{
					output.AddRange(new byte[4]);
					continue;
				}
				if (c < '!' || c > 'u')
				{
					continue;
				}

				value = (value * 85) + (uint)(c - 33);
				count++;
				if (count == 5)
				{
					output.Add((byte)(value >> 24));
					output.Add((byte)(value >> 16));
					output.Add((byte)(value >> 8));
					output.Add((byte)value);
					value = 0;
					count = 0;
				}
			}

			// A partial group of n characters is padded with 'u' (84) and yields n − 1 bytes.
			// Example: three characters give shifts 24 and 16, so two bytes; a single leftover
			// character yields nothing.
			if (count > 1)
			{
				int chars = count;
				while (count++ < 5)
				{
					value = (value * 85) + 84;
				}
				for (int shift = 24; shift >= 8 * (5 - chars); shift -= 8)
				{
					output.Add((byte)(value >> shift));
				}
			}
			return output.ToArray();
		}

		/// <summary>
		/// Stops at '&gt;' and ignores non-hex characters. An odd digit count is padded with a
		/// trailing 0, so "ABC" decodes to 0xAB 0xC0.
		/// </summary>
		private static byte[] _DecodeAsciiHex(byte[] source)
		{
			var digits = new List<int>();
			foreach (byte b in source)
			{
				char c = (char)b;
				if (c == '>')
				{
					break;
				}
				if (Uri.IsHexDigit(c))
				{
					digits.Add(Convert.ToInt32(c.ToString(), 16));
				}
			}
			if ((digits.Count & 1) != 0)
			{
				digits.Add(0);
			}
			var output = new byte[digits.Count / 2];
			for (int i = 0; i < output.Length; i++)
			{
				output[i] = (byte)((digits[i * 2] << 4) | digits[i * 2 + 1]);
			}
			return output;
		}

		/// <summary>
		/// A length byte of 0–127 copies the next length + 1 bytes, 129–255 repeats the next byte
		/// 257 − length times, and 128 ends the data. Example: 254 followed by 0x41 gives three
		/// 0x41 bytes. A truncated literal run copies only the bytes that remain.
		/// </summary>
		private static byte[] _DecodeRunLength(byte[] source)
		{
			var output = new List<byte>();
			int index = 0;
			while (index < source.Length)
			{
				int length = source[index++];
				if (length == 128)
				{
					break;
				}
				if (length <= 127)
				{
					int copy = Math.Min(length + 1, source.Length - index);
					output.AddRange(source.AsSpan(index, copy).ToArray());
					index += copy;
				}
				else if (index < source.Length)
				{
					byte value = source[index++];
					output.AddRange(Enumerable.Repeat(value, 257 - length));
				}
				if (output.Count > MaximumSourceBytes)
				{
					throw new InvalidDataException("Decoded PDF stream exceeds the supported size limit.");
				}
			}
			return output.ToArray();
		}

		/// <summary>
		/// Reads in 80 KiB chunks and throws before writing any chunk that would push the total
		/// past MaximumSourceBytes, so decompression output stays bounded.
		/// </summary>
		private static byte[] _ReadLimited(Stream stream)
		{
			using var output = new MemoryStream();
			var buffer = new byte[81920];
			int read;
			while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				if (output.Length + read > MaximumSourceBytes)
				{
					throw new InvalidDataException("Decoded PDF stream exceeds the supported size limit.");
				}
				output.Write(buffer, 0, read);
			}
			return output.ToArray();
		}
	}

	/// <summary>
	/// StreamStart is −1 for objects without stream data, as set both for top-level objects lacking
	/// a stream keyword and for every object taken from an object stream.
	/// </summary>
	private sealed class PdfObject
	{
		public PdfObject(int number, string dictionary, int streamStart, int streamFallbackLength)
		{
			Number = number;
			Dictionary = dictionary ?? string.Empty;
			StreamStart = streamStart;
			StreamFallbackLength = streamFallbackLength;
		}

		public int Number { get; }
		public string Dictionary { get; }
		public int StreamStart { get; }

		/// <summary>Byte count from the start of the stream body to `endstream`, without the trailing end-of-line.</summary>
		public int StreamFallbackLength { get; }
		public bool HasStream => StreamStart >= 0;
	}
}
