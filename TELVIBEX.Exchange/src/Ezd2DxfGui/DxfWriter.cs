/*
 * Builds an ASCII DXF drawing in a StringBuilder and writes it to a file. Write runs each raw
 * point list through CurveAnalyzer and passes the results to WriteTyped. WriteTyped computes the
 * bounding box, then emits a HEADER section with the extents and a TABLES section with the layers
 * and one line type. It then writes an ENTITIES section: curves become LINE, CIRCLE, ELLIPSE or
 * POLYLINE entities by their type, and optional text entities become TEXT or MTEXT. Curves on
 * layers claimed by those entities are dropped, and every group goes through WriteGroup or
 * WriteDoubleGroup.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace Ezd2DxfGui
{
    public static class DxfWriter
    {
        public static void Write(string path, List<List<Point2D>> curves)
        {
            // Each curve's layer is named from its list position, so the third list becomes layer
            // "Curve_2".
            var typedCurves = curves.Select((c, i) => CurveAnalyzer.Analyze(c, $"Curve_{i}", 0)).ToList();
            WriteTyped(path, typedCurves);
        }

        public static void WriteTyped(string path, List<TypedCurve> curves, List<EntityInfo>? entities = null)
        {
            var sb = new StringBuilder();

            // Minimums start at MaxValue and maximums at MinValue, so the first point sets all
            // four. Every point counts, including points of curves that are later skipped.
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

            // Only when no curve has any point do the minimums stay above the maximums; the
            // extents then fall back to a 200 by 200 box around the origin.
            if (minX > maxX) { minX = -100; minY = -100; maxX = 100; maxY = 100; }

            // Distinct keeps first-seen order, so layers appear in the table in curve order.
            var layerNames = curves.Select(c => c.Layer).Distinct().ToList();

            // Maps a curve type to the color number written in group 62; every type not listed,
            // polylines included, gets 7.
            int TypeColor(CurveType t) => t switch
            {
                CurveType.Line => 1,
                CurveType.Circle => 3,
                CurveType.Rectangle => 5,
                CurveType.Ellipse => 4,
                CurveType.Polygon => 6,
                _ => 7
            };

            // Layer "0" goes first if absent; the count written in group 70 below is taken after
            // this insert, so it matches the entries that follow.
            if (!layerNames.Contains("0")) layerNames.Insert(0, "0");

            // HEADER
            WriteGroup(sb, 0, "SECTION"); WriteGroup(sb, 2, "HEADER");
            WriteGroup(sb, 9, "$ACADVER"); WriteGroup(sb, 1, "AC1015");
            WriteGroup(sb, 9, "$EXTMIN"); WriteDoubleGroup(sb, 10, minX); WriteDoubleGroup(sb, 20, minY); WriteDoubleGroup(sb, 30, 0);
            WriteGroup(sb, 9, "$EXTMAX"); WriteDoubleGroup(sb, 10, maxX); WriteDoubleGroup(sb, 20, maxY); WriteDoubleGroup(sb, 30, 0);
            WriteGroup(sb, 0, "ENDSEC");

            // TABLES
            WriteGroup(sb, 0, "SECTION"); WriteGroup(sb, 2, "TABLES");
            WriteGroup(sb, 0, "TABLE"); WriteGroup(sb, 2, "LAYER"); WriteGroup(sb, 70, layerNames.Count.ToString());
            foreach (var name in layerNames)
            {
                // Every layer gets flags 0, color 7 and the CONTINUOUS line type, which the LTYPE
                // table below defines.
                WriteGroup(sb, 0, "LAYER"); WriteGroup(sb, 2, name); WriteGroup(sb, 70, "0"); WriteGroup(sb, 62, "7"); WriteGroup(sb, 6, "CONTINUOUS");
            }
            WriteGroup(sb, 0, "ENDTAB");

            WriteGroup(sb, 0, "TABLE"); WriteGroup(sb, 2, "LTYPE"); WriteGroup(sb, 70, "1");
            WriteGroup(sb, 0, "LTYPE");
            // CONTINUOUS has no dash elements (group 73 is 0) and a total pattern length of 0.
            WriteGroup(sb, 2, "CONTINUOUS"); WriteGroup(sb, 70, "0"); WriteGroup(sb, 3, "Solid line"); WriteGroup(sb, 72, "65"); WriteGroup(sb, 73, "0"); WriteDoubleGroup(sb, 40, 0);
            WriteGroup(sb, 0, "ENDTAB");
            WriteGroup(sb, 0, "ENDSEC");

            // These names are built with the same formulas as the text layers below. For example,
            // a non-barcode entity with text "A1" adds "Text_A1", and any curve whose Layer equals
            // "Text_A1" is left out in favour of the text entity.
            var skipLayers = new HashSet<string>();
            if (entities != null)
            {
                foreach (var ent in entities)
                {
                    if (ent.TypeId == 2048 && !string.IsNullOrEmpty(ent.TextContent))
                        skipLayers.Add(ent.IsBarcode ? "Barcode_" + ent.TextContent : "Text_" + ent.TextContent);
                    // A TypeId 1 entity with Bezier segments claims "Curve_" plus its Name, or
                    // "Curve_" plus its Index when Name is empty.
                    if (ent.TypeId == 1 && ent.BezierSegments != null && ent.BezierSegments.Count > 0)
                        skipLayers.Add(!string.IsNullOrEmpty(ent.Name) ? "Curve_" + ent.Name : $"Curve_{ent.Index}");
                }
            }

            WriteGroup(sb, 0, "SECTION"); WriteGroup(sb, 2, "ENTITIES");

            foreach (var tc in curves)
            {
                var pts = tc.Points;
                // Curves with fewer than two points are dropped here even for circle and ellipse
                // types, whose output does not read the points.
                if (pts.Count < 2) continue;

                string layer = tc.Layer;
                if (skipLayers.Contains(layer)) continue;
                int color = TypeColor(tc.Type);

                switch (tc.Type)
                {
                    case CurveType.Line:
                        WriteGroup(sb, 0, "LINE");
                        WriteGroup(sb, 8, layer);
                        WriteGroup(sb, 62, color.ToString());
                        // A line uses only its first two points; any further points are ignored.
                        WriteDoubleGroup(sb, 10, pts[0].X); WriteDoubleGroup(sb, 20, pts[0].Y); WriteDoubleGroup(sb, 30, 0);
                        WriteDoubleGroup(sb, 11, pts[1].X); WriteDoubleGroup(sb, 21, pts[1].Y); WriteDoubleGroup(sb, 31, 0);
                        break;

                    case CurveType.Circle:
                        WriteGroup(sb, 0, "CIRCLE");
                        WriteGroup(sb, 8, layer);
                        WriteGroup(sb, 62, color.ToString());
                        // Center and radius come from the analyzer's fields, not from the points.
                        WriteDoubleGroup(sb, 10, tc.CenterX); WriteDoubleGroup(sb, 20, tc.CenterY); WriteDoubleGroup(sb, 30, 0);
                        WriteDoubleGroup(sb, 40, tc.Radius);
                        break;

                    case CurveType.Ellipse:
                        WriteGroup(sb, 0, "ELLIPSE");
                        WriteGroup(sb, 8, layer);
                        WriteGroup(sb, 62, color.ToString());
                        WriteDoubleGroup(sb, 10, tc.CenterX); WriteDoubleGroup(sb, 20, tc.CenterY); WriteDoubleGroup(sb, 30, 0);
                        // Groups 11 and 21 hold the major axis endpoint relative to the center, as
                        // DXF defines it for ELLIPSE.
                        WriteDoubleGroup(sb, 11, tc.MajorAxisX); WriteDoubleGroup(sb, 21, tc.MajorAxisY); WriteDoubleGroup(sb, 31, 0);
                        // A minor-to-major ratio of 0.01 or less is replaced by 0.5.
                        WriteDoubleGroup(sb, 40, tc.MinorRatio > 0.01 ? tc.MinorRatio : 0.5);
                        // Start and end parameters 0 and 2π draw the full ellipse.
                        WriteDoubleGroup(sb, 41, 0.0); WriteDoubleGroup(sb, 42, 2 * Math.PI);
                        break;

                    default:
                        // Flag bit 1 marks the polyline closed, so the first point is not
                        // repeated.
                        int polylineFlags = tc.Closed ? 1 : 0;
                        WriteGroup(sb, 0, "POLYLINE");
                        WriteGroup(sb, 8, layer);
                        WriteGroup(sb, 62, color.ToString());
                        // Group 66 set to 1 says VERTEX entities follow, and SEQEND closes the
                        // list.
                        WriteGroup(sb, 66, "1");
                        WriteGroup(sb, 70, polylineFlags.ToString());
                        for (int i = 0; i < pts.Count; i++)
                        {
                            WriteGroup(sb, 0, "VERTEX"); WriteGroup(sb, 8, layer);
                            WriteDoubleGroup(sb, 10, pts[i].X); WriteDoubleGroup(sb, 20, pts[i].Y); WriteDoubleGroup(sb, 30, 0);
                        }
                        WriteGroup(sb, 0, "SEQEND"); WriteGroup(sb, 8, layer);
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
                        // The insertion point is the bottom-left corner of the entity's bounding
                        // box.
                        double tx = ent.MinX;
                        double ty = ent.MinY;
                        if (ent.IsBarcode)
                        {
                            WriteGroup(sb, 0, "MTEXT");
                            WriteGroup(sb, 8, textLayer);
                            WriteGroup(sb, 62, "6");
                            WriteDoubleGroup(sb, 10, tx);
                            WriteDoubleGroup(sb, 20, ty);
                            WriteDoubleGroup(sb, 30, 0);
                            WriteDoubleGroup(sb, 40, ch);
                            // The MTEXT reference width is the bounding box width.
                            WriteDoubleGroup(sb, 41, ent.MaxX - ent.MinX);
                            // The label is prefixed with the barcode format, or "BARCODE" when no
                            // format is set.
                            string label = !string.IsNullOrEmpty(ent.BarcodeFormat)
                                ? ent.BarcodeFormat + ": " + ent.TextContent
                                : "BARCODE: " + ent.TextContent;
                            WriteGroup(sb, 1, label);
                            WriteGroup(sb, 7, "STANDARD");
                            // Angles within 0.01 of zero are omitted; others are converted from
                            // radians, so π/2 is written as 90.
                            if (Math.Abs(ent.CharAngle) > 0.01)
                            {
                                double degAngle = ent.CharAngle * 180.0 / Math.PI;
                                WriteDoubleGroup(sb, 50, degAngle);
                            }
                        }
                        else
                        {
                            WriteGroup(sb, 0, "TEXT");
                            WriteGroup(sb, 8, textLayer);
                            WriteGroup(sb, 62, "2"); // yellow
                            WriteDoubleGroup(sb, 10, tx);
                            WriteDoubleGroup(sb, 20, ty);
                            WriteDoubleGroup(sb, 30, 0);
                            WriteDoubleGroup(sb, 40, ch);
                            WriteGroup(sb, 1, ent.TextContent);
                            if (ent.CharWidth > 0 && ent.CharHeight > 0)
                            {
                                // Width factor is width over height, e.g. 1.5 over 3 gives 0.5.
                                // Both values must be positive, which also rules out division by
                                // zero.
                                double ws = ent.CharWidth / ent.CharHeight;
                                WriteDoubleGroup(sb, 41, ws);
                            }
                            if (Math.Abs(ent.CharAngle) > 0.01)
                            {
                                double degAngle = ent.CharAngle * 180.0 / Math.PI;
                                WriteDoubleGroup(sb, 50, degAngle);
                            }
                        }
                    }
                }
            }

            // This ENDSEC closes the ENTITIES section, so the text entities must be written before
            // it.
            WriteGroup(sb, 0, "ENDSEC");
            WriteGroup(sb, 0, "EOF");

            // UTF8Encoding(false) writes no byte order mark, so the file starts directly with the
            // first group code.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// The code is right-aligned to three characters, e.g. 8 becomes "  8" and 62 becomes "
        /// 62", and the value follows on its own line.
        /// </summary>
        private static void WriteGroup(StringBuilder sb, int code, string val) { sb.AppendLine(code.ToString().PadLeft(3)); sb.AppendLine(val); }
        /// <summary>
        /// Doubles use six decimals and the invariant culture, so 1.5 is always written as
        /// "1.500000" with a period, whatever the system locale.
        /// </summary>
        private static void WriteDoubleGroup(StringBuilder sb, int code, double val) { sb.AppendLine(code.ToString().PadLeft(3)); sb.AppendLine(val.ToString("F6", CultureInfo.InvariantCulture)); }
    }
}
