/*
 * Renders a zoomable, pannable preview of a shape outline with centre axes, evenly spaced vertical
 * division lines and a current-position marker, all in world millimetres. Each bound value arrives
 * through a dependency property marked AffectsRender, so any change repaints. OnRender maps world
 * to screen through one matrix built from BaseScale times _zoom and the _panX/_panY origin, and
 * the wheel and drag handlers only change those three fields. Pens are rebuilt when the effective
 * scale changes, with widths divided by the scale so strokes keep a steady screen width. Without
 * usable geometry a screen-space circle fallback is drawn instead.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    public class DivideLinePreview : FrameworkElement
    {
        // ==================== 依赖属性定义 ====================

        public static readonly DependencyProperty ShapeGeometryProperty =
            DependencyProperty.Register(
                nameof(ShapeGeometry),
                typeof(Geometry),
                typeof(DivideLinePreview),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Bounds of ShapeGeometry in world millimetres. An empty or zero-size rectangle sends
        /// rendering to the circle fallback, and on first layout its width and height set the
        /// fit-to-canvas zoom.
        /// </summary>
        public static readonly DependencyProperty ShapeBoundsProperty =
            DependencyProperty.Register(
                nameof(ShapeBounds),
                typeof(Rect),
                typeof(DivideLinePreview),
                new FrameworkPropertyMetadata(Rect.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Half of this value limits how far division lines reach from x = 0. With the default 20
        /// and MotionStep 5, lines sit at ±5 and ±10.
        /// </summary>
        public static readonly DependencyProperty WorkDiameterProperty =
            DependencyProperty.Register(
                nameof(WorkDiameter),
                typeof(double),
                typeof(DivideLinePreview),
                new FrameworkPropertyMetadata(20.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Spacing between division lines in world millimetres. Zero or a negative value draws no
        /// division lines in either render path.
        /// </summary>
        public static readonly DependencyProperty MotionStepProperty =
            DependencyProperty.Register(
                nameof(MotionStep),
                typeof(double),
                typeof(DivideLinePreview),
                new FrameworkPropertyMetadata(
                    5.0,
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    (d, e) => ((DivideLinePreview)d).InvalidateVisual()));

        public static readonly DependencyProperty DivideLineCountProperty =
            DependencyProperty.Register(
                nameof(DivideLineCount),
                typeof(int),
                typeof(DivideLinePreview),
                new FrameworkPropertyMetadata(5, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// World X of the green marker line. Values within 0.001 of zero draw no marker, since that
        /// spot is already on the vertical axis.
        /// </summary>
        public static readonly DependencyProperty CurrentPositionProperty =
            DependencyProperty.Register(
                nameof(CurrentPosition),
                typeof(double),
                typeof(DivideLinePreview),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty AxisDirectionProperty =
            DependencyProperty.Register(
                nameof(AxisDirection),
                typeof(string),
                typeof(DivideLinePreview),
                new FrameworkPropertyMetadata("X", FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// When false, no division lines are drawn in either render path.
        /// </summary>
        public static readonly DependencyProperty MarkByDivideLineProperty =
            DependencyProperty.Register(
                nameof(MarkByDivideLine),
                typeof(bool),
                typeof(DivideLinePreview),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

        public Geometry ShapeGeometry
        {
            get => (Geometry)GetValue(ShapeGeometryProperty);
            set => SetValue(ShapeGeometryProperty, value);
        }

        public Rect ShapeBounds
        {
            get => (Rect)GetValue(ShapeBoundsProperty);
            set => SetValue(ShapeBoundsProperty, value);
        }

        public double WorkDiameter
        {
            get => (double)GetValue(WorkDiameterProperty);
            set => SetValue(WorkDiameterProperty, value);
        }

        public double MotionStep
        {
            get => (double)GetValue(MotionStepProperty);
            set => SetValue(MotionStepProperty, value);
        }

        public int DivideLineCount
        {
            get => (int)GetValue(DivideLineCountProperty);
            set => SetValue(DivideLineCountProperty, value);
        }

        public double CurrentPosition
        {
            get => (double)GetValue(CurrentPositionProperty);
            set => SetValue(CurrentPositionProperty, value);
        }

        public string AxisDirection
        {
            get => (string)GetValue(AxisDirectionProperty);
            set => SetValue(AxisDirectionProperty, value);
        }

        public bool MarkByDivideLine
        {
            get => (bool)GetValue(MarkByDivideLineProperty);
            set => SetValue(MarkByDivideLineProperty, value);
        }

        // ==================== 视图状态 ====================
        private readonly Brush _backgroundBrush;
        /// <summary>
        /// User zoom multiplied with BaseScale to give screen DIP per millimetre. The wheel and the
        /// first-layout fit clamp it to 0.05–50, and ResetView sets it back to 1.
        /// </summary>
        private double _zoom = 1.0;
        /// <summary>
        /// Previous pointer position during a drag. Each move pans by the difference and then
        /// replaces it.
        /// </summary>
        private Point _lastMousePos;
        private bool _isPanning;
        /// <summary>
        /// 坐标原点(0,0)在屏幕上的位置。
        /// 加载后首次布局时自动设为画布中心，双击左键时重置。
        /// </summary>
        private double _panX;
        private double _panY;
        private bool _viewInitialized;  // 是否已经完成初始时的原点设置
        /// <summary>
        /// Scale the current pens were built for. RebuildPensIfNeeded compares against it to skip
        /// rebuilding.
        /// </summary>
        private double _cachedScale;
        private Pen _shapePen;
        private Pen _centerPen;
        private Pen _dividePen;
        private Pen _positionPen;
        /// <summary>
        /// False until the first build, so the first call always creates pens even if _cachedScale
        /// happens to match.
        /// </summary>
        private bool _pensBuilt;

        // 预览缩放基准：1mm = 10 DIP（再乘以用户缩放级别）
        private const double BaseScale = 10.0;

        public DivideLinePreview()
        {
            _backgroundBrush = Brushes.White;
            // Keeps panned content, and lines drawn 1 mm past the visible edges, from painting
            // outside the control.
            ClipToBounds = true;
            Focusable = true;
            // Creates the pens once a size is known. A later size change leaves the scale
            // unchanged, so the rebuild returns early.
            SizeChanged += (s, e) => RebuildPensIfNeeded();
        }

        /// <summary>
        /// 首次布局时，将原点(0,0)设置在画布中心
        /// </summary>
        private void EnsureOriginAtCenter()
        {
            // Runs once. ResetView does not clear the flag, so later renders keep the user's pan
            // and zoom.
            if (_viewInitialized)
                return;

            var w = ActualWidth;
            var h = ActualHeight;
            // Before the first layout the size is zero. Returning without setting the flag lets a
            // later render retry.
            if (w <= 0 || h <= 0)
                return;

            // 将原点放到画布中心
            _panX = w / 2.0;
            _panY = h / 2.0;

            // 自动调整zoom使图形适应画布
            if (!ShapeBounds.IsEmpty && ShapeBounds.Width > 0 && ShapeBounds.Height > 0)
            {
                var margin = 0.9; // 留10%边距
                // Fit example: a 400×300 canvas and 100×50 mm bounds give fitX = 360/1000 = 0.36
                // and fitY = 270/500 = 0.54. The smaller value, 0.36, is taken, so the whole shape
                // fits with 10% to spare.
                var fitZoomX = (w * margin) / (ShapeBounds.Width * BaseScale);
                var fitZoomY = (h * margin) / (ShapeBounds.Height * BaseScale);
                _zoom = Math.Min(fitZoomX, fitZoomY);
                _zoom = Math.Max(0.05, Math.Min(50.0, _zoom));
            }

            _viewInitialized = true;
        }

        /// <summary>
        /// 重置视图: 原点回到画布中心，zoom复位
        /// </summary>
        private void ResetView()
        {
            _zoom = 1.0;
            // Unlike first layout, this uses zoom 1 rather than fitting the shape. With no size
            // yet, the origin goes to 0,0.
            _panX = ActualWidth > 0 ? ActualWidth / 2.0 : 0;
            _panY = ActualHeight > 0 ? ActualHeight / 2.0 : 0;
            // The zoom may have changed, so the pens are checked before the repaint.
            RebuildPensIfNeeded();
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Returning an infinite size is invalid, so an unbounded axis, as inside a StackPanel
            // or ScrollViewer, gets 200. Otherwise the control takes all the space offered.
            return new Size(
                double.IsInfinity(availableSize.Width) ? 200 : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? 200 : availableSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // 不在这里修改任何状态，只把最终尺寸交回布局系统。
            return finalSize;
        }
        // ==================== 鼠标交互 ====================

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);

            // 以鼠标位置为锚点进行缩放
            var mousePos = e.GetPosition(this);
            // Each notch zooms by 1.2 in or out, so two notches in from zoom 1 give 1.44.
            var factor = e.Delta > 0 ? 1.2 : 1.0 / 1.2;

            var oldZoom = _zoom;
            _zoom *= factor;
            // At a limit the ratio below becomes 1 and the pan is left unchanged.
            _zoom = Math.Max(0.05, Math.Min(50.0, _zoom));

            // 调整pan使鼠标位置保持不动
            var zoomRatio = _zoom / oldZoom;
            // Keeps the world point under the cursor fixed. With zoom 1→1.2, _panX 100 and the
            // mouse at 300, the new _panX is 300·(−0.2) + 100·1.2 = 60. World x before is
            // (300−100)/10 = 20 and after is (300−60)/12 = 20.
            _panX = mousePos.X * (1 - zoomRatio) + _panX * zoomRatio;
            _panY = mousePos.Y * (1 - zoomRatio) + _panY * zoomRatio;

            RebuildPensIfNeeded();
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);

            // 双击左键: 复位视图(原点回到画布中心)
            if (e.ClickCount == 2)
            {
                ResetView();
                return;
            }

            // A single press starts a drag. Capturing the mouse keeps move and up events arriving
            // while the pointer is outside the control.
            _lastMousePos = e.GetPosition(this);
            _isPanning = true;
            CaptureMouse();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            _isPanning = false;
            ReleaseMouseCapture();
        }

        protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Capture can be lost without a button-up reaching this control. Clearing the flag
            // stops later moves from panning.
            _isPanning = false;
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_isPanning)
                return;

            var currentPos = e.GetPosition(this);
            var deltaX = currentPos.X - _lastMousePos.X;
            var deltaY = currentPos.Y - _lastMousePos.Y;
            // The pan is in screen DIP, so the drag distance is added directly with no zoom
            // factor.
            _panX += deltaX;
            _panY += deltaY;
            _lastMousePos = currentPos;

            // 不需要重建Pen (只是平移，不影响缩放)
            InvalidateVisual();
        }

        /// <summary>The world X (mm) under a point of this control, the coordinate the divide lines are drawn at.</summary>
        protected double ScreenToWorldX(Point screen) => (screen.X - _panX) / (BaseScale * _zoom);

        // ==================== 主渲染 ====================

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            var width = ActualWidth;
            var height = ActualHeight;
            if (width <= 0 || height <= 0)
                return;

            // The background is painted first so both render paths draw over a cleared canvas.
            dc.DrawRectangle(_backgroundBrush, null, new Rect(0, 0, width, height));

            bool hasValidGeometry = ShapeGeometry != null && !ShapeBounds.IsEmpty &&
                                    ShapeBounds.Width > 0 && ShapeBounds.Height > 0;
            if (!hasValidGeometry)
            {
                // 无几何体: 回退到圆形
                RenderCircleFallback(dc, width, height);
                return;
            }

            // 首次布局: 将原点设置在画布中心
            EnsureOriginAtCenter();

            // Must follow EnsureOriginAtCenter, which may change _zoom, so the pens match the
            // fitted scale.
            RebuildPensIfNeeded();

            // 当前有效缩放倍数(屏幕像素/mm)
            var scale = BaseScale * _zoom;

            // 统一矩阵变换 (只用一个matrix，既缩放也平移，不做任何位置修改)
            var matrix = Matrix.Identity;
            // Scale, then translate: a world point p lands at p·scale + pan. For example, x = 20
            // mm at zoom 1 with _panX 100 lands at 300.
            matrix.Scale(scale, scale);
            matrix.Translate(_panX, _panY);
            dc.PushTransform(new MatrixTransform(matrix));

            // 可见区域(世界坐标, 已经知道原点屏幕位置，反算世界坐标范围)
            double visLeft = -_panX / scale;
            // Inverse of the matrix at the canvas edges. Width 400, _panX 100 and scale 10 give a
            // visible X range of −10 to 30 mm.
            double visRight = (width - _panX) / scale;
            double visTop = -_panY / scale;
            double visBottom = (height - _panY) / scale;

            // -------- 绘制轴形状几何图形 --------
            if (ShapeGeometry != null)
            {
                // Drawn in world units under the transform. The pen width is already divided by
                // the scale.
                dc.DrawGeometry(null, _shapePen, ShapeGeometry);
            }

            // -------- 绘制中心线(两条轴) --------
            // 水平线(通过y=0)
            dc.DrawLine(_centerPen, new Point(visLeft - 1, 0), new Point(visRight + 1, 0));
            // 垂直线(通过x=0)
            dc.DrawLine(_centerPen, new Point(0, visTop - 1), new Point(0, visBottom + 1));

            // -------- 绘制刻线 (等分线): 这些是X轴上垂直的线 --------
            if (MarkByDivideLine && MotionStep > 0 && WorkDiameter > 0)
            {
                var radius = WorkDiameter / 2.0;
                // Truncates, so only whole steps within the radius are drawn. Radius 10 with step
                // 3 gives 3 steps, at 3, 6 and 9.
                var totalSteps = (int)(radius / MotionStep);

                // 用一个StreamGeometry一次画所有刻线, 更高效
                var streamGeometry = new StreamGeometry();
                using (var gc = streamGeometry.Open())
                {
                    // Starts at 1 because x = 0 is already drawn as the vertical centre line.
                    for (int i = 1; i <= totalSteps; i++)
                    {
                        var posX = i * MotionStep;

                        // 右侧 (+X方向)
                        if (posX <= visRight + 1)
                        {
                            // Each line runs 1 mm past the top and bottom of the visible range so
                            // its ends never show. Lines beyond the visible range plus that margin
                            // are skipped.
                            gc.BeginFigure(new Point(posX, visTop - 1), false, false);
                            gc.LineTo(new Point(posX, visBottom + 1), true, false);
                        }

                        // 左侧 (-X方向)
                        if (-posX >= visLeft - 1)
                        {
                            gc.BeginFigure(new Point(-posX, visTop - 1), false, false);
                            gc.LineTo(new Point(-posX, visBottom + 1), true, false);
                        }
                    }
                }
                // Freezing makes the geometry read-only before drawing. It is rebuilt on every
                // render.
                streamGeometry.Freeze();
                dc.DrawGeometry(null, _dividePen, streamGeometry);
            }

            // -------- 绘制当前位置标记 --------
            if (Math.Abs(CurrentPosition) > 0.001)
            {
                dc.DrawLine(_positionPen,
                    new Point(CurrentPosition, visTop - 1),
                    new Point(CurrentPosition, visBottom + 1));
            }

            // Matches the PushTransform above, so nothing drawn later inherits the world matrix.
            dc.Pop(); // pop matrix transform
        }
        // ==================== 脏标记 (避免不必要的Pen重建) ====================

        private void RebuildPensIfNeeded()
        {
            var scale = BaseScale * _zoom;

            // The 0.001 tolerance avoids rebuilding for floating-point noise in the same zoom.
            if (_pensBuilt && Math.Abs(scale - _cachedScale) < 0.001)
                return; // 缩放没变, 不需要重建

            _cachedScale = scale;

            // 线宽取文档当前活动层的线型宽度，除以缩放换算到世界坐标，使屏幕上线宽保持不变
            var lineWidthMm = GetDocumentLineWidthPx();
            // Dividing by the scale cancels the render transform's scaling. Width 1 at scale 10
            // becomes 0.1 world units, which draws as 1 DIP on screen.
            var penWidth = lineWidthMm / scale;

            // Each of these pens is used only inside the world transform of OnRender. The fallback
            // creates its own screen-unit pens.
            _shapePen = new Pen(Brushes.Black, penWidth);
            _centerPen = new Pen(Brushes.Red, penWidth) { DashStyle = DashStyles.Dash, DashCap = PenLineCap.Flat };
            // Half the width, but at least 0.02 mm at zoom 1 (a fixed 0.2 DIP on screen), so the
            // division lines do not vanish at any zoom.
            _dividePen = new Pen(Brushes.Blue, Math.Max(penWidth * 0.5, 0.02 / _zoom)) { DashStyle = DashStyles.Dash, DashCap = PenLineCap.Flat };
            _positionPen = new Pen(Brushes.Green, penWidth);

            _pensBuilt = true;
        }

        /// <summary>取当前活动层的线型宽度（像素），获取失败时返回 1。</summary>
        private static double GetDocumentLineWidthPx()
        {
            try
            {
                var ctx = TELVIBEX.Interaction.InteractiveContext.Current;
                // With no context, no layer collection or no active layer, 0.001 is passed to
                // StyleHelper.LineWidth in place of the layer thickness.
                var ml = ctx?.Layers?.ActiveLayer is not null
                    ? ctx.Layers.ActiveLayer.LineThickness
                    : 0.001;
                return StyleHelper.LineWidth(ml);
            }
            catch
            {
                // Any exception, including one from StyleHelper, gives width 1.
                return 1.0;
            }
        }

        // ==================== 回退渲染(无几何体时) ====================

        private void RenderCircleFallback(DrawingContext dc, double width, double height)
        {
            // The fallback works directly in screen DIP and ignores _zoom and the pan.
            var centerX = width / 2;
            var centerY = height / 2;

            // PixelsPerDip from the control's effective DPI keeps the text sharp at the current
            // display scaling.
            var formattedText = new FormattedText(
                Tr.T("ExtAxis_NoShapeInWorkspace"),
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Microsoft YaHei"),
                14,
                Brushes.Gray,
               TELVIBEX.Presentation.DpiScaleHelper.GetEffectiveDpi(this).PixelsPerDip);
            dc.DrawText(formattedText, new Point(centerX - formattedText.Width / 2, centerY - formattedText.Height / 2));

            // The circle spans 60% of the smaller side. A 400×300 canvas gives radius 90.
            var radius = Math.Min(width, height) * 0.6 / 2;

            var circlePen = new Pen(Brushes.Black, 1);
            var crosshairPen = new Pen(Brushes.Red, 1) { DashStyle = DashStyles.Dash, DashCap = PenLineCap.Flat };
            var divideLinePen = new Pen(Brushes.Blue, 0.5) { DashStyle = DashStyles.Dash, DashCap = PenLineCap.Flat };
            var shapelinePen = new Pen(Brushes.Green, 1);

            dc.DrawEllipse(null, circlePen, new Point(centerX, centerY), radius, radius);
            dc.DrawLine(crosshairPen, new Point(0, centerY), new Point(width, centerY));
            dc.DrawLine(crosshairPen, new Point(centerX, 0), new Point(centerX, height));

            if (MarkByDivideLine && MotionStep > 0 && WorkDiameter > 0)
            {
                // Pixels per millimetre that map WorkDiameter onto the circle. Diameter 20 with
                // radius 90 gives 9.
                double scale = radius / (WorkDiameter / 2);
                var dividePx = MotionStep * scale;
                if (dividePx > 1)
                {
                    var totalSteps = (int)(radius / dividePx);
                    for (int i = 1; i <= totalSteps; i++)
                    {
                        var pos = i * dividePx;
                        // Each side is checked separately so no line is drawn past the canvas
                        // edge.
                        if (centerX + pos <= width)
                            dc.DrawLine(divideLinePen, new Point(centerX + pos, 0), new Point(centerX + pos, height));
                        if (centerX - pos >= 0)
                            dc.DrawLine(divideLinePen, new Point(centerX - pos, 0), new Point(centerX - pos, height));
                    }
                }
            }

            if (Math.Abs(CurrentPosition) > 0.001)
            {
                // The same scale as the division lines. The marker spans only the circle's height,
                // not the whole canvas.
                double scale = radius / (WorkDiameter / 2);
                var verticalPos = CurrentPosition * scale;
                dc.DrawLine(shapelinePen,
                    new Point(centerX + verticalPos, centerY - radius),
                    new Point(centerX + verticalPos, centerY + radius));
            }
        }
    }
}
