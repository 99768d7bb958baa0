/*
 * Draws two labelled reference markers on the preview: a plain ring for the first mark position
 * and a ringed cross for the table datum, each with a localized caption on a white backing.
 */
using System.Windows;
using System.Windows.Media;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    /// <summary>Small vector markers for the preview's reference positions.</summary>
    internal static class TiledMarkingReferenceDrawing
    {
        internal static void Draw(DrawingContext dc, Point datum, Point first, double dpi)
        {
            // The datum marker is drawn second, so it sits on top where the two overlap.
            DrawMarker(dc, first, "FirstMarker", Brushes.SeaGreen, cross: false, dpi);
            DrawMarker(dc, datum, "DatumMarker", Brushes.DarkOrange, cross: true, dpi);
        }

        private static void DrawMarker(DrawingContext dc, Point point, string key, Brush brush, bool cross, double dpi)
        {
            var pen = new Pen(brush, 1.8);
            // White fill keeps the marker readable over dense tracks; radius 5 px.
            dc.DrawEllipse(Brushes.White, pen, point, 5, 5);
            if (cross)
            {
                dc.DrawLine(pen, new Point(point.X - 9, point.Y), new Point(point.X + 9, point.Y));
                dc.DrawLine(pen, new Point(point.X, point.Y - 9), new Point(point.X, point.Y + 9));
            }
            var text = new FormattedText(TilingText.T(key), System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, brush, dpi);
            // Caption starts 9 px right of the point; below it for the datum cross, above it for
            // the plain ring, so the two captions do not share a side.
            var label = new Point(point.X + 9, point.Y + (cross ? 5 : -text.Height - 5));
            // Backing is 2 px wider on each side than the text.
            dc.DrawRoundedRectangle(Brushes.White, null, new Rect(label.X - 2, label.Y, text.Width + 4, text.Height), 2, 2);
            dc.DrawText(text, label);
        }
    }
}
