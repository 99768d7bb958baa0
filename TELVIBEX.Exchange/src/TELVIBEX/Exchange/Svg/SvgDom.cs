// The part's SVG object model (SvgDocument, SvgDomElement and the element and path-segment classes),
// which its callers name and no file held. Written from its callers (SvgBodyImporter,
// SketchPreviewProvider, SvgDomCircle). Path data is parsed by the served Svg
// package (3.4.7); the element tree is read with XmlReader like SvgDomCircle reads itself.
// Coordinates come out in millimetres with Y pointing up (SVG Y is negated).
using System.Globalization;
using System.Xml;

namespace TELVIBEX.Exchange.Svg {
	internal enum SvgArcSweep { Negative = 0, Positive = 1 }

	internal enum SvgArcSize { Small = 0, Large = 1 }

	/// <summary>Length units and the transform stack used while reading and writing.</summary>
	internal sealed class SvgConverter {
		private readonly Stack<double[]> _Stack = new();
		/// <summary>Current transform in user units: a, b, c, d, e, f as in matrix(a b c d e f).</summary>
		private double[] _Current = [1, 0, 0, 1, 0, 0];

		public SvgConverter(double dotsPerInch) {
			DotsPerInch = dotsPerInch > 0 ? dotsPerInch : 96.0;
			MillimetresPerUnit = 25.4 / DotsPerInch;
		}

		public double DotsPerInch { get; }

		/// <summary>Millimetres per user unit: one px, scaled by the root viewBox.</summary>
		public double MillimetresPerUnit { get; internal set; }

		public string ToSvgLength(double millimetres) =>
			(millimetres / MillimetresPerUnit).ToString("R", CultureInfo.InvariantCulture);

		/// <summary>Reads a length with an optional unit; a plain number is in user units.</summary>
		public double FromSvgLength(string text) {
			text = text.Trim();
			int end = text.Length;
			while (end > 0 && (char.IsLetter(text[end - 1]) || text[end - 1] == '%'))
				end--;
			double value = double.Parse(text[..end], NumberStyles.Float, CultureInfo.InvariantCulture);
			return text[end..].ToLowerInvariant() switch {
				"mm" => value,
				"cm" => value * 10.0,
				"in" => value * 25.4,
				"pt" => value * 25.4 / 72.0,
				"pc" => value * 25.4 / 6.0,
				"" or "px" => value * MillimetresPerUnit,
				_ => value * MillimetresPerUnit,
			};
		}

		/// <summary>Composes the element's transform attribute (may be null) onto the current one.</summary>
		public void PushTransform(string transform) {
			_Stack.Push(_Current);
			if (!string.IsNullOrWhiteSpace(transform))
				_Current = Multiply(_Current, ParseTransform(transform));
		}

		public void PopTransform() {
			if (_Stack.Count > 0)
				_Current = _Stack.Pop();
		}

		/// <summary>Determinant of the current transform's linear part.</summary>
		public double Determinant => _Current[0] * _Current[3] - _Current[1] * _Current[2];

		/// <summary>Maps a point read in millimetres through the current transform and flips Y.</summary>
		public void Transform(ref occ.Pnt2d point) {
			var m = _Current;
			double x = m[0] * point.X + m[2] * point.Y + m[4] * MillimetresPerUnit;
			double y = m[1] * point.X + m[3] * point.Y + m[5] * MillimetresPerUnit;
			point = new occ.Pnt2d(x, -y);
		}

		/// <summary>Maps a direction (no translation) and flips Y.</summary>
		public occ.Pnt2d TransformDirection(double x, double y) {
			var m = _Current;
			return new occ.Pnt2d(m[0] * x + m[2] * y, -(m[1] * x + m[3] * y));
		}

		private static double[] Multiply(double[] l, double[] r) => [
			l[0] * r[0] + l[2] * r[1], l[1] * r[0] + l[3] * r[1],
			l[0] * r[2] + l[2] * r[3], l[1] * r[2] + l[3] * r[3],
			l[0] * r[4] + l[2] * r[5] + l[4], l[1] * r[4] + l[3] * r[5] + l[5]];

		private static double[] ParseTransform(string text) {
			double[] result = [1, 0, 0, 1, 0, 0];
			int pos = 0;
			while (pos < text.Length) {
				int open = text.IndexOf('(', pos);
				if (open < 0)
					break;
				int close = text.IndexOf(')', open);
				if (close < 0)
					throw new FormatException("Unterminated SVG transform.");
				string name = text[pos..open].Trim(' ', ',', '\t', '\r', '\n').ToLowerInvariant();
				double[] a = text[(open + 1)..close]
					.Split([' ', ',', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
					.Select(s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
				double[] m = name switch {
					"matrix" when a.Length == 6 => a,
					"translate" => [1, 0, 0, 1, a[0], a.Length > 1 ? a[1] : 0],
					"scale" => [a[0], 0, 0, a.Length > 1 ? a[1] : a[0], 0, 0],
					"rotate" => Rotate(a),
					"skewx" => [1, 0, Math.Tan(a[0] * Math.PI / 180), 1, 0, 0],
					"skewy" => [1, Math.Tan(a[0] * Math.PI / 180), 0, 1, 0, 0],
					_ => throw new FormatException("Unknown SVG transform '" + name + "'."),
				};
				result = Multiply(result, m);
				pos = close + 1;
			}
			return result;
		}

		private static double[] Rotate(double[] a) {
			double r = a[0] * Math.PI / 180, c = Math.Cos(r), s = Math.Sin(r);
			double[] m = [c, s, -s, c, 0, 0];
			if (a.Length < 3)
				return m;
			return Multiply(Multiply([1, 0, 0, 1, a[1], a[2]], m), [1, 0, 0, 1, -a[1], -a[2]]);
		}
	}

	/// <summary>Base of every element: id, children and the transform push done on read.</summary>
	internal abstract class SvgDomElement {
		public string ID;
		public readonly List<SvgDomElement> Children = [];

		protected SvgDomElement() { }

		/// <summary>Writes the id and the children; the caller writes the element itself.</summary>
		internal virtual void Write(XmlWriter writer, SvgConverter conv) {
			if (!string.IsNullOrEmpty(ID))
				writer.WriteAttributeString("id", ID);
			foreach (var child in Children)
				child.Write(writer, conv);
		}

		/// <summary>
		/// Reads the id, pushes the element's transform and reads the child elements. The caller
		/// pops the transform when it has mapped its own points.
		/// </summary>
		internal virtual bool Read(XmlReader reader, SvgConverter conv) {
			ID = reader.GetAttribute("id");
			conv.PushTransform(reader.GetAttribute("transform"));
			if (reader.IsEmptyElement)
				return true;
			int depth = reader.Depth;
			while (reader.Read()) {
				if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
					return true;
				if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA)
					ReadText(reader.Value);
				if (reader.NodeType != XmlNodeType.Element)
					continue;
				var child = Create(reader.LocalName);
				if (child == null) {
					if (!reader.IsEmptyElement)
						SkipElement(reader);
					continue;
				}
				if (child.Read(reader, conv))
					Children.Add(child);
			}
			return false;
		}

		/// <summary>Character data inside the element (text elements keep it).</summary>
		protected virtual void ReadText(string text) { }

		private static void SkipElement(XmlReader reader) {
			int depth = reader.Depth;
			while (reader.Read())
				if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
					return;
		}

		internal static SvgDomElement Create(string name) => name switch {
			"g" or "a" or "switch" => new SvgDomGroup(),
			"line" => new SvgDomLine(),
			"polyline" => new SvgDomPolyline(),
			"polygon" => new SvgDomPolygon(),
			"circle" => new SvgDomCircle(),
			"ellipse" => new SvgDomEllipse(),
			"rect" => new SvgDomRect(),
			"path" => new SvgDomPath(),
			"text" => new SvgDomText(),
			_ => null,
		};

		protected static double Length(SvgConverter conv, XmlReader reader, string name, double fallback = 0) {
			var value = reader.GetAttribute(name);
			return string.IsNullOrWhiteSpace(value) ? fallback : conv.FromSvgLength(value);
		}
	}

	internal sealed class SvgDomGroup : SvgDomElement {
		internal override bool Read(XmlReader reader, SvgConverter conv) {
			bool ok = base.Read(reader, conv);
			conv.PopTransform();
			return ok;
		}
	}

	internal sealed class SvgDomLine : SvgDomElement {
		public occ.Pnt2d Start;
		public occ.Pnt2d End;

		internal override bool Read(XmlReader reader, SvgConverter conv) {
			Start = new occ.Pnt2d(Length(conv, reader, "x1"), Length(conv, reader, "y1"));
			End = new occ.Pnt2d(Length(conv, reader, "x2"), Length(conv, reader, "y2"));
			if (!base.Read(reader, conv))
				return false;
			conv.Transform(ref Start);
			conv.Transform(ref End);
			conv.PopTransform();
			return true;
		}
	}

	internal class SvgDomPolyline : SvgDomElement {
		public occ.Pnt2d[] Points;

		internal override bool Read(XmlReader reader, SvgConverter conv) {
			var numbers = (reader.GetAttribute("points") ?? "")
				.Split([' ', ',', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
			if (!base.Read(reader, conv))
				return false;
			var points = new occ.Pnt2d[numbers.Length / 2];
			for (int i = 0; i < points.Length; i++) {
				points[i] = new occ.Pnt2d(conv.FromSvgLength(numbers[2 * i]), conv.FromSvgLength(numbers[2 * i + 1]));
				conv.Transform(ref points[i]);
			}
			Points = points;
			conv.PopTransform();
			return points.Length > 0;
		}
	}

	/// <summary>A polyline whose last point joins the first.</summary>
	internal sealed class SvgDomPolygon : SvgDomPolyline { }

	internal sealed class SvgDomEllipse : SvgDomElement {
		public occ.Pnt2d Center;
		public double RadiusX;
		public double RadiusY;
		/// <summary>Ends of the two semi-axes, mapped like the centre.</summary>
		public occ.Pnt2d RimPointX;
		public occ.Pnt2d RimPointY;

		internal override bool Read(XmlReader reader, SvgConverter conv) {
			double cx = Length(conv, reader, "cx"), cy = Length(conv, reader, "cy");
			RadiusX = Length(conv, reader, "rx", -1);
			RadiusY = Length(conv, reader, "ry", -1);
			if (!base.Read(reader, conv))
				return false;
			Center = new occ.Pnt2d(cx, cy);
			RimPointX = new occ.Pnt2d(cx + RadiusX, cy);
			RimPointY = new occ.Pnt2d(cx, cy + RadiusY);
			conv.Transform(ref Center);
			conv.Transform(ref RimPointX);
			conv.Transform(ref RimPointY);
			conv.PopTransform();
			return RadiusX > 0 && RadiusY > 0;
		}
	}

	/// <summary>
	/// Start is the mapped top-left corner; AxisX and AxisY the mapped directions of +x and +y.
	/// Height and CornerRadiusY are stored negated (SVG Y runs down).
	/// </summary>
	internal sealed class SvgDomRect : SvgDomElement {
		public occ.Pnt2d Start;
		public occ.Pnt2d AxisX;
		public occ.Pnt2d AxisY;
		public double Width;
		public double Height;
		public double CornerRadiusX;
		public double CornerRadiusY;

		internal override bool Read(XmlReader reader, SvgConverter conv) {
			double x = Length(conv, reader, "x"), y = Length(conv, reader, "y");
			Width = Length(conv, reader, "width");
			double height = Length(conv, reader, "height");
			double rx = Length(conv, reader, "rx", -1), ry = Length(conv, reader, "ry", -1);
			// A missing radius takes the other one, as SVG does.
			if (rx < 0) rx = ry < 0 ? 0 : ry;
			if (ry < 0) ry = rx;
			if (!base.Read(reader, conv))
				return false;
			Start = new occ.Pnt2d(x, y);
			conv.Transform(ref Start);
			// The axes are unit vectors; a scaling transform goes into the sizes.
			var axisX = conv.TransformDirection(1, 0);
			var axisY = conv.TransformDirection(0, 1);
			double scaleX = Math.Sqrt(axisX.X * axisX.X + axisX.Y * axisX.Y);
			double scaleY = Math.Sqrt(axisY.X * axisY.X + axisY.Y * axisY.Y);
			AxisX = new occ.Pnt2d(axisX.X / scaleX, axisX.Y / scaleX);
			AxisY = new occ.Pnt2d(axisY.X / scaleY, axisY.Y / scaleY);
			Width *= scaleX;
			// The importer takes AxisY * -Height, so the stored height is negated.
			Height = -height * scaleY;
			CornerRadiusX = rx * scaleX;
			CornerRadiusY = -ry * scaleY;
			conv.PopTransform();
			return Width > 0 && height > 0 && scaleX > 0 && scaleY > 0;
		}
	}

	internal sealed class SvgDomText : SvgDomElement {
		public string Text;
		public double FontSize;
		public occ.Pnt2d Position;

		internal override bool Read(XmlReader reader, SvgConverter conv) {
			double x = Length(conv, reader, "x"), y = Length(conv, reader, "y");
			FontSize = Length(conv, reader, "font-size");
			if (!base.Read(reader, conv))
				return false;
			Position = new occ.Pnt2d(x, y);
			conv.Transform(ref Position);
			conv.PopTransform();
			return true;
		}

		protected override void ReadText(string text) => Text += text;
	}

	/// <summary>A path segment with absolute, mapped end points.</summary>
	internal abstract class SvgPathSeg {
		public occ.Pnt2d Start;
		public occ.Pnt2d End;
	}

	internal sealed class SvgPathSegMoveto : SvgPathSeg { }

	internal sealed class SvgPathSegLineto : SvgPathSeg { }

	internal sealed class SvgPathSegClosePath : SvgPathSeg { }

	internal sealed class SvgPathSegCurvetoCubic : SvgPathSeg {
		public occ.Pnt2d C1;
		public occ.Pnt2d C2;
	}

	internal sealed class SvgPathSegCurvetoQuadratic : SvgPathSeg {
		public occ.Pnt2d C1;
	}

	/// <summary>Radii in millimetres, Angle in degrees as written; Size and Sweep as written.</summary>
	internal sealed class SvgPathSegArc : SvgPathSeg {
		public double RadiusX;
		public double RadiusY;
		public double Angle;
		public SvgArcSize Size;
		public SvgArcSweep Sweep;
	}

	internal sealed class SvgDomPath : SvgDomElement {
		public readonly List<SvgPathSeg> Segments = [];

		internal override bool Read(XmlReader reader, SvgConverter conv) {
			string data = reader.GetAttribute("d") ?? "";
			if (!base.Read(reader, conv))
				return false;
			try {
				_Build(global::Svg.SvgPathBuilder.Parse(data.AsSpan()), conv);
			} finally {
				conv.PopTransform();
			}
			return Segments.Count > 0;
		}

		/// <summary>Resolves relative and smooth segments to absolute user-unit points, then maps them.</summary>
		private void _Build(global::Svg.Pathing.SvgPathSegmentList list, SvgConverter conv) {
			double unit = conv.MillimetresPerUnit;
			(double X, double Y) current = (0, 0), subStart = (0, 0), lastControl = (double.NaN, double.NaN);
			System.Type lastType = null;
			occ.Pnt2d Map((double X, double Y) p) {
				var point = new occ.Pnt2d(p.X * unit, p.Y * unit);
				conv.Transform(ref point);
				return point;
			}
			(double, double) Abs(global::System.Drawing.PointF p, bool relative) =>
				relative ? (current.X + p.X, current.Y + p.Y) : (p.X, p.Y);

			foreach (var segment in list) {
				var start = current;
				var end = segment is global::Svg.Pathing.SvgClosePathSegment ? subStart : Abs(segment.End, segment.IsRelative);
				SvgPathSeg result;
				switch (segment) {
					case global::Svg.Pathing.SvgMoveToSegment:
						// A moveto starts and ends at its own point.
						subStart = start = end;
						result = new SvgPathSegMoveto();
						break;
					case global::Svg.Pathing.SvgLineSegment:
						result = new SvgPathSegLineto();
						break;
					case global::Svg.Pathing.SvgClosePathSegment:
						result = new SvgPathSegClosePath();
						break;
					case global::Svg.Pathing.SvgCubicCurveSegment cubic: {
						// A smooth curve (S) has no first control point: it mirrors the previous one.
						(double X, double Y) c1 = float.IsNaN(cubic.FirstControlPoint.X)
							? (lastType == typeof(global::Svg.Pathing.SvgCubicCurveSegment) ? (2 * start.X - lastControl.X, 2 * start.Y - lastControl.Y) : start)
							: Abs(cubic.FirstControlPoint, cubic.IsRelative);
						var c2 = Abs(cubic.SecondControlPoint, cubic.IsRelative);
						lastControl = c2;
						result = new SvgPathSegCurvetoCubic { C1 = Map(c1), C2 = Map(c2) };
						break;
					}
					case global::Svg.Pathing.SvgQuadraticCurveSegment quad: {
						(double X, double Y) c1 = float.IsNaN(quad.ControlPoint.X)
							? (lastType == typeof(global::Svg.Pathing.SvgQuadraticCurveSegment) ? (2 * start.X - lastControl.X, 2 * start.Y - lastControl.Y) : start)
							: Abs(quad.ControlPoint, quad.IsRelative);
						lastControl = c1;
						result = new SvgPathSegCurvetoQuadratic { C1 = Map(c1) };
						break;
					}
					case global::Svg.Pathing.SvgArcSegment arc: {
						double scale = Math.Sqrt(Math.Abs(conv.Determinant));
						var sweep = (SvgArcSweep)(int)arc.Sweep;
						// A mirroring transform turns the sweep round.
						if (conv.Determinant < 0)
							sweep = sweep == SvgArcSweep.Positive ? SvgArcSweep.Negative : SvgArcSweep.Positive;
						result = new SvgPathSegArc {
							RadiusX = Math.Abs(arc.RadiusX) * unit * scale,
							RadiusY = Math.Abs(arc.RadiusY) * unit * scale,
							Angle = arc.Angle,
							Size = (SvgArcSize)(int)arc.Size,
							Sweep = sweep,
						};
						break;
					}
					default:
						continue;
				}
				result.Start = Map(start);
				result.End = Map(end);
				Segments.Add(result);
				lastType = segment.GetType();
				current = end;
			}
		}
	}

	/// <summary>An SVG document read into SvgDom elements.</summary>
	internal sealed class SvgDocument {
		public readonly List<SvgDomElement> Children = [];

		/// <summary>
		/// Reads the root svg element and its drawable children. A viewBox scales user units to
		/// the width and height. Returns false when the data is not SVG or not well formed.
		/// </summary>
		public bool ReadFromStream(Stream stream, double dotsPerInch) {
			Children.Clear();
			var conv = new SvgConverter(dotsPerInch);
			try {
				using var reader = XmlReader.Create(stream, new XmlReaderSettings {
					DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreComments = true,
				});
				if (reader.MoveToContent() != XmlNodeType.Element || reader.LocalName != "svg")
					return false;
				var root = new SvgDomGroup();
				conv.PushTransform(_ApplyViewBox(reader, conv));
				bool ok = root.Read(reader, conv);
				if (!ok)
					return false;
				Children.AddRange(root.Children);
				return true;
			} catch (Exception e) when (e is XmlException or FormatException or OverflowException or IndexOutOfRangeException) {
				return false;
			}
		}

		/// <summary>Scales the user unit to the width over the viewBox; returns the viewBox origin shift.</summary>
		private static string _ApplyViewBox(XmlReader reader, SvgConverter conv) {
			var viewBox = reader.GetAttribute("viewBox");
			if (string.IsNullOrWhiteSpace(viewBox))
				return null;
			var v = viewBox.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
				.Select(s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
			if (v.Length != 4 || v[2] <= 0 || v[3] <= 0)
				return null;
			var width = reader.GetAttribute("width");
			if (!string.IsNullOrWhiteSpace(width) && !width.EndsWith('%'))
				conv.MillimetresPerUnit = conv.FromSvgLength(width) / v[2];
			return FormattableString.Invariant($"translate({-v[0]} {-v[1]})");
		}
	}
}
