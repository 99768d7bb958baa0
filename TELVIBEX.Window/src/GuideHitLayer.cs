/*
 * Invisible band layer laid over a 2D viewport that lets the user grab, move and delete the
 * workspace's horizontal and vertical guide lines. Layer coordinates are turned into viewport
 * pixels through the DPI scale plus ViewportOffset, then into model coordinates by the controller,
 * and model units per pixel come from projecting neighbouring pixels. Rendering draws
 * near-transparent bands at the guides, and the custom hit test reports a hit only near a guide,
 * so all other mouse input reaches the viewport below. A left press moves the grabbed guide to the
 * end of its array, mouse moves rewrite that last element, and release either keeps it or drops it
 * when the pointer leaves past the left or top edge. Drag state lives in _Dragging, _IsHorizontal
 * and _DragValue, and every path that stops a drag also calls EndDragGuide on the workspace.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX;
using TELVIBEX.Core;
using TELVIBEX.Interaction;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    /// <summary>
    /// 参考线命中层：在参考线附近绘制近乎透明的命中带，HitTestCore 只对参考线附近的点返回命中，
    /// 负责 2D 视口平面参考线的拖动 / 删除手势；其余位置的鼠标事件穿透到下层视口。
    /// </summary>
    public class GuideHitLayer : FrameworkElement
    {
        /// <summary>
        /// The viewport whose workspace guides are shown; changing it ends any drag on the old one
        /// and reconnects refresh notifications.
        /// </summary>
        public static readonly DependencyProperty ControllerProperty =
            DependencyProperty.Register(nameof(Controller), typeof(ViewportController), typeof(GuideHitLayer),
                new PropertyMetadata(null, OnControllerChanged));

        /// <summary>
        /// Layer-unit offset added to both coordinates before converting to viewport pixels;
        /// changing it re-renders the bands.
        /// </summary>
        public static readonly DependencyProperty ViewportOffsetProperty =
            DependencyProperty.Register(nameof(ViewportOffset), typeof(double), typeof(GuideHitLayer),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Alpha 1 of 255 makes the bands practically invisible; a frozen brush is immutable, so
        /// one static instance can serve every layer.
        /// </summary>
        private static readonly Brush _HitBrush = CreateHitBrush();

        /// <summary>
        /// Half-width of a guide band in layer units, and the pixel count used for the hit
        /// tolerance.
        /// </summary>
        private const double _HitTolerancePx = 8.0;

        private readonly ViewportOverlayRefresh _Refresh;
        /// <summary>
        /// True between Loaded and Unloaded; controller changes before loading do not connect
        /// refresh.
        /// </summary>
        private bool _Attached;
        private bool _Dragging;
        /// <summary>
        /// Orientation of the guide being dragged, fixed at mouse-down and used through mouse-up.
        /// </summary>
        private bool _IsHorizontal;
        private double _DragValue;

        public ViewportController? Controller
        {
            get => (ViewportController?)GetValue(ControllerProperty);
            set => SetValue(ControllerProperty, value);
        }

        public double ViewportOffset
        {
            get => (double)GetValue(ViewportOffsetProperty);
            set => SetValue(ViewportOffsetProperty, value);
        }

        /// <summary>
        /// Offset is added before scaling, then rounded: local (100, 50) with offset 2 and scale
        /// 1.5 gives (153, 78).
        /// </summary>
        private void _ToViewportPixels(double localX, double localY, out int viewportX, out int viewportY)
        {
            DpiScale dpi = DpiScaleHelper.GetEffectiveDpi(this);
            viewportX = (int)Math.Round((localX + ViewportOffset) * dpi.DpiScaleX);
            viewportY = (int)Math.Round((localY + ViewportOffset) * dpi.DpiScaleY);
        }

        public GuideHitLayer()
        {
            Cursor = null;
            _Refresh = new(InvalidateVisual, true, false);
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            MouseLeftButtonDown += GuideHitLayer_MouseLeftButtonDown;
            MouseMove += GuideHitLayer_MouseMove;
            MouseLeftButtonUp += GuideHitLayer_MouseLeftButtonUp;
            MouseRightButtonUp += GuideHitLayer_MouseRightButtonUp;
            // Capture taken by someone else ends the drag in the workspace; capture is already
            // gone, so nothing is released here.
            LostMouseCapture += (s, e) => {
                if (_Dragging)
                {
                    _Dragging = false;
                    Controller?.WorkspaceController?.Workspace?.EndDragGuide();
                }
            };
        }

        private static Brush CreateHitBrush()
        {
            SolidColorBrush brush = new(Color.FromArgb(1, 0, 0, 0));
            brush.Freeze();
            return brush;
        }

        private void OnLoaded(object sender, RoutedEventArgs args)
        {
            _Attached = true;
            // Refresh is connected only while loaded, so an unloaded layer does not keep listening
            // to the controller.
            _Refresh.Connect(Controller);
            InvalidateVisual();
        }

        private void OnUnloaded(object sender, RoutedEventArgs args)
        {
            _Attached = false;
            _Refresh.Connect(null);
            // Ending the drag here stops the workspace from being left in a drag when the layer
            // leaves the tree.
            EndDrag(Controller);
            Cursor = null;
        }

        private void EndDrag(ViewportController? controller)
        {
            // Guarded by _Dragging, so repeated calls, such as unload after mouse-up, end the
            // workspace drag only once.
            if (!_Dragging)
            {
                return;
            }
            _Dragging = false;
            controller?.WorkspaceController?.Workspace?.EndDragGuide();
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }
        }

        private static void OnControllerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            GuideHitLayer layer = (GuideHitLayer)sender;
            // The drag is ended on the old controller, whose workspace began it, not on the new
            // one.
            layer.EndDrag(args.OldValue as ViewportController);
            if (layer._Attached)
            {
                layer._Refresh.Connect(layer.Controller);
            }
            layer.InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            ViewportController? controller = Controller;
            // Guides are handled only for a plane-locked view with a native view; otherwise
            // nothing is drawn.
            if (controller is null || !controller.LockedToPlane || controller.V3dView is null)
            {
                return;
            }

            Workspace? ws = controller.WorkspaceController?.Workspace;
            if (ws is null)
            {
                return;
            }

            double[] horzGuides = ws.HorizontalGuides;
            double[] vertGuides = ws.VerticalGuides;
            if (horzGuides.Length == 0 && vertGuides.Length == 0)
            {
                return;
            }

            if (ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }

            double localW = ActualWidth;
            double localH = ActualHeight;
            double centerX = localW * 0.5;
            double centerY = localH * 0.5;

            _ToViewportPixels(centerX, centerY, out int centerPixelX, out int centerPixelY);
            DpiScale dpi = DpiScaleHelper.GetEffectiveDpi(this);
            // Samples are taken at least one whole viewport pixel apart; at 150 % scaling the step
            // rounds to 2 pixels.
            int viewportScaleX = Math.Max(1, (int)Math.Round(dpi.DpiScaleX));
            int viewportScaleY = Math.Max(1, (int)Math.Round(dpi.DpiScaleY));

            Pnt center = default;
            if (!controller.ScreenToPoint(centerPixelX, centerPixelY, out center))
            {
                return;
            }
            Pnt down = default;
            if (!controller.ScreenToPoint(centerPixelX, centerPixelY + viewportScaleY, out down))
            {
                return;
            }
            Pnt right = default;
            if (!controller.ScreenToPoint(centerPixelX + viewportScaleX, centerPixelY, out right))
            {
                return;
            }

            // Model units per layer unit along each axis. They convert guide positions back into
            // layer offsets from the centre.
            double deltaY = Math.Abs(down.Y - center.Y) / viewportScaleY * dpi.DpiScaleY;
            double deltaX = Math.Abs(right.X - center.X) / viewportScaleX * dpi.DpiScaleX;
            if (deltaY <= 0.0 || deltaX <= 0.0)
            {
                return;
            }

            double tolerance = _HitTolerancePx;

            foreach (double v in horzGuides)
            {
                // Model Y grows upward while layer Y grows downward, hence center.Y − v; a guide 3
                // units above the centre at 0.3 per unit lands 10 units above centerY.
                double normalizedY = centerY + (center.Y - v) / deltaY;
                // Bands up to the tolerance beyond the edges are still drawn, so a guide right at
                // the border keeps a grab band; NaN positions are skipped.
                if (!double.IsNaN(normalizedY) && normalizedY >= -tolerance && normalizedY <= localH + tolerance)
                {
                    dc.DrawRectangle(
                        _HitBrush,
                        null,
                        new Rect(0, normalizedY - tolerance, localW, 2 * tolerance));
                }
            }

            foreach (double v in vertGuides)
            {
                double normalizedX = centerX + (v - center.X) / deltaX;
                if (!double.IsNaN(normalizedX) && normalizedX >= -tolerance && normalizedX <= localW + tolerance)
                {
                    dc.DrawRectangle(
                        _HitBrush,
                        null,
                        new Rect(normalizedX - tolerance, 0, 2 * tolerance, localH));
                }
            }
        }

        protected override HitTestResult? HitTestCore(PointHitTestParameters p)
        {
            if (_TryFindGuideAtScreen(p.HitPoint, out _, out _))
            {
                // The cursor is set during hit testing, so it changes as soon as the pointer
                // crosses a guide.
                this.Cursor = System.Windows.Input.Cursors.SizeAll;
                return new PointHitTestResult(this, p.HitPoint);
            }

            this.Cursor = null;
            // Returning null lets the hit test fall through to elements beneath, so the viewport
            // keeps getting every click away from guides.
            return null;
        }

        private bool _TryFindGuideAtScreen(Point posInLayer, out bool isHorizontal, out double modelValue)
        {
            isHorizontal = false;
            modelValue = 0.0;

            ViewportController? controller = Controller;
            if (controller is null || !controller.LockedToPlane || controller.V3dView is null)
            {
                return false;
            }

            Workspace? ws = controller.WorkspaceController?.Workspace;
            if (ws is null)
            {
                return false;
            }

            double[] horzGuides = ws.HorizontalGuides;
            double[] vertGuides = ws.VerticalGuides;
            if (horzGuides.Length == 0 && vertGuides.Length == 0)
            {
                return false;
            }

            _ToViewportPixels(posInLayer.X, posInLayer.Y, out int pixelX, out int pixelY);
            DpiScale dpi = DpiScaleHelper.GetEffectiveDpi(this);
            int viewportScaleX = Math.Max(1, (int)Math.Round(dpi.DpiScaleX));
            int viewportScaleY = Math.Max(1, (int)Math.Round(dpi.DpiScaleY));

            Pnt topLeft = default;
            if (!controller.ScreenToPoint(pixelX, pixelY, out topLeft))
            {
                return false;
            }
            Pnt downLeft = default;
            if (!controller.ScreenToPoint(pixelX, pixelY + viewportScaleY, out downLeft))
            {
                return false;
            }
            Pnt rightTop = default;
            if (!controller.ScreenToPoint(pixelX + viewportScaleX, pixelY, out rightTop))
            {
                return false;
            }

            // Here the deltas are model units per sampling step in viewport pixels and are not
            // converted to layer units, unlike OnRender.
            double deltaY = Math.Abs(downLeft.Y - topLeft.Y);
            double deltaX = Math.Abs(rightTop.X - topLeft.X);
            if (deltaY <= 0.0 || deltaX <= 0.0)
            {
                return false;
            }
            // 参考线气泡高度/宽度 8px 转模型值作为命中容差
            double tolerance = _HitTolerancePx * deltaY;
            double toleranceX = _HitTolerancePx * deltaX;

            // Horizontal guides are checked first and the first match wins, so where guides cross,
            // the horizontal one is grabbed.
            foreach (double v in horzGuides)
            {
                // Compares against the model point under the pointer itself, not against the
                // centre as OnRender does.
                if (Math.Abs(v - topLeft.Y) <= tolerance)
                {
                    isHorizontal = true;
                    modelValue = v;
                    return true;
                }
            }
            foreach (double v in vertGuides)
            {
                if (Math.Abs(v - topLeft.X) <= toleranceX)
                {
                    isHorizontal = false;
                    modelValue = v;
                    return true;
                }
            }
            return false;
        }

        private void GuideHitLayer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_TryFindGuideAtScreen(e.GetPosition(this), out bool isH, out double v))
            {
                return;
            }

            Workspace? ws = Controller?.WorkspaceController?.Workspace;
            if (ws is null)
            {
                return;
            }

            // 先移除再追加，使被拖动的参考线位于数组末尾
            if (isH)
            {
                ws.RemoveHorizontalGuide(v);
            }
            else
            {
                ws.RemoveVerticalGuide(v);
            }

            if (isH)
            {
                ws.AddHorizontalGuide(v);
            }
            else
            {
                ws.AddVerticalGuide(v);
            }
            // MouseMove and MouseLeftButtonUp depend on the dragged guide now being the last
            // element of its array.
            _Dragging = true;
            _IsHorizontal = isH;
            _DragValue = v;
            ws.BeginDragGuide(isH, v);
            // Capture keeps move and release events coming to this layer when the pointer leaves
            // it, which the delete gesture needs.
            CaptureMouse();
            e.Handled = true;
        }

        private void GuideHitLayer_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_Dragging)
            {
                return;
            }

            ViewportController? controller = Controller;
            Workspace? ws = controller?.WorkspaceController?.Workspace;
            if (ws is null || controller?.V3dView is null)
            {
                return;
            }

            Point posInLayer = e.GetPosition(this);
            // Positions outside the layer are ignored, so the guide stays where the pointer last
            // was inside.
            if (posInLayer.X < 0 || posInLayer.Y < 0 ||
                posInLayer.X > ActualWidth || posInLayer.Y > ActualHeight)
            {
                return;
            }

            _ToViewportPixels(posInLayer.X, posInLayer.Y, out int pixelX, out int pixelY);
            Pnt modelPoint = default;
            if (!controller.ScreenToPoint(pixelX, pixelY, out modelPoint))
            {
                return;
            }

            double v = _IsHorizontal ? modelPoint.Y : modelPoint.X;
            if (_IsHorizontal)
            {
                double[] guides = ws.HorizontalGuides;
                if (guides.Length != 0)
                {
                    // Only the last element is changed, which is the guide moved to the end at
                    // mouse-down; the array is then set back through the property setter.
                    guides[^1] = v;
                    ws.HorizontalGuides = guides;
                }
            }
            else
            {
                double[] guides = ws.VerticalGuides;
                if (guides.Length != 0)
                {
                    guides[^1] = v;
                    ws.VerticalGuides = guides;
                }
            }
            _DragValue = v;
            ws.UpdateDragGuide(v);
        }

        private void GuideHitLayer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_Dragging)
            {
                return;
            }

            // Clearing the flag before releasing capture stops the LostMouseCapture handler from
            // calling EndDragGuide a second time.
            _Dragging = false;
            ReleaseMouseCapture();
            Controller?.WorkspaceController?.Workspace?.EndDragGuide();

            // 拖到命中层左侧 / 上方之外即视为删除
            Point posInLayer = e.GetPosition(this);
            // Horizontal guides are deleted by releasing at or above the top edge (Y ≤ 0),
            // vertical ones at or left of the left edge (X ≤ 0).
            bool tooFar = _IsHorizontal ? posInLayer.Y <= 0 : posInLayer.X <= 0;
            if (tooFar)
            {
                Workspace? ws = Controller?.WorkspaceController?.Workspace;
                if (ws is not null)
                {
                    if (_IsHorizontal)
                    {
                        double[] gs = ws.HorizontalGuides;
                        if (gs.Length != 0)
                        {
                            // Copying all but the last element removes exactly the dragged guide,
                            // leaving the others in order.
                            double[] r = new double[gs.Length - 1];
                            System.Array.Copy(gs, r, r.Length);
                            ws.HorizontalGuides = r;
                        }
                    }
                    else
                    {
                        double[] gs = ws.VerticalGuides;
                        if (gs.Length != 0)
                        {
                            double[] r = new double[gs.Length - 1];
                            Array.Copy(gs, r, r.Length);
                            ws.VerticalGuides = r;
                        }
                    }
                }
            }
            e.Handled = true;
        }

        private void GuideHitLayer_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point posInLayer = e.GetPosition(this);
            if (!_TryFindGuideAtScreen(posInLayer, out bool isH, out double v))
            {
                return;
            }
            Workspace? ws = Controller?.WorkspaceController?.Workspace;
            if (ws is null)
            {
                return;
            }

            ContextMenu menu = new() { PlacementTarget = this };
            MenuItem item = new() { Header = Strings.WTitle_DeleteGuide };
            // The handler removes the guide value and workspace found when the menu was opened.
            item.Click += (_, __) => {
                if (isH)
                {
                    ws.RemoveHorizontalGuide(v);
                }
                else
                {
                    ws.RemoveVerticalGuide(v);
                }
            };
            menu.Items.Add(item);
            menu.IsOpen = true;
            e.Handled = true;
        }
    }
}
