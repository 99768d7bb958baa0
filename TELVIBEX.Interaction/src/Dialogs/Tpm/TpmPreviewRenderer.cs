/*
 * Turns a toolpath job into a frozen vector drawing for preview. Every point is shifted so the
 * middle of the job's bounding box is the origin, then projected to 2D, either top-down or rotated
 * by yaw and pitch. Layer path groups and contours go into one StreamGeometry per layer and kind,
 * each stroked with its own pen. The returned frame holds the projected bounds plus figure and
 * segment counts, and the token is checked often so a long build can be abandoned.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using TELVIBEX.Exchange.Tpm;

namespace TELVIBEX.Interaction.Dialogs.Tpm;

public static class TpmPreviewRenderer
{
    public static TpmPreviewFrame Build(TpmDocument job, int layerIndex, TpmViewMode mode,
        bool contours, bool paths, double yaw = -.8, double pitch = .48,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        if ((uint)layerIndex >= job.Layers.Count) throw new ArgumentOutOfRangeException(nameof(layerIndex));
        // In LayerXY the z value is ignored and x/y map straight to the plane, so yaw and pitch
        // have no effect.
        bool flat = mode == TpmViewMode.LayerXY;
        double cx = (job.MinX + job.MaxX) / 2, cy = (job.MinY + job.MaxY) / 2, cz = (job.MinZ + job.MaxZ) / 2;
        double c = Math.Cos(yaw), s = Math.Sin(yaw), cp = Math.Cos(pitch), sp = Math.Sin(pitch);
        // Off-flat, this rotates about the vertical axis by yaw, then tilts by pitch so z feeds
        // into screen y; at pitch 0 only raw z is seen vertically.
        Point Project(double ax, double be, double by)
        {
            ax -= cx; be -= cy; by -= cz;
            return flat ? new Point(ax, be) :
                new(c * ax - s * be, -sp * (s * ax + c * be) + cp * by);
        }
        TpmPreviewFrame frame;
        // Coordinates are packed x,y pairs at the layer's single z; each polyline becomes an open,
        // unfilled figure, and its point count minus one adds to the segment tally.
        void Add(StreamGeometryContext context, TpmPolyline line, double z, bool contour)
        {
            token.ThrowIfCancellationRequested();
            var values = line.Coordinates.Span;
            if (values.Length == 0) return;
            context.BeginFigure(Project(values[0], values[1], z), false, false);
            for (int k = 2; k < values.Length; k += 2)
            {
                // Checks the token once per 4096 values (2048 points) so very long polylines stay
                // cancellable without a check on every point.
                if ((k & 0xfff) == 0) token.ThrowIfCancellationRequested();
                context.LineTo(Project(values[k], values[k + 1], z), true, false);
            }
            if (contour) { frame.ContourFigures++; frame.ContourSegments += line.PointCount - 1; }
            else { frame.PathFigures++; frame.PathSegments += line.PointCount - 1; }
        }
        // Projecting all eight box corners bounds the whole job in this view, whichever single
        // layer is drawn.
        var bounds = Rect.Empty;
        foreach (double x in new[] { job.MinX, job.MaxX })
            foreach (double y in new[] { job.MinY, job.MaxY })
                foreach (double z in new[] { job.MinZ, job.MaxZ }) bounds.Union(Project(x, y, z));
        // A degenerate extent, such as a flat job seen edge-on, grows to width or height 1 so the
        // viewport never divides by zero when fitting.
        if (bounds.Width < 1e-9) bounds.Inflate(.5, 0);
        if (bounds.Height < 1e-9) bounds.Inflate(0, .5);
        frame = new() { Bounds = bounds };
        // Keeps stroke width constant relative to the view: a 600-unit extent gives 0.5-unit
        // lines, contours 20% thicker.
        double thickness = Math.Max(bounds.Width, bounds.Height) / 1200.0;
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(0xF4, 0xAD, 0x4F)), thickness);
        var contourPen = new Pen(new SolidColorBrush(Color.FromRgb(0x57, 0xD3, 0xEB)), thickness * 1.2);
        // Frozen pens, geometries and drawing can be used on a thread other than the one that
        // built them.
        pen.Freeze(); contourPen.Freeze();
        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            // The default mode draws every layer; any other mode draws only layerIndex.
            int first = mode == default(TpmViewMode) ? 0 : layerIndex;
            int last = mode == default(TpmViewMode) ? job.Layers.Count : layerIndex + 1;
            for (int index = first; index < last; index++)
            {
                token.ThrowIfCancellationRequested();
                var layer = job.Layers[index];
                if (paths && layer.PathCount > 0)
                {
                    var geometry = new StreamGeometry();
                    using (var context = geometry.Open())
                        foreach (var group in layer.PathGroups)
                            foreach (var path in group.Paths) Add(context, path, layer.Z, false);
                    geometry.Freeze(); dc.DrawGeometry(null, pen, geometry);
                }
                if (contours && layer.Contours.Count > 0)
                {
                    var geometry = new StreamGeometry();
                    using (var context = geometry.Open())
                        foreach (var contour in layer.Contours) Add(context, contour, layer.Z, true);
                    geometry.Freeze(); dc.DrawGeometry(null, contourPen, geometry);
                }
            }
        }
        drawing.Freeze();
        frame.Drawing = drawing;
        // A cancel that arrives after drawing still throws rather than returning a finished frame.
        token.ThrowIfCancellationRequested();
        return frame;
    }
}
