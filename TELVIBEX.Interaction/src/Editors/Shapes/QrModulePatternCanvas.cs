/*
 * Draws laser tracks and a dashed preview path inside a centered cell over a 10-by-10 grid, with
 * the cell's shape set by Aspect. Points are in unit coordinates, 0 to 1 on each axis with Y
 * pointing up. ToScreen maps them into CellBounds, and ToCell maps a screen point back, clamped to
 * that range. Only setting Tracks requests a redraw, so changes to Preview, Selected or Aspect
 * appear at the next render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using TELVIBEX.Core.Laser;

namespace TELVIBEX.Interaction.Editors.Shapes;

internal sealed class QrModulePatternCanvas : FrameworkElement
{
    private IReadOnlyList<LaserTrack> _Tracks = [];

	internal IReadOnlyList<LaserTrack> Tracks
    {
        get => _Tracks;
        set
        {
            // Null becomes an empty list so OnRender can read Count without a check.
            _Tracks = value ?? [];
            InvalidateVisual();
        }
    }

    internal IReadOnlyList<Occt.Pnt> Preview { get; set; } = [];
    /// <summary>
    /// Index into Tracks of the highlighted track; -1 matches no index, so nothing is highlighted.
    /// </summary>
    internal int Selected { get; set; } = -1;
    internal double Aspect { get; set; } = 1;

    internal Rect CellBounds
    {
        get
        {
            // Leaves a 12-pixel margin on each side, and Math.Max keeps both sides at least 1 so
            // the ratio below never divides by zero.
            double width = Math.Max(1, ActualWidth - 24);
            double height = Math.Max(1, ActualHeight - 24);
            double cellAspect = double.IsFinite(Aspect) && Aspect > 0 ? Aspect : 1;
            // Shrinks whichever side is too long for the ratio. Example: 424 by 224 with Aspect 1
            // gives 400 by 200; 2 exceeds 1, so width becomes 200 and the cell sits at (112, 12).
            if (width / height > cellAspect)
            {
                width = height * cellAspect;
            }
            else
            {
                height = width / cellAspect;
            }

            return new Rect((ActualWidth - width) / 2, (ActualHeight - height) / 2, width, height);
        }
    }

    /// <summary>
    /// Flips Y because screen Y grows downward, and clamps so that clicks outside the cell land on
    /// its edge.
    /// </summary>
    internal Point ToCell(Point screen)
    {
        Rect cell = CellBounds;
        return new Point(
            Math.Clamp((screen.X - cell.Left) / cell.Width, 0, 1),
            Math.Clamp(1 - (screen.Y - cell.Top) / cell.Height, 0, 1));
    }

    private Point ToScreen(Occt.Pnt point)
    {
        Rect cell = CellBounds;
        return new Point(
            cell.Left + point.X * cell.Width,
            cell.Bottom - point.Y * cell.Height);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(Brushes.WhiteSmoke, null, new Rect(RenderSize));
        Rect cell = CellBounds;
        dc.DrawRectangle(Brushes.White, new Pen(Brushes.SlateGray, 1), cell);

        Pen grid = new(Brushes.Gainsboro, 0.5);
        for (int index = 1; index < 10; index++)
        {
            double x = cell.Left + cell.Width * index / 10;
            double y = cell.Top + cell.Height * index / 10;
            dc.DrawLine(grid, new Point(x, cell.Top), new Point(x, cell.Bottom));
            dc.DrawLine(grid, new Point(cell.Left, y), new Point(cell.Right, y));
        }

        for (int index = 0; index < Tracks.Count; index++)
        {
            LaserTrack? track = Tracks[index];
            // Null tracks and tracks without a point list are skipped.
            if (track?.Points is null)
            {
                continue;
            }

            SolidColorBrush brush = index == Selected ? Brushes.DarkOrange : Brushes.SteelBlue;
            // Point clouds and single points are drawn as dots, since a one-point line has no
            // length.
            if (track.IsPointCloud || track.Points.Count == 1)
            {
                foreach (Occt.Pnt point in track.Points)
                {
                    dc.DrawEllipse(brush, null, ToScreen(point), 2.6, 2.6);
                }
            }
            else
            {
                DrawPath(dc, track.Points, track.IsClosed, new Pen(brush, index == Selected ? 2 : 1.3));
            }
        }

        if (Preview.Count > 0)
        {
            DrawPath(dc, Preview, false, new Pen(Brushes.RoyalBlue, 1.2) { DashStyle = DashStyles.Dash });
        }
    }

    /// <summary>
    /// Zero points draw nothing and one point draws a small dot; otherwise draws one unfilled
    /// polyline, joined back to its start when closed is true.
    /// </summary>
    private void DrawPath(DrawingContext dc, IReadOnlyList<Occt.Pnt> points, bool closed, Pen pen)
    {
        if (points.Count == 0)
        {
            return;
        }

        if (points.Count == 1)
        {
            dc.DrawEllipse(pen.Brush, null, ToScreen(points[0]), 2, 2);
            return;
        }

        StreamGeometry geometry = new();
        using (StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(ToScreen(points[0]), false, closed);
            context.PolyLineTo(points.Skip(1).Select(ToScreen).ToArray(), true, false);
        }

        // Freezing makes the geometry read-only, so WPF need not track changes to it.
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }
}
