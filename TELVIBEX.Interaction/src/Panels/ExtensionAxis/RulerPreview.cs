/*
 * Draws a dark preview of extension-axis ruler ticks from a bound collection of tick items. The
 * ruler type property picks a straight layout, a single-circle layout or a double-circle layout.
 * Dependency property changes invalidate rendering, and a weak collection-changed subscription
 * redraws when the collection itself changes. OnRender first paints the background and a dashed
 * red centre crosshair. It then shows a centred localized hint when there are no items, or hands
 * off to one of three layout methods. Each layout walks every item, drawing a long labelled tick
 * every fifth tick and shorter unlabelled ticks between.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 外部轴标尺预览控件
    /// 显示直线/圆盘/管材刻度的预览效果
    /// </summary>
    public class RulerPreview : FrameworkElement
    {
        /// <summary>
        /// Affects both measure and render. Its change callback moves the collection-changed
        /// subscription from the old collection to the new one.
        /// </summary>
        public static readonly DependencyProperty TickItemsProperty =
            DependencyProperty.Register(nameof(TickItems),
                typeof(ObservableCollection<RulerTickItem>),
                typeof(RulerPreview),
                new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
                    OnTickItemsChanged));

        /// <summary>
        /// Selects the layout in OnRender; a value outside the three handled cases leaves only the
        /// background and crosshair.
        /// </summary>
        public static readonly DependencyProperty RulerTypeProperty =
            DependencyProperty.Register(nameof(RulerType),
                typeof(RulerType),
                typeof(RulerPreview),
                new FrameworkPropertyMetadata(RulerType.Linear,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Read only by the linear layout, where it sets the pixels-per-unit scale; disk and ring
        /// layouts size themselves from the control alone.
        /// </summary>
        public static readonly DependencyProperty WorkDiameterProperty =
            DependencyProperty.Register(nameof(WorkDiameter),
                typeof(double),
                typeof(RulerPreview),
                new FrameworkPropertyMetadata(50.0,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty MoveDistanceProperty =
            DependencyProperty.Register(nameof(MoveDistance),
                typeof(double),
                typeof(RulerPreview),
                new FrameworkPropertyMetadata(5.0,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty CurrentPositionProperty =
            DependencyProperty.Register(nameof(CurrentPosition),
                typeof(double),
                typeof(RulerPreview),
                new FrameworkPropertyMetadata(0.0,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        private readonly Pen _gridPen;
        private readonly Pen _tickPen;
        private readonly Pen _crosshairPen;
        private readonly Brush _tickBrush;
        private readonly Typeface _typeface;

        public ObservableCollection<RulerTickItem> TickItems
        {
            get => (ObservableCollection<RulerTickItem>)GetValue(TickItemsProperty);
            set => SetValue(TickItemsProperty, value);
        }

        public RulerType RulerType
        {
            get => (RulerType)GetValue(RulerTypeProperty);
            set => SetValue(RulerTypeProperty, value);
        }

        public double WorkDiameter
        {
            get => (double)GetValue(WorkDiameterProperty);
            set => SetValue(WorkDiameterProperty, value);
        }

        public double MoveDistance
        {
            get => (double)GetValue(MoveDistanceProperty);
            set => SetValue(MoveDistanceProperty, value);
        }

        public double CurrentPosition
        {
            get => (double)GetValue(CurrentPositionProperty);
            set => SetValue(CurrentPositionProperty, value);
        }

        public RulerPreview()
        {
            _gridPen = new Pen(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), 0.5);
        }

        private static void OnTickItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var preview = (RulerPreview)d;
            // Unsubscribe from the old collection first so it no longer triggers redraws of this
            // control. The event manager holds the handler weakly, so a long-lived collection does
            // not keep the control alive.
            if (e.OldValue is INotifyCollectionChanged oldCollection)
            {
                CollectionChangedEventManager.RemoveHandler(oldCollection, preview.OnCollectionChanged);
            }
            if (e.NewValue is INotifyCollectionChanged newCollection)
            {
                CollectionChangedEventManager.AddHandler(newCollection, preview.OnCollectionChanged);
            }
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove, replace, move or reset redraws the whole preview; the control is
            // not measured again.
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Under unbounded space, for example inside a ScrollViewer or StackPanel, fall back to
            // 800 x 320; otherwise claim all the space offered.
            double width = double.IsInfinity(availableSize.Width) ? 800 : availableSize.Width;
            double height = double.IsInfinity(availableSize.Height) ? 320 : availableSize.Height;
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            return finalSize;
        }

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth;
            double height = ActualHeight;
            // A zero-size control, for example before the first arrange, draws nothing.
            if (width < 1 || height < 1)
                return;

            // 背景
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(30, 30, 30)), null, new Rect(0, 0, width, height));

            // 十字中心线
            var crosshairPen = new Pen(new SolidColorBrush(Color.FromArgb(128, 255, 0, 0)), 1)
            {
                DashStyle = new DashStyle(new double[] { 4, 4 }, 0)
            };
            dc.DrawLine(crosshairPen, new Point(0, height / 2), new Point(width, height / 2));
            dc.DrawLine(crosshairPen, new Point(width / 2, 0), new Point(width / 2, height));

            // An unset or empty collection shows the hint centred on the crosshair and skips the
            // layouts.
            if (TickItems == null || TickItems.Count == 0)
            {
                var hint = new FormattedText(
                    Tr.T("ExtAxis_NoTickData"),
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Microsoft YaHei"),
                    14,
                    new SolidColorBrush(Colors.Gray),
                    DpiScaleHelper.GetEffectiveDpi(this).PixelsPerDip);
                dc.DrawText(hint, new Point(width / 2 - hint.Width / 2, height / 2 - hint.Height / 2));
                return;
            }

            switch (RulerType)
            {
                case RulerType.Linear:
                    DrawLinearPreview(dc, width, height);
                    break;
                case RulerType.Disk:
                    DrawDiskPreview(dc, width, height);
                    break;
                case RulerType.Ring:
                    DrawRingPreview(dc, width, height);
                    break;
            }
        }

        private void DrawLinearPreview(DrawingContext dc, double w, double h)
        {
            var majorPen = new Pen(Brushes.White, 1.5);
            var minorPen = new Pen(new SolidColorBrush(Color.FromArgb(180, 200, 200, 200)), 1);
            var tickNumBrush = Brushes.White;

            foreach (var item in TickItems)
            {
                // Items with no ticks or a non-positive step are skipped. This also guarantees x
                // grows with i, which the break below relies on.
                if (item.TickCount <= 0 || item.PositionIncrement <= 0)
                    continue;

                // Fits WorkDiameter units into 80% of the shorter side, and a WorkDiameter under 1
                // counts as 1. Example: 800 x 320 with diameter 50 gives 320 / 50 * 0.8 = 5.12 px
                // per unit, with the origin at x = 80.
                double scale = Math.Min(w, h) / Math.Max(WorkDiameter, 1) * 0.8;
                double originX = w * 0.1;
                double centerY = h * 0.5;

                for (int i = 0; i < item.TickCount; i++)
                {
                    // Example with the scale above: start 0, increment 2 and i = 3 give 80 + 6 *
                    // 5.12 = 110.72.
                    double x = originX + (item.StartTickPosition + i * item.PositionIncrement) * scale;
                    // Stop at 95% of the width (760 px for 800). Positions only grow, so no later
                    // tick of this item could fit either.
                    if (x > w * 0.95)
                        break;

                    // Ticks 0, 5, 10 and so on are major: longer, heavier and labelled.
                    bool isMajor = i % 5 == 0;
                    double tickLength = isMajor ? 20 : 10;
                    Pen pen = isMajor ? majorPen : minorPen;

                    // The tick spans the item's Y range scaled and centred on the horizontal
                    // centre line. The sign of EndY - StartY makes no difference because of the
                    // Abs check below.
                    double top = centerY - (item.EndY - item.StartY) * scale / 2;
                    double bottom = centerY + (item.EndY - item.StartY) * scale / 2;
                    // A span under 2 px, such as StartY equal to EndY, falls back to a fixed 20 px
                    // major or 10 px minor tick.
                    if (Math.Abs(bottom - top) < 2)
                    {
                        top = centerY - tickLength / 2;
                        bottom = centerY + tickLength / 2;
                    }

                    dc.DrawLine(pen, new Point(x, top), new Point(x, bottom));

                    if (isMajor)
                    {
                        double value = item.StartTickValue + i * item.TickValueIncrement;
                        // Example: DecimalPlaces 2 and value 12.5 give "12.50", using the current
                        // culture's decimal separator.
                        string format = "F" + item.DecimalPlaces.ToString();
                        var label = new FormattedText(
                            value.ToString(format),
                            CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            new Typeface("Consolas"),
                            9,
                            tickNumBrush,
                            DpiScaleHelper.GetEffectiveDpi(this).PixelsPerDip);
                        // The label is centred horizontally under the tick, 2 px below its bottom
                        // end.
                        dc.DrawText(label, new Point(x - label.Width / 2, bottom + 2));
                    }
                }
            }
        }

        private void DrawDiskPreview(DrawingContext dc, double w, double h)
        {
            double cx = w / 2;
            double cy = h / 2;
            // The radius is 38% of the shorter side, e.g. 121.6 px for 800 x 320.
            double radius = Math.Min(w, h) * 0.38;

            var circlePen = new Pen(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), 1);
            dc.DrawEllipse(null, circlePen, new Point(cx, cy), radius, radius);

            var majorPen = new Pen(Brushes.White, 1.5);
            var minorPen = new Pen(new SolidColorBrush(Color.FromArgb(180, 200, 200, 200)), 1);
            var tickNumBrush = Brushes.White;

            foreach (var item in TickItems)
            {
                if (item.TickCount <= 0)
                    continue;

                double step = item.PositionIncrement;
                // Positions are degrees here. A non-positive step spreads the ticks evenly round
                // the full circle, e.g. 36 ticks come out 10° apart.
                if (step <= 0)
                    step = 360.0 / item.TickCount;

                for (int i = 0; i < item.TickCount; i++)
                {
                    // Subtracting 90° puts position 0 at the top. Because screen Y points down,
                    // increasing positions run clockwise.
                    double angle = (item.StartTickPosition + i * step - 90) * Math.PI / 180;
                    bool isMajor = i % 5 == 0;
                    // Tick lengths scale with the radius: 18.24 px major and about 9.73 px minor
                    // for a radius of 121.6.
                    double tickLength = isMajor ? radius * 0.15 : radius * 0.08;
                    Pen pen = isMajor ? majorPen : minorPen;

                    // Ticks run inward from 2 px inside the outline, so they never touch the
                    // circle.
                    double outerR = radius - 2;
                    double innerR = outerR - tickLength;
                    double x1 = cx + outerR * Math.Cos(angle);
                    double y1 = cy + outerR * Math.Sin(angle);
                    double x2 = cx + innerR * Math.Cos(angle);
                    double y2 = cy + innerR * Math.Sin(angle);
                    dc.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));

                    if (isMajor)
                    {
                        double value = item.StartTickValue + i * item.TickValueIncrement;
                        string format = "F" + item.DecimalPlaces.ToString();
                        var label = new FormattedText(
                            value.ToString(format),
                            CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            new Typeface("Consolas"),
                            8,
                            tickNumBrush,
                            DpiScaleHelper.GetEffectiveDpi(this).PixelsPerDip);
                        // Labels sit 12 px further in than the tick's inner end, centred on that
                        // point.
                        double labelR = innerR - 12;
                        double lx = cx + labelR * Math.Cos(angle) - label.Width / 2;
                        double ly = cy + labelR * Math.Sin(angle) - label.Height / 2;
                        dc.DrawText(label, new Point(lx, ly));
                    }
                }
            }
        }

        private void DrawRingPreview(DrawingContext dc, double w, double h)
        {
            double cx = w / 2;
            double cy = h / 2;
            double outerRadius = Math.Min(w, h) * 0.38;
            // The inner circle is 60% of the outer, e.g. 72.96 px for an outer radius of 121.6.
            double innerRadius = outerRadius * 0.6;

            var circlePen = new Pen(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), 1);
            dc.DrawEllipse(null, circlePen, new Point(cx, cy), outerRadius, outerRadius);
            dc.DrawEllipse(null, circlePen, new Point(cx, cy), innerRadius, innerRadius);

            var majorPen = new Pen(Brushes.White, 1.5);
            var minorPen = new Pen(new SolidColorBrush(Color.FromArgb(180, 200, 200, 200)), 1);
            var tickNumBrush = Brushes.White;

            foreach (var item in TickItems)
            {
                if (item.TickCount <= 0)
                    continue;

                double step = item.PositionIncrement;
                // As in the disk layout, a non-positive step spreads the ticks evenly over 360°.
                if (step <= 0)
                    step = 360.0 / item.TickCount;

                for (int i = 0; i < item.TickCount; i++)
                {
                    double angle = (item.StartTickPosition + i * step - 90) * Math.PI / 180;
                    bool isMajor = i % 5 == 0;
                    Pen pen = isMajor ? majorPen : minorPen;

                    // Every tick, major or minor, spans the band between the two circles, inset 2
                    // px from each edge.
                    double x1 = cx + (outerRadius - 2) * Math.Cos(angle);
                    double y1 = cy + (outerRadius - 2) * Math.Sin(angle);
                    double x2 = cx + (innerRadius + 2) * Math.Cos(angle);
                    double y2 = cy + (innerRadius + 2) * Math.Sin(angle);
                    dc.DrawLine(pen, new Point(x1, y1), new Point(x2, y2));

                    if (isMajor)
                    {
                        double value = item.StartTickValue + i * item.TickValueIncrement;
                        string format = "F" + item.DecimalPlaces.ToString();
                        var label = new FormattedText(
                            value.ToString(format),
                            CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            new Typeface("Consolas"),
                            8,
                            tickNumBrush,
                            DpiScaleHelper.GetEffectiveDpi(this).PixelsPerDip);
                        // Labels are centred mid-band, so they are drawn over their own major
                        // tick. Example: radii 121.6 and 72.96 give 97.28.
                        double labelR = (outerRadius + innerRadius) / 2;
                        double lx = cx + labelR * Math.Cos(angle) - label.Width / 2;
                        double ly = cy + labelR * Math.Sin(angle) - label.Height / 2;
                        dc.DrawText(label, new Point(lx, ly));
                    }
                }
            }
        }
    }
}
