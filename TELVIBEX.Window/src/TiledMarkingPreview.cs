/*
 * Draws a scaled overview of a whole tiled marking plan and lets a click pick a tile. Update
 * stores the plan, pen groups, active tile and optional outside-artwork box, then requests a
 * repaint. OnRender fits the plan's field into the control with a y-flipped millimetre-to-pixel
 * mapping and draws, in order: the border, seam regions, guide lines, tracks under a shared
 * drawing budget, the active outline, the workpiece envelope, tile labels and the reference
 * markers. Clicks invert the same mapping and raise TileSelected. Cached label and hint text is
 * dropped on unload or when the plan is cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using TELVIBEX.Occt;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Resources.Localization;
namespace TELVIBEX.Window
{
    /// <summary>Lightweight full-plan visualization for very large tiling jobs.</summary>
    public sealed class TiledMarkingPreview : FrameworkElement
    {
        /// <summary>
        /// _compensated holds the active tile's own groups, used only when the plan applied
        /// compensation; _outsideArtwork widens the drawn area, turns reference tracks red and
        /// disables tile picking.
        /// </summary>
        private TiledMarkingPlan _plan; private IReadOnlyList<TELVIBEXPenGroup> _groups, _compensated; private int _activeIndex = -1; private TiledMarkingBounds? _outsideArtwork;
        internal bool ShowReferenceMarkers { get; set; } = true;
        internal bool SimplePresentation { get; set; }
        private readonly TiledMarkingTileLabelCache _labels = new();
        private FormattedText _densityHint;
        private string _densityHintText, _densityHintCulture;
        private double _densityHintDpi;
        public TiledMarkingPreview()
        {
            // Cached FormattedText is tied to DPI and culture, so it is released when the control
            // leaves the tree.
            Unloaded += (_,_) => ClearTextCache();
        }
        internal event Action<int> TileSelected;
        internal void Update(TiledMarkingPlan plan, IReadOnlyList<TELVIBEXPenGroup> groups, int activeIndex = -1, TiledMarkingBounds? outsideArtwork = null)
        { _plan = plan; _groups = groups; _activeIndex = activeIndex; _outsideArtwork = outsideArtwork;
          // Stays null unless compensation was applied and activeIndex names an existing tile;
          // render uses null to skip the compensated pass.
          _compensated = plan?.CompensationApplied == true && activeIndex >= 0 && activeIndex < plan.Tiles.Count ? plan.GetTileGroups(plan.Tiles[activeIndex]) : null;
          if (plan is null) ClearTextCache();
          InvalidateVisual(); }
        private void ClearTextCache()
        {
            _labels.Clear();
            _densityHint = null;
            _densityHintText = _densityHintCulture = null;
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // With outside artwork the render maps a widened box, but this method maps FieldBounds
            // only, so clicks are ignored then to avoid picking the wrong tile.
            if (_plan is null || _outsideArtwork.HasValue || ActualWidth < 40 || ActualHeight < 40) return;
            // Same fit as OnRender without outside artwork: 16 px margin per side, and Math.Max(1,
            // …) avoids dividing by a zero-size field; e.g. width 432 and a 200 mm field gives
            // scale 2.
            var b = _plan.FieldBounds; double scale = Math.Min((ActualWidth - 32) / Math.Max(1, b.Width), (ActualHeight - 32) / Math.Max(1, b.Height));
            Point point = e.GetPosition(this);
            // Inverse of Map: the pixel offset from the centred field is divided by scale, and y
            // is subtracted from MaxY because screen y grows downward.
            double x = b.MinX + (point.X - (ActualWidth - b.Width * scale) / 2) / scale, y = b.MaxY - (point.Y - (ActualHeight - b.Height * scale) / 2) / scale;
            // The first tile claiming the artwork point wins; a point no tile owns raises nothing
            // and leaves the event unhandled.
            var tile = _plan.Tiles.FirstOrDefault(t => _plan.OwnsArtworkPoint(t, x, y)); if (tile is null) return;
            TileSelected?.Invoke(tile.Index); e.Handled = true;
        }
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (_plan is null || ActualWidth < 40 || ActualHeight < 40) return;
            // Outside artwork widens the view to the union of both boxes so the stray artwork
            // stays visible.
            var bounds = _plan.FieldBounds; if (_outsideArtwork is { } outside)
                bounds = new TiledMarkingBounds(Math.Min(bounds.MinX, outside.MinX), Math.Min(bounds.MinY, outside.MinY), Math.Max(bounds.MaxX, outside.MaxX), Math.Max(bounds.MaxY, outside.MaxY));
            double scale = Math.Min((ActualWidth - 32) / Math.Max(1, bounds.Width), (ActualHeight - 32) / Math.Max(1, bounds.Height));
            double left = (ActualWidth - bounds.Width * scale) / 2, top = (ActualHeight - bounds.Height * scale) / 2;
            // Millimetres to pixels: x grows right from MinX, y is flipped so MaxY sits at the top
            // edge.
            Point Map(double x, double y) => new(left + (x - bounds.MinX) * scale, top + (bounds.MaxY - y) * scale);
            var border = new Pen(new SolidColorBrush(Color.FromRgb(0x98,0xB1,0xD2)), 1); dc.DrawRectangle(null, border, new Rect(Map(bounds.MinX, bounds.MaxY), Map(bounds.MaxX, bounds.MinY)));
            // Coloured region fills are drawn only for straight seams; in simple presentation they
            // are transparent.
            foreach (var region in TiledMarkingPalette.Regions(_plan.Tiles, _plan.Columns, _plan.Rows).Where(_ => _plan.SeamStyle == TileSeamStyle.Straight))
                dc.DrawRectangle(SimplePresentation ? Brushes.Transparent : region.Color, null, new Rect(Map(region.Bounds.MinX, region.Bounds.MaxY), Map(region.Bounds.MaxX, region.Bounds.MinY)));
            void DrawGuideLine(bool vertical, double at)
            {
                Point? previous = null;
                // Seam lines span the artwork Bounds rather than FieldBounds and follow the plan's
                // seam style, width and period.
                foreach (var p in TiledSeamGeometry.PreviewLine(vertical, at, vertical ? _plan.Bounds.MinY : _plan.Bounds.MinX, vertical ? _plan.Bounds.MaxY : _plan.Bounds.MaxX, _plan.SeamStyle, _plan.SeamWidthMm, _plan.SeamPeriodMm))
                {
                    var current = Map(p.X, p.Y); if (previous is { } start) dc.DrawLine(border, start, current); previous = current;
                }
            }
            // Row 0 supplies the vertical seam positions (each tile's right edge) and column 0 the
            // horizontal ones (each tile's top edge); at most 128 are sampled per axis.
            var xAxisTiles = _plan.Tiles.Where(tile => tile.Row == 0).OrderBy(tile => tile.Column).ToArray();
            var yAxisTiles = _plan.Tiles.Where(tile => tile.Column == 0).OrderBy(tile => tile.Row).ToArray();
            var labelBudget = 128;
            foreach (int index in TiledMarkingViewportOverlay.SampleIndices(xAxisTiles.Length - 1, labelBudget))
                DrawGuideLine(true, xAxisTiles[index].Bounds.MaxX);
            foreach (int index in TiledMarkingViewportOverlay.SampleIndices(yAxisTiles.Length - 1, labelBudget))
                DrawGuideLine(false, yAxisTiles[index].Bounds.MaxY);
            var trackPen = new Pen(_outsideArtwork.HasValue ? Brushes.Firebrick : new SolidColorBrush(Color.FromRgb(0x2C,0x4B,0x71)), _outsideArtwork.HasValue ? 2.0 : 1.0);
            // One budget counts both tracks and points; with compensated tracks present, reference
            // drawing stops once it falls to half, leaving the rest for the active tile.
            int budget = 30000, compensatedBudget = _compensated is null ? budget : budget / 2; bool markVisible = false;
            // Reference tracks are drawn at their own coordinates with no offset and flagged
            // false.
            var reference = (_groups ?? Array.Empty<TELVIBEXPenGroup>()).SelectMany(g => g.Tracks).Select(t => (t, 0d, 0d, false));
            // Clamped so an index of -1 still reads a tile; its mark centre matters only for
            // compensated tracks, which exist only for a valid index.
            var active = _plan.Tiles[Math.Clamp(_activeIndex, 0, _plan.Tiles.Count - 1)];
            static bool HasLabelSpace(FormattedText label, double paddingX, double paddingY, Rect cell)
                => label.Width + paddingX * 2 <= cell.Width
                   && label.Height + paddingY * 2 <= cell.Height;
            // Compensated tracks are local to the active tile, so they are shifted by its mark
            // centre and flagged true to use the green pen.
            var displayed = _compensated?.SelectMany(g => g.Tracks).Select(t => (t, active.MarkCenterX, active.MarkCenterY, true)) ?? Array.Empty<(LaserTrack, double, double, bool)>();
            foreach (var item in reference.Concat(displayed))
            {
                // At the first compensated track the budget is reset to 15000, whatever the
                // reference pass left.
                if (item.Item4 && !markVisible) { budget = 15000; markVisible = true; }
                var track = item.Item1; var pen = item.Item4 ? new Pen(Brushes.SeaGreen, 1.8) : trackPen;
                Point To(Pnt p) => Map(p.X + item.Item2, p.Y + item.Item3);
                // Reference tracks are skipped once the shared budget is down to the reserved
                // half.
                if (track.Points is null || track.Points.Count == 0 || (!item.Item4 && _compensated is not null && budget <= compensatedBudget)) continue;
                // Compensated tracks come last, so running out there ends the loop; reference
                // tracks just keep skipping.
                if (budget <= 0) { if (item.Item4) break; continue; } budget--;
                // Thins long tracks to about min(budget, 2000) points; e.g. 10000 points with
                // budget 5000 gives step 5.
                int step = Math.Max(1, track.Points.Count / Math.Max(1, Math.Min(budget, 2000)));
                // Point clouds, dot mode and single points are drawn as 1.3 px dots instead of
                // lines.
                if (track.IsPointCloud || track.IsDotMode || track.Points.Count == 1)
                    for (int i = 0; i < track.Points.Count && budget > 0; i += step, budget--)
                        dc.DrawEllipse(pen.Brush, null, To(track.Points[i]), 1.3, 1.3);
                else
                {
                    // After stepping, the last point is always appended so the line reaches the
                    // track's true end; the figure is unfilled, closed only for closed tracks, and
                    // frozen before drawing.
                    var g = new StreamGeometry(); using (var c = g.Open())
                    { c.BeginFigure(To(track.Points[0]), false, track.IsClosed); for (int i = step; i < track.Points.Count && budget > 0; i += step, budget--) c.LineTo(To(track.Points[i]), true, false); var e = track.Points[^1]; c.LineTo(To(e), true,false); } g.Freeze(); dc.DrawGeometry(null, pen, g); }
            }
            if (_activeIndex >= 0 && _activeIndex < _plan.Tiles.Count)
            { var ab = _plan.Tiles[_activeIndex].FieldBounds; dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(0x2B,0x69,0xB9)), 2.4), new Rect(Map(ab.MinX, ab.MaxY), Map(ab.MaxX, ab.MinY))); }
            // The dashed envelope marks the artwork bounds when the workpiece size is fixed or the
            // plan has no source points.
            if (_plan.HasFixedWorkpieceBounds || _plan.SourcePointCount == 0)
            {
                var artworkBounds = _plan.Bounds;
                var envelopePen = new Pen(new SolidColorBrush(Color.FromRgb(0xCD,0x6E,0x16)), 2.0) { DashStyle = DashStyles.Dash };
                dc.DrawRectangle(null, envelopePen, new Rect(Map(artworkBounds.MinX, artworkBounds.MaxY), Map(artworkBounds.MaxX, artworkBounds.MinY)));
            }
            double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            var viewport = new Rect(0, 0, ActualWidth, ActualHeight);
            var activeSimpleLabel = new SolidColorBrush(Color.FromRgb(0x21, 0x48, 0x81));
            var normalSimpleLabel = new SolidColorBrush(Color.FromRgb(0x65, 0x75, 0x8B));
            // Set by DrawTileLabel when any visible tile cannot fit even the fallback label.
            bool labelsNeedMoreSpace = false;

            // Draw every other tile's label first, then the active one above its neighbors.
            foreach (var tile in _plan.Tiles)
            {
                if (tile.Index == _activeIndex) continue;
                DrawTileLabel(tile);
            }

            if (_activeIndex >= 0 && _activeIndex < _plan.Tiles.Count)
                DrawTileLabel(_plan.Tiles[_activeIndex]);

            // The first execution tile, not tile 0, places the first-mark reference marker.
            var firstTile = _plan.ExecutionTiles.First();
            if (ShowReferenceMarkers)
            {
                var datum = Map(_plan.TableReferenceX, _plan.TableReferenceY);
                var first = Map(firstTile.MarkCenterX, firstTile.MarkCenterY);
                TiledMarkingReferenceDrawing.Draw(dc, datum, first, pixelsPerDip);
            }

            void DrawTileLabel(TiledMarkingTile tile)
            {
                // Cells entirely outside the control are skipped before any text work.
                var cell = new Rect(Map(tile.Bounds.MinX, tile.Bounds.MaxY), Map(tile.Bounds.MaxX, tile.Bounds.MinY));
                if (!viewport.IntersectsWith(cell)) return;

                bool active = tile.Index == _activeIndex;
                var label = _labels.Get(tile.Index, pixelsPerDip, false);
                // The active label gets tighter padding so it fits in smaller cells than its
                // neighbours.
                double paddingX = active ? 2 : 3, paddingY = active ? 1 : 2;
                // If the default label does not fit with padding, the cached variant requested
                // with true is tried before giving up.
                if (!HasLabelSpace(label, paddingX, paddingY, cell))
                    label = _labels.Get(tile.Index, pixelsPerDip, true);
                if (!HasLabelSpace(label, paddingX, paddingY, cell))
                {
                    labelsNeedMoreSpace = true;
                    return;
                }

                var center = new Point(cell.X + cell.Width / 2, cell.Y + cell.Height / 2);
                var labelBounds = new Rect(center.X - label.Width / 2 - paddingX, center.Y - label.Height / 2 - paddingY,
                    label.Width + paddingX * 2, label.Height + paddingY * 2);
                // A label that would poke past the control edge is dropped rather than clipped.
                if (!viewport.Contains(labelBounds)) return;
                // Simple presentation replaces palette colours with a darker blue for the active
                // tile and slate grey for the rest.
                dc.DrawRoundedRectangle(!SimplePresentation ? TiledMarkingPalette.LabelBrush(tile, _plan.Columns, _plan.Rows)
                    : active ? activeSimpleLabel : normalSimpleLabel, null, labelBounds, 3, 3);
                dc.DrawText(label, new Point(center.X - label.Width / 2, center.Y - label.Height / 2));
            }

            if (labelsNeedMoreSpace)
                DrawDensityHint(dc, pixelsPerDip);
        }

        private void DrawDensityHint(DrawingContext dc, double pixelsPerDip)
        {
            string text = TilingText.T("TileLabelsPreviewHint");
            string culture = CultureInfo.CurrentCulture.Name;
            // The hint text is rebuilt only when its localized string, culture or DPI differs from
            // the cached one.
            if (_densityHint is null || _densityHintText != text || _densityHintCulture != culture || _densityHintDpi != pixelsPerDip)
            {
                _densityHint = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 10, Brushes.SlateGray, pixelsPerDip) { MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
                _densityHintText = text; _densityHintCulture = culture; _densityHintDpi = pixelsPerDip;
            }
            // Width is set on every draw because the control can resize without rebuilding the
            // text; one line with an ellipsis keeps it to a single row.
            _densityHint.MaxTextWidth = Math.Max(1, ActualWidth - 16);
            // Centred at the bottom, but never closer than 8 px to the left edge nor above the
            // top.
            dc.DrawText(_densityHint, new Point(Math.Max(8, (ActualWidth - _densityHint.Width) / 2), Math.Max(0, ActualHeight - _densityHint.Height - 1)));
        }
    }
}
