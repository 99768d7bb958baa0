/*
 * Turns a parsed SVG document into a list of importable bodies. Import builds a one-shot importer
 * holding the body defaults, and _Import parses the stream and walks the element tree depth-first.
 * Each supported element kind is converted by its own method into a polyline, primitive, path
 * curve or text shape, which is appended to the shared _Bodies list. Rounded rectangles and path
 * data are assembled as curve paths of line, Bezier and arc segments, then baked into one
 * path-curve shape. A failure on one element is reported as a warning and skipped, while an
 * unreadable document or an import yielding no bodies returns false.
 */
using TELVIBEX.Common;
namespace TELVIBEX.Exchange.Svg {
	/// <summary>
	/// Import Scalable Vector Graphics format vector data.
	/// </summary>
	internal sealed class SvgBodyImporter {
		/// <summary>
		/// Each call uses a fresh instance, so _Bodies and _Document never carry state between
		/// imports. When no defaults are passed, they are captured from the current document, or
		/// from null when there is no current context.
		/// </summary>
		public static bool Import(System.IO.Stream stream, out System.Collections.Generic.IEnumerable<Core.Topology.Body> bodies, double dotsPerInch = 96.0, Core.ModelImportBodyDefaults? bodyDefaults = null) {
			var importer = new SvgBodyImporter();
			importer._BodyDefaults = bodyDefaults ?? Core.ModelImportBodyDefaults.Capture(Core.CoreContext.Current?.Document);
			return importer._Import(stream, out bodies, dotsPerInch);
		}

		/// <summary>
		/// Collects every body produced during one import and is handed out as the result.
		/// </summary>
		private readonly System.Collections.Generic.List<Core.Topology.Body> _Bodies = [];

		/// <summary>
		/// SVG document.
		/// </summary>
		private SvgDocument _Document;
		private Core.ModelImportBodyDefaults _BodyDefaults;

		/// <summary>
		/// On failure bodies stays null; on success it is the collected list, which holds at least
		/// one entry.
		/// </summary>
		bool _Import(System.IO.Stream svgStream, out System.Collections.Generic.IEnumerable<Core.Topology.Body> bodies, double dotsPerInch) {
			bodies = null;

			_Document = new SvgDocument();
			if (!_Document.ReadFromStream(svgStream, dotsPerInch)) {
				Core.Messages.Error("SVG data has an invalid format.");
				_Document = null;
				return false;
			}

			// Only top-level children are iterated here; _ImportElement recurses into the rest.
			foreach (var element in _Document.Children)
				_ImportElement(element);

			if (_Bodies.Count == 0) {
				Core.Messages.Error("Could not find any usable elements in SVG data.");
				return false;
			}

			bodies = _Bodies;
			return true;
		}

		/// <summary>
		/// Dispatches one element by its runtime type, then recurses into its children. Groups
		/// produce nothing themselves, but their children are still visited. An exception while
		/// converting the element is logged and swallowed, and its children are visited anyway, so
		/// one broken shape does not abort the whole import.
		/// </summary>
		void _ImportElement(SvgDomElement element) {
			try {
				switch (element) {
					case SvgDomGroup group:
						break;
					case SvgDomLine line:
						_ImportLine(line);
						break;
					case SvgDomPolyline polyLine:
						_ImportPolyline(polyLine);
						break;
					case SvgDomCircle circle:
						_ImportCircle(circle);
						break;
					case SvgDomEllipse ellipse:
						_ImportEllipse(ellipse);
						break;
					case SvgDomRect rect:
						_ImportRectangle(rect);
						break;
					case SvgDomPath path:
						_ImportPath(path);
						break;
					case SvgDomText text:
						_ImportText(text);
						break;
					default:
						Core.Messages.Warning("Imported SVG shape has an unsupported node type " + element.GetType().Name + ". [ " + element.ID + " ]");
						break;
				}
			} catch (Exception e) {
				Core.Messages.Warning("SvgImporter: Skipping element " + element.GetType().Name + " due to error: " + e.Message);
			}

			foreach (var child in element.Children)
				_ImportElement(child);
		}

		/// <summary>
		/// Null shapes, such as the one _MakePathCurve returns for empty paths, are dropped without
		/// a message.
		/// </summary>
		void _AddBody(Core.Shapes.Shape shape, string name) {
			if (shape == null)
				return;
			_Bodies.Add(Core.Topology.Body.CreateForImport(shape, name));
		}

		void _ImportLine(SvgDomLine line) {
			// A line whose end points match within 1e-9 yields no body.
			if (line.Start.IsEqual(line.End, 1e-9))
				return;

			_AddBody(new Core.Shapes.PolyLine {
				Points = [line.Start, line.End],
			}, "PolyLine");
		}

		void _ImportPolyline(SvgDomPolyline polyline) {
			var points = polyline.Points?.ToList();
			if (points == null || points.Count < 2)
				return;

			// Polygons are closed explicitly: a triangle given as three points becomes four, the
			// last repeating the first, unless the last point already matches the first.
			if (polyline is SvgDomPolygon && !points[0].IsEqual(points[points.Count - 1], 1e-9))
				points.Add(points[0]);

			_AddBody(new Core.Shapes.PolyLine {
				Points = [.. points],
			}, polyline is SvgDomPolygon ? "Polygon" : "PolyLine");
		}

		void _ImportCircle(SvgDomCircle domCircle) {
			if (domCircle.Radius <= 0)
				return;

			_AddBody(new Core.Shapes.Primitives.Circle {
				CenterPoint = domCircle.Center,
				Radius = domCircle.Radius,
			}, "Circle");
		}

		/// <summary>
		/// Degenerate ellipses are skipped; radii differing by less than 1e-7 are flagged as equal.
		/// </summary>
		void _ImportEllipse(SvgDomEllipse domEllipse) {
			if (domEllipse.RadiusX <= 0 || domEllipse.RadiusY <= 0)
				return;

			_AddBody(new Core.Shapes.Ellipse {
				CenterPoint = domEllipse.Center,
				RimPoint1 = domEllipse.RimPointX,
				RimPoint2 = domEllipse.RimPointY,
				EqualRadius = System.Math.Abs(domEllipse.RadiusX - domEllipse.RadiusY) < 1e-7,
			}, "Ellipse");
		}

		/// <summary>
		/// Builds the rectangle in its own frame: Point maps a local (x, y) to Start plus x along
		/// AxisX and y along AxisY, so rotated or skewed axes carry through. Without both corner
		/// radii the result is a closed five-point polyline; otherwise it is a closed curve path of
		/// four straight sides and four cubic corners.
		/// </summary>
		void _ImportRectangle(SvgDomRect rectangle) {
			Core.Shapes.Boolean2DTool.CurvePath path;

			occ.Pnt2d Point(double x, double y) => new(rectangle.Start.X + (rectangle.AxisX.X * x) + (rectangle.AxisY.X * y), rectangle.Start.Y + (rectangle.AxisX.Y * x) + (rectangle.AxisY.Y * y));

			// Skips zero-length sides. It writes into path, so it may only be called after path is
			// assigned below.
			void Line(occ.Pnt2d first, occ.Pnt2d last) {
				if (!first.IsEqual(last, 1e-9))
					path.Segments.Add(new Core.Shapes.Boolean2DTool.LineSegment(first, last));
			}

			double width = rectangle.Width;
			// Height and the vertical corner radius arrive negated, so both are flipped before the
			// positive-size check; the negated comparison also rejects NaN.
			double height = -rectangle.Height;
			if (!(width > 0) || !(height > 0))
				return;

			// Radii are clamped to half the side. Example: width 10, height 4 and radii 3 and 3
			// give cornerRadiusX 3 and cornerRadiusY 2; with width 10 and radius 5 the top side
			// shrinks to a point and Line drops it.
			double cornerRadiusX = System.Math.Clamp(rectangle.CornerRadiusX, 0, width / 2);
			double cornerRadiusY = System.Math.Clamp(-rectangle.CornerRadiusY, 0, height / 2);
			bool hasCornerRadius = cornerRadiusX != 0 && cornerRadiusY != 0;
			if (!hasCornerRadius) {
				_AddBody(new Core.Shapes.PolyLine {
					Points = [
						Point(0, 0),
						Point(width, 0),
						Point(width, height),
						Point(0, height),
						Point(0, 0),
					],
				}, "Rectangle");
				return;
			}

			path = new Core.Shapes.Boolean2DTool.CurvePath { IsClosed = true };
			// Scales each corner radius into the distance of the Bezier control points from the
			// corner's end points, so each corner approximates a quarter ellipse.
			const double c = 0.5522847498307936;
			double cornerOffsetX = c * cornerRadiusX;
			double cornerOffsetY = c * cornerRadiusY;
			var topLeft = Point(cornerRadiusX, 0);
			var topRight = Point(width - cornerRadiusX, 0);
			var rightTop = Point(width, cornerRadiusY);
			var rightBottom = Point(width, height - cornerRadiusY);
			var bottomRight = Point(width - cornerRadiusX, height);
			var bottomLeft = Point(cornerRadiusX, height);
			var leftBottom = Point(0, height - cornerRadiusY);
			var leftTop = Point(0, cornerRadiusY);

			// Segments run around the outline in order, each corner starting where the previous
			// side ended, so the closed path stays continuous.
			Line(topLeft, topRight);
			path.Segments.Add(new Core.Shapes.Boolean2DTool.Bezier3Segment(
				topRight,
				Point(width - cornerRadiusX + cornerOffsetX, 0),
				Point(width, cornerRadiusY - cornerOffsetY),
				rightTop));
			Line(rightTop, rightBottom);
			path.Segments.Add(new Core.Shapes.Boolean2DTool.Bezier3Segment(
				rightBottom,
				Point(width, height - cornerRadiusY + cornerOffsetY),
				Point(width - cornerRadiusX + cornerOffsetX, height),
				bottomRight));
			Line(bottomRight, bottomLeft);
			path.Segments.Add(new Core.Shapes.Boolean2DTool.Bezier3Segment(
				bottomLeft,
				Point(cornerRadiusX - cornerOffsetX, height),
				Point(0, height - cornerRadiusY + cornerOffsetY),
				leftBottom));
			Line(leftBottom, leftTop);
			path.Segments.Add(new Core.Shapes.Boolean2DTool.Bezier3Segment(
				leftTop,
				Point(0, cornerRadiusY - cornerOffsetY),
				Point(cornerRadiusX - cornerOffsetX, 0),
				topLeft));
			_AddBody(_MakePathCurve([path]), "Rectangle");
		}

		/// <summary>
		/// Splits the path into subpaths: each moveto flushes the current one and sets a new start,
		/// and drawing commands before any moveto are ignored. Closepath adds a closing line when
		/// the pen is away from the subpath start, marks the subpath closed and flushes it; later
		/// drawing continues from that start in a new open subpath. All subpaths end up in one
		/// path-curve body.
		/// </summary>
		void _ImportPath(SvgDomPath path) {
			if (path.Segments.Count < 1)
				return;

			var curvePaths = new System.Collections.Generic.List<Core.Shapes.Boolean2DTool.CurvePath>();
			Core.Shapes.Boolean2DTool.CurvePath current = null;
			void Flush() {
				if (current != null && current.Segments.Count > 0)
					curvePaths.Add(current);
				current = null;
			}

			// Lazily opens a new open subpath for the first drawing segment after a moveto or
			// close.
			Core.Shapes.Boolean2DTool.CurvePath Ensure() => current ??= new Core.Shapes.Boolean2DTool.CurvePath { IsClosed = false };

			var lastPt = occ.Pnt2d.Origin;
			var subStart = occ.Pnt2d.Origin;
			bool hasCurrentPoint = false;
			foreach (var svgSegment in path.Segments) {
				switch (svgSegment) {
					case SvgPathSegMoveto svgMoveto:
						Flush();
						lastPt = svgMoveto.Start;
						subStart = lastPt;
						hasCurrentPoint = true;
						break;
					case SvgPathSegLineto svgLineto:
						if (!hasCurrentPoint)
							break;
						Ensure().Segments.Add(new Core.Shapes.Boolean2DTool.LineSegment(lastPt, svgLineto.End));
						lastPt = svgLineto.End;
						break;
					case SvgPathSegClosePath:
						if (current != null && current.Segments.Count > 0) {
							if (!lastPt.IsEqual(subStart, 1e-9))
								current.Segments.Add(new Core.Shapes.Boolean2DTool.LineSegment(lastPt, subStart));
							current.IsClosed = true;
							Flush();
						}
						lastPt = subStart;
						break;
					case SvgPathSegCurvetoCubic svgBezier:
						if (!hasCurrentPoint)
							break;
						Ensure().Segments.Add(new Core.Shapes.Boolean2DTool.Bezier3Segment(lastPt, svgBezier.C1, svgBezier.C2, svgBezier.End));
						lastPt = svgBezier.End;
						break;
					case SvgPathSegCurvetoQuadratic svgQuadraticBezier:
						if (!hasCurrentPoint)
							break;
						Ensure().Segments.Add(new Core.Shapes.Boolean2DTool.Bezier2Segment(lastPt, svgQuadraticBezier.C1, svgQuadraticBezier.End));
						lastPt = svgQuadraticBezier.End;
						break;
					case SvgPathSegArc svgArc:
						if (!hasCurrentPoint)
							break;
						_AddArcSegments(svgArc, Ensure(), ref lastPt);
						break;
					// Unknown segment kinds are approximated by a straight line to their end
					// point, and the warning is given even when there is no current point.
					default:
						if (hasCurrentPoint) {
							Ensure().Segments.Add(new Core.Shapes.Boolean2DTool.LineSegment(lastPt, svgSegment.End));
							lastPt = svgSegment.End;
						}
						Core.Messages.Warning("Imported SVG path has an unsupported segment type " + svgSegment.GetType().Name + ". [ " + path.ID + " ]");
						break;
				}
			}
			Flush();
			_AddBody(_MakePathCurve(curvePaths), "PathCurve");
		}

		/// <summary>
		/// Appends an SVG elliptical arc and advances startPoint to its end. Non-positive radii
		/// degrade to a straight line. The center is solved from the end points, radii, rotation
		/// and whether the large-arc and sweep flags differ. Radii within 1e-4 of each other give
		/// one circular arc; otherwise the arc is rebuilt on an ellipse and split into cubic Bezier
		/// pieces.
		/// </summary>
		void _AddArcSegments(SvgPathSegArc svgSegment, Core.Shapes.Boolean2DTool.CurvePath path, ref occ.Pnt2d startPoint) {
			double ra = svgSegment.RadiusX;
			double rb = svgSegment.RadiusY;
			if (ra <= 0 || rb <= 0) {
				path.Segments.Add(new Core.Shapes.Boolean2DTool.LineSegment(startPoint, svgSegment.End));
				startPoint = svgSegment.End;
				return;
			}

			// The SVG rotation angle is converted to radians and negated.
			double theta = -svgSegment.Angle.ToRad();
			var start = svgSegment.Start;
			var end = svgSegment.End;

			occ.Pnt2d center = Core.Geom.Geom2dUtils.FindEllipseCenterFromEndpoints(start, end, ra, rb, theta, (int)svgSegment.Size != (int)svgSegment.Sweep);

			if (System.Math.Abs(ra - rb) < 1e-4) {
				double startAngle = System.Math.Atan2(start.Y - center.Y, start.X - center.X);
				double endAngle = System.Math.Atan2(end.Y - center.Y, end.X - center.X);
				bool ccw = svgSegment.Sweep != SvgArcSweep.Positive;
				// Setting the start and end points explicitly keeps the arc joined exactly to its
				// neighbours, rather than relying on points recomputed from center and angles.
				path.Segments.Add(new Core.Shapes.Boolean2DTool.ArcSegment(center, ra, startAngle, endAngle, ccw) {
					StartPoint = start,
					EndPoint = end,
				});
				startPoint = end;
				return;
			}

			// General ellipse (rx != ry) — convert to cubic Bezier.
			var elips = new occ.gp_Elips2d(occ.Ax2d.OX.Rotated(occ.Pnt2d.Origin, theta).Translated(center.ToVec()), ra, rb, svgSegment.Sweep != SvgArcSweep.Positive);
			// Parameters of both end points on the ellipse; if either is NaN, the arc falls back
			// to a straight line with a warning.
			double u1 = occ.ElCLib.Parameter(elips, start);
			double u2 = occ.ElCLib.Parameter(elips, end);
			if (double.IsNaN(u1) || double.IsNaN(u2)) {
				Core.Messages.Warning("Invalid elliptical arc found in SVG file.");
				path.Segments.Add(new Core.Shapes.Boolean2DTool.LineSegment(startPoint, end));
				startPoint = end;
				return;
			}
			var bezierPieces = Core.Geom.Geom2dUtils.EllipticalArcToBezier(elips, u1, u2, System.Math.PI / 3);
			occ.Pnt2d segStart = start;
			// Each piece's tuple gives its end point in Item2 and its control points in Item3 and
			// Item4; its start is chained from the previous piece, beginning at the arc start.
			foreach (var piece in bezierPieces) {
				path.Segments.Add(new Core.Shapes.Boolean2DTool.Bezier3Segment(segStart, piece.Item3, piece.Item4, piece.Item2));
				segStart = piece.Item2;
			}
			startPoint = end;
		}

		/// <summary>
		/// Returns null when there is nothing to draw, which makes _AddBody skip it; otherwise the
		/// paths are serialized into the shape's baked curve data.
		/// </summary>
		static Core.Shapes.Shape _MakePathCurve(System.Collections.Generic.List<Core.Shapes.Boolean2DTool.CurvePath> paths) {
			if (paths == null || paths.Count == 0 || paths.All(p => p.Segments.Count == 0))
				return null;
			return new Core.Shapes.PathCurve { BakedCurvePaths = Core.Shapes.Boolean2DTool.SerializePaths(paths) };
		}

		/// <summary>
		/// Empty text is skipped, and a font size not above 1e-9 falls back to height 10. Unlike
		/// the other shapes, the body comes from the captured body defaults and is placed at the
		/// text position with z = 0.
		/// </summary>
		void _ImportText(SvgDomText domText) {
			if (domText.Text.IsNullOrEmpty())
				return;

			string defaultFontPath = _GetDefaultFontPath();
			double fontHeight = domText.FontSize > 1e-9 ? domText.FontSize : 10.0;
			var textShape = new Core.Shapes.Text {
				TextContent = domText.Text,
				Height = fontHeight,
			};
			if (!defaultFontPath.IsNullOrEmpty())
				textShape.FontPath = defaultFontPath;

			var body = _BodyDefaults.CreateBody(textShape);
			body.Position = new occ.Pnt(domText.Position.X, domText.Position.Y, 0);
			body.Name = "Text";

			_Bodies.Add(body);
		}

		/// <summary>
		/// Returns the first listed font file found in the system fonts folder, in list order, or
		/// an empty string, in which case the text shape keeps its own font path.
		/// </summary>
		static string _GetDefaultFontPath() {
			string fontsDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
			if (!fontsDir.IsNullOrEmpty()) {
				string[] preferedFonts = ["msyh.ttc", "msyh.ttf", "arial.ttf", "calibri.ttf", "tahoma.ttf"];
				foreach (string fontFile in preferedFonts) {
					string fontPath = System.IO.Path.Combine(fontsDir, fontFile);
					if (System.IO.File.Exists(fontPath))
						return fontPath;
				}
			}

			return string.Empty;
		}
	}
}
