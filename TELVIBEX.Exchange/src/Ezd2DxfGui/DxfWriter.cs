using System.Globalization;
using System.IO;
using System.Text;

namespace Ezd2DxfGui
{
    public static class DxfWriter
    {
        public static void Write(string path, List<List<Point2D>> curves)
        {
            var typedCurves = curves.Select((c, i) => CurveAnalyzer.Analyze(c, $"Curve_{i}", 0)).ToList();
            WriteTyped(path, typedCurves);
        }

        public static void WriteTyped(string path, List<TypedCurve> curves, List<EntityInfo>? entities = null)
        {
            var sb = new StringBuilder();

            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            foreach (var tc in curves)
                foreach (var p in tc.Points)
                {
                    if (p.X < minX) minX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y > maxY) maxY = p.Y;
                }

            // With no points at all, min stays above max, so the extents fall back to a fixed
            // 200-by-200 box around the origin.
            if (minX > maxX) { minX = -100; minY = -100; maxX = 100; maxY = 100; }

            var layerNames = curves.Select(c => c.Layer).Distinct().ToList();

            int TypeColor(CurveType t) => t switch
            {
                CurveType.Line => 1,
                CurveType.Circle => 3,
                CurveType.Rectangle => 5,
                CurveType.Ellipse => 4,
                CurveType.Polygon => 6,
                _ => 7
            };

            // The LAYER table always gets layer "0", placed first when no curve uses it.
            if (!layerNames.Contains("0")) layerNames.Insert(0, "0");

            // HEADER
            G(sb, 0, "SECTION"); G(sb, 2, "HEADER");
            G(sb, 9, "$ACADVER"); G(sb, 1, "AC1015");
            G(sb, 9, "$EXTMIN"); GD(sb, 10, minX); GD(sb, 20, minY); GD(sb, 30, 0);
            G(sb, 9, "$EXTMAX"); GD(sb, 10, maxX); GD(sb, 20, maxY); GD(sb, 30, 0);
            G(sb, 0, "ENDSEC");

            // TABLES
            G(sb, 0, "SECTION"); G(sb, 2, "TABLES");
            G(sb, 0, "TABLE"); G(sb, 2, "LAYER"); G(sb, 70, layerNames.Count.ToString());
            foreach (var name in layerNames)
            {
                G(sb, 0, "LAYER"); G(sb, 2, name); G(sb, 70, "0"); G(sb, 62, "7"); G(sb, 6, "CONTINUOUS");
            }
            G(sb, 0, "ENDTAB");

            G(sb, 0, "TABLE"); G(sb, 2, "LTYPE"); G(sb, 70, "1");
            G(sb, 0, "LTYPE");
            G(sb, 2, "CONTINUOUS"); G(sb, 70, "0"); G(sb, 3, "Solid line"); G(sb, 72, "65"); G(sb, 73, "0"); GD(sb, 40, 0);
            G(sb, 0, "ENDTAB");
            G(sb, 0, "ENDSEC");

            // These names are built the same way as the text layers written below. A curve whose
            // layer matches one exactly is dropped, so a label is not drawn both as outlines and
            // as text.
            var skipLayers = new HashSet<string>();
            if (entities != null)
            {
                foreach (var ent in entities)
                {
                    if (ent.TypeId == 2048 && !string.IsNullOrEmpty(ent.TextContent))
                        skipLayers.Add(ent.IsBarcode ? "Barcode_" + ent.TextContent : "Text_" + ent.TextContent);
                    // Type 1 entities with Bézier segments are skipped by layer "Curve_" plus the
                    // name, or plus the index when the name is empty.
                    if (ent.TypeId == 1 && ent.BezierSegments != null && ent.BezierSegments.Count > 0)
                        skipLayers.Add(!string.IsNullOrEmpty(ent.Name) ? "Curve_" + ent.Name : $"Curve_{ent.Index}");
                }
            }

            G(sb, 0, "SECTION"); G(sb, 2, "ENTITIES");

            foreach (var tc in curves)
            {
                var pts = tc.Points;
                // Curves with fewer than two points are skipped before the type switch, circles
                // and ellipses included.
                if (pts.Count < 2) continue;

                string layer = tc.Layer;
                if (skipLayers.Contains(layer)) continue;
                int color = TypeColor(tc.Type);

                switch (tc.Type)
                {
                    case CurveType.Line:
                        G(sb, 0, "LINE");
                        G(sb, 8, layer);
                        G(sb, 62, color.ToString());
                        GD(sb, 10, pts[0].X); GD(sb, 20, pts[0].Y); GD(sb, 30, 0);
                        GD(sb, 11, pts[1].X); GD(sb, 21, pts[1].Y); GD(sb, 31, 0);
                        break;

                    case CurveType.Circle:
                        G(sb, 0, "CIRCLE");
                        G(sb, 8, layer);
                        G(sb, 62, color.ToString());
                        GD(sb, 10, tc.CenterX); GD(sb, 20, tc.CenterY); GD(sb, 30, 0);
                        GD(sb, 40, tc.Radius);
                        break;

                    case CurveType.Ellipse:
                        G(sb, 0, "ELLIPSE");
                        G(sb, 8, layer);
                        G(sb, 62, color.ToString());
                        GD(sb, 10, tc.CenterX); GD(sb, 20, tc.CenterY); GD(sb, 30, 0);
                        GD(sb, 11, tc.MajorAxisX); GD(sb, 21, tc.MajorAxisY); GD(sb, 31, 0);
                        // A minor-to-major ratio of 0.01 or less is replaced by 0.5.
                        GD(sb, 40, tc.MinorRatio > 0.01 ? tc.MinorRatio : 0.5);
                        // Start and end parameters of 0 and 2π write a full, closed ellipse.
                        GD(sb, 41, 0.0); GD(sb, 42, 2 * Math.PI);
                        break;

                    default:
                        // Flag 70 = 1 closes the polyline back to its first vertex.
                        int vc = tc.Closed ? 1 : 0;
                        G(sb, 0, "POLYLINE");
                        G(sb, 8, layer);
                        G(sb, 62, color.ToString());
                        // Flag 66 = 1 means VERTEX records follow, so the SEQEND after the loop is
                        // required.
                        G(sb, 66, "1");
                        G(sb, 70, vc.ToString());
                        for (int i = 0; i < pts.Count; i++)
                        {
                            G(sb, 0, "VERTEX"); G(sb, 8, layer);
                            GD(sb, 10, pts[i].X); GD(sb, 20, pts[i].Y); GD(sb, 30, 0);
                        }
                        G(sb, 0, "SEQEND"); G(sb, 8, layer);
                        break;
                }
            }

            // Текст
            if (entities != null)
            {
                foreach (var ent in entities)
                {
                    if (ent.TypeId == 2048 && !string.IsNullOrEmpty(ent.TextContent))
                    {
                        string textLayer = ent.IsBarcode ? "Barcode_" + ent.TextContent : "Text_" + ent.TextContent;
                        // Text height: use CharHeight
                        double ch = ent.CharHeight > 0 ? ent.CharHeight : (ent.MaxY - ent.MinY);
                        double tx = ent.MinX;
                        double ty = ent.MinY;
                        if (ent.IsBarcode)
                        {
                            G(sb, 0, "MTEXT");
                            G(sb, 8, textLayer);
                            G(sb, 62, "6");
                            GD(sb, 10, tx);
                            GD(sb, 20, ty);
                            GD(sb, 30, 0);
                            GD(sb, 40, ch);
                            // Code 41 is the wrapping width, here the bounding-box width.
                            GD(sb, 41, ent.MaxX - ent.MinX);
                            string label = !string.IsNullOrEmpty(ent.BarcodeFormat)
                                ? ent.BarcodeFormat + ": " + ent.TextContent
                                : "BARCODE: " + ent.TextContent;
                            G(sb, 1, label);
                            G(sb, 7, "STANDARD");
                            // Angles of 0.01 rad or less are left out. CharAngle is in radians,
                            // while DXF wants degrees, so π/2 is written as 90.
                            if (Math.Abs(ent.CharAngle) > 0.01)
                            {
                                double degAngle = ent.CharAngle * 180.0 / Math.PI;
                                GD(sb, 50, degAngle);
                            }
                        }
                        else
                        {
                            G(sb, 0, "TEXT");
                            G(sb, 8, textLayer);
                            G(sb, 62, "2"); // yellow
                            GD(sb, 10, tx);
                            GD(sb, 20, ty);
                            GD(sb, 30, 0);
                            GD(sb, 40, ch);
                            G(sb, 1, ent.TextContent);
                            if (ent.CharWidth > 0 && ent.CharHeight > 0)
                            {
                                // The width factor is width over height, so CharWidth 2 with
                                // CharHeight 4 gives 0.5. It is written only when both are
                                // positive.
                                double ws = ent.CharWidth / ent.CharHeight;
                                GD(sb, 41, ws);
                            }
                            if (Math.Abs(ent.CharAngle) > 0.01)
                            {
                                double degAngle = ent.CharAngle * 180.0 / Math.PI;
                                GD(sb, 50, degAngle);
                            }
                        }
                    }
                }
            }

            G(sb, 0, "ENDSEC");
            G(sb, 0, "EOF");

            // The file is UTF-8 without a byte-order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Group codes are right-aligned to three characters, so 8 becomes "  8".
        /// </summary>
        private static void G(StringBuilder sb, int code, string val) { sb.AppendLine(code.ToString().PadLeft(3)); sb.AppendLine(val); }
        /// <summary>
        /// Invariant culture with six decimals keeps "." as the separator in any locale, so 1.5
        /// becomes "1.500000".
        /// </summary>
        private static void GD(StringBuilder sb, int code, double val) { sb.AppendLine(code.ToString().PadLeft(3)); sb.AppendLine(val.ToString("F6", CultureInfo.InvariantCulture)); }
    }
}
