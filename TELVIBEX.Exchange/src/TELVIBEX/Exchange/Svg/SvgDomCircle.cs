/*
 * Converts an SVG circle element to and from XML as a center point and radius. Write emits cx, cy
 * and r, negating Y, before the base attributes; Read collects the attributes, runs base.Read,
 * then maps the center through the converter and pops its transform.
 */
using TELVIBEX.Common;
/// Classes and assistant methods for reading and writing SVG elements.
namespace TELVIBEX.Exchange.Svg {
	// A circle.
	internal sealed class SvgDomCircle : SvgDomElement {
		public occ.Pnt2d Center;
		public double Radius;

		public SvgDomCircle(occ.Pnt2d center, double radius) {
			Center = center;
			Radius = radius;
		}

		internal SvgDomCircle() : base() { }

		internal override void Write(System.Xml.XmlWriter writer, SvgConverter conv) {
			writer.WriteStartElement("circle");
			writer.WriteAttributeString("cx", conv.ToSvgLength(Center.X));
			writer.WriteAttributeString("cy", conv.ToSvgLength(-Center.Y));
			writer.WriteAttributeString("r", conv.ToSvgLength(Radius));
			base.Write(writer, conv);
			writer.WriteEndElement();
		}

		internal override bool Read(System.Xml.XmlReader reader, SvgConverter conv) {
			bool validated = false;
			var sCx = reader.GetAttribute("cx") ?? "0";
			var sCy = reader.GetAttribute("cy") ?? "0";
			var sR = reader.GetAttribute("r");

			// Continue reading
			if (!base.Read(reader, conv))
				return false;

			// cx and cy default to "0", but a missing or empty r, or an empty cx or cy, leaves the
			// circle invalid. Only the center passes through Transform; the radius is just
			// converted.
			if (!sCx.IsNullOrEmpty() && !sCy.IsNullOrEmpty() && !sR.IsNullOrEmpty()) {
				Center = new occ.Pnt2d(conv.FromSvgLength(sCx), conv.FromSvgLength(sCy));
				conv.Transform(ref Center);
				Radius = conv.FromSvgLength(sR);
				validated = true;
			}

			conv.PopTransform();
			return validated;
		}
	}
}
