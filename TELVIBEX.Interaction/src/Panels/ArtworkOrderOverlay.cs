using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TELVIBEX.Interaction.Utilities;

namespace TELVIBEX.Interaction.Panels
{
    /// <summary>
    /// Numbers the artwork over the view in the order it will be marked, while the artwork-order
    /// overlay is on (<see cref="SelectionSortService.DocumentOrder"/>). Camera moves raise no
    /// event, so it redraws on each rendered frame while it has numbers to show.
    /// </summary>
    public sealed class ArtworkOrderOverlay : FrameworkElement
    {
        private static readonly Typeface _Typeface = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        private bool _Rendering;

        public ArtworkOrderOverlay()
        {
            IsHitTestVisible = false;
            Loaded += (_, _) =>
            {
                SelectionSortService.DocumentOrderChanged += _OrderChanged;
                _OrderChanged(null, EventArgs.Empty);
            };
            Unloaded += (_, _) =>
            {
                SelectionSortService.DocumentOrderChanged -= _OrderChanged;
                _SetRendering(false);
            };
        }

        private void _OrderChanged(object sender, EventArgs e)
        {
            _SetRendering(SelectionSortService.DocumentOrder.Count > 0);
            InvalidateVisual();
        }

        private void _SetRendering(bool rendering)
        {
            if (rendering == _Rendering)
                return;
            _Rendering = rendering;
            if (rendering)
                CompositionTarget.Rendering += _OnRendering;
            else
                CompositionTarget.Rendering -= _OnRendering;
        }

        private void _OnRendering(object sender, EventArgs e) => InvalidateVisual();

        protected override void OnRender(DrawingContext dc)
        {
            var controller = (DataContext as ViewportPanelModel)?.ViewportController;
            var order = SelectionSortService.DocumentOrder;
            if (controller == null || order.Count == 0)
                return;
            var dpi = VisualTreeHelper.GetDpi(this);
            for (int index = 0; index < order.Count; index++)
            {
                var body = order[index];
                // Only the artwork of the workspace this view shows is numbered.
                if (!ReferenceEquals(body.Model, controller.WorkspaceController?.Workspace?.Model))
                    continue;
                var place = LightweightBoundsHelper.TryGetWorldCenter(body, out var center) ? center : body.Position;
                if (!controller.PointToScreen(place, out int x, out int y))
                    continue;
                var text = new FormattedText((index + 1).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, _Typeface, 12, Brushes.White, dpi.PixelsPerDip);
                // PointToScreen gives device pixels; the overlay draws in device-independent units.
                var at = new Point(x / dpi.DpiScaleX - text.Width / 2, y / dpi.DpiScaleY - text.Height / 2);
                dc.DrawRoundedRectangle(Brushes.RoyalBlue, null, new Rect(at.X - 3, at.Y - 1, text.Width + 6, text.Height + 2), 3, 3);
                dc.DrawText(text, at);
            }
        }
    }
}
