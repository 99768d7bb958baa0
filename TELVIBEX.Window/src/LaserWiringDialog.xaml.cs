/*
 * Shows one wiring diagram in a modal window where the user can zoom around the cursor and drag to
 * pan. The factory methods resolve an image URI, either from the current board series plus a laser
 * suffix or from a given URI, and hand it to the private constructor. The constructor loads the
 * bitmap and sizes the viewport so the image fits the screen at zoom 1. That fitted size is the
 * base that every zoom multiplies, and after each zoom the view is re-scrolled so the point under
 * the cursor stays in place. A left press starts a gesture: dragging while zoomed in pans, and
 * releasing without panning zooms in one step.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using TELVIBEX.Presentation;

namespace TELVIBEX.Window;

/// <summary>
/// 激光接线图详情窗口：上半部分是可缩放、可拖动的大图区域，下半部分是关闭按钮。
/// 由 <see cref="LaserWiringGuideView"/> 中双击接线图开启。
/// </summary>
public partial class LaserWiringDialog : System.Windows.Window
{
    /// <summary>最小缩放比。</summary>
    private const double MinZoom = 1.0;

    /// <summary>最大缩放比。</summary>
    private const double MaxZoom = 8.0;

    /// <summary>滚轮/左键放大的应用步进，右键按同一比例缩小。</summary>
    private const double ZoomStep = 1.25;

    /// <summary>适配屏幕后的图像基准尺寸。</summary>
    private double _fitImageWidth;
    /// <summary>
    /// Fitted height, paired with _fitImageWidth; both stay fixed after fitting, and ApplyZoomSize
    /// multiplies them by _zoom.
    /// </summary>
    private double _fitImageHeight;
    /// <summary>
    /// _leftButtonDown is true from a left press on the image until the gesture ends; _isPanning
    /// becomes true only once the drag passes the system threshold.
    /// </summary>
    private bool _leftButtonDown;
    private bool _isPanning;
    /// <summary>
    /// Pointer position and scroll offsets captured at press time; panning computes absolute
    /// offsets from these rather than adding up small moves.
    /// </summary>
    private Point _dragStartPoint;
    private double _dragStartHorizontalOffset;
    private double _dragStartVerticalOffset;

    /// <summary>按当前主板系列构造 CO2 接线图详情窗口。CS 系列对应 CS2D，CC 系列与未知型号对应 CC2D。</summary>
    public static LaserWiringDialog ForCO2() =>
        new(CurrentBoardImage("CO2"));

    /// <summary>YAG</summary>
    public static LaserWiringDialog ForYAG() =>
        new(CurrentBoardImage("UV"));

    /// <summary>按完整图像 URI 构造详情窗口。</summary>
    public static LaserWiringDialog ForImage(string imageUri) => new(imageUri);

    /// <summary>
    /// Any series other than "CS" falls back to the CC2D diagrams, including unknown board codes.
    /// </summary>
    private static string CurrentBoardImage(string laserSuffix)
    {
        var series = TELVIBEX.Core.Laser.BoardModelInfo.Series(TELVIBEX.Core.Laser.LaserDeviceState.BoardModelCode) switch
        {
            "CS" => "CS2D",
            "CC" => "CC2D",
            _ => "CC2D",
        };
        // 与接线指南页共用同一张资源图。
        return LaserWiringGuideView.BuildDiagramUri(TELVIBEX.Resources.Localization.LangManager.CurrentPackId, series, laserSuffix);
    }

    /// <summary>当前显示的大图视觉倍率。</summary>
    private double _zoom = 1.0;

    /// <summary>
    /// Loads the image synchronously, then sizes the window before it is shown.
    /// </summary>
    private LaserWiringDialog(string imageUri)
    {
        InitializeComponent();
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the image as initialization ends, so PixelWidth and PixelHeight are ready
        // for FitWindowToImage below.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.UriSource = new System.Uri(imageUri, System.UriKind.Absolute);
        bmp.EndInit();
        // A frozen bitmap is immutable and can be shared across threads.
        if (bmp.CanFreeze)
            bmp.Freeze();
        Diagram.Source = bmp;
        FitWindowToImage(bmp);
    }

    /// <summary>按位图 DPI 和屏幕工作区回算统一缩放，保持显示比例不变。</summary>
    private void FitWindowToImage(BitmapSource bitmap)
    {
        // A zero-sized or missing bitmap leaves the viewport at whatever size the XAML gives it.
        if (bitmap is null || bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0) return;

        // A missing DPI is treated as 96; pixels are converted to device-independent units, so
        // 1920 px at 192 DPI becomes 960 units.
        double dpiX = bitmap.DpiX > 0 ? bitmap.DpiX : 96.0;
        double dpiY = bitmap.DpiY > 0 ? bitmap.DpiY : 96.0;
        double imageWidth = bitmap.PixelWidth * 96.0 / dpiX;
        double imageHeight = bitmap.PixelHeight * 96.0 / dpiY;

        // 100% DPI 基准下当前屏幕可用工作区；窗口宽高各预留 120/170。
        var workArea = DpiScaleHelper.GetMonitorWorkAreaAtDefaultScale(this);
        // Example: a 1280x720 work area leaves 1160x550; a 2000x1000 image gives scale min(0.58,
        // 0.55) = 0.55, i.e. 1100x550. The cap at 1.0 means small images are never enlarged.
        double availableWidth = System.Math.Max(240.0, workArea.Width - 120.0);
        double availableHeight = System.Math.Max(180.0, workArea.Height - 170.0);
        double fitScale = System.Math.Min(1.0, System.Math.Min(availableWidth / imageWidth, availableHeight / imageHeight));

        _fitImageWidth = System.Math.Max(220.0, imageWidth * fitScale);
        _fitImageHeight = System.Math.Max(120.0, imageHeight * fitScale);
        // The viewport is fixed at the fitted size, so at zoom 1 the image fills it exactly and
        // larger zooms make it scrollable.
        DiagramViewport.Width = _fitImageWidth;
        DiagramViewport.Height = _fitImageHeight;
        ApplyZoomSize();
    }

    /// <summary>
    /// A press never zooms by itself; the choice between pan and zoom is made on release. Capture
    /// keeps move and up events arriving even if the pointer leaves the image.
    /// </summary>
    private void Diagram_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _leftButtonDown = true;
        _isPanning = false;
        _dragStartPoint = e.GetPosition(DiagramViewport);
        _dragStartHorizontalOffset = DiagramViewport.HorizontalOffset;
        _dragStartVerticalOffset = DiagramViewport.VerticalOffset;
        Diagram.CaptureMouse();
        e.Handled = true;
    }

    private void Diagram_OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_leftButtonDown || e.LeftButton != MouseButtonState.Pressed)
            return;

        Vector drag = e.GetPosition(DiagramViewport) - _dragStartPoint;
        if (!_isPanning)
        {
            // Panning starts only if the drag passes the system threshold on either axis and the
            // image is zoomed in; at 1x there is nothing to scroll, so the motion still counts as
            // a click.
            if ((System.Math.Abs(drag.X) < System.Windows.SystemParameters.MinimumHorizontalDragDistance &&
                 System.Math.Abs(drag.Y) < System.Windows.SystemParameters.MinimumVerticalDragDistance) ||
                _zoom <= MinZoom)
            {
                return;
            }

            _isPanning = true;
            Diagram.Cursor = Cursors.SizeAll;
        }

        // Offsets move opposite to the drag, so the content follows the pointer; the ScrollViewer
        // clamps them to its extent.
        DiagramViewport.ScrollToHorizontalOffset(_dragStartHorizontalOffset - drag.X);
        DiagramViewport.ScrollToVerticalOffset(_dragStartVerticalOffset - drag.Y);
        e.Handled = true;
    }

    private void Diagram_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // An up event with no matching press on the image is ignored.
        if (!_leftButtonDown)
            return;

        Point point = e.GetPosition(DiagramViewport);
        // Read before EndPanGesture clears the flag.
        bool wasPanning = _isPanning;
        EndPanGesture();
        if (!wasPanning)
            ZoomAt(point, _zoom * ZoomStep);
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture, for example to another window, ends the gesture without zooming.
    /// </summary>
    private void Diagram_OnLostMouseCapture(object sender, MouseEventArgs e) => EndPanGesture();

    private void EndPanGesture()
    {
        _leftButtonDown = false;
        _isPanning = false;
        // Releasing capture raises LostMouseCapture, which calls this method again; the
        // IsMouseCaptured check makes that second call harmless.
        Diagram.Cursor = Cursors.Hand;
        if (Diagram.IsMouseCaptured)
            Diagram.ReleaseMouseCapture();
    }

    /// <summary>
    /// Zooms out one step at the click point; at 1x the clamp makes this a no-op.
    /// </summary>
    private void Diagram_OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        ZoomAt(e.GetPosition(DiagramViewport), _zoom / ZoomStep);
        e.Handled = true;
    }

    private void Diagram_OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only the sign of Delta is used, so each wheel event is exactly one step.
        double multiplier = e.Delta > 0 ? ZoomStep : 1.0 / ZoomStep;
        ZoomAt(e.GetPosition(DiagramViewport), _zoom * multiplier);
        e.Handled = true;
    }

    /// <summary>
    /// Keeps the content point under viewportPoint fixed. Example: zoom 1→1.25, offset 0, X=100
    /// gives contentX=100 and new offset 125-100=25, so X=100 now shows scaled content 125, the old
    /// point 100.
    /// </summary>
    private void ZoomAt(Point viewportPoint, double requestedZoom)
    {
        double newZoom = System.Math.Max(MinZoom, System.Math.Min(MaxZoom, requestedZoom));
        // At either bound the clamped value equals the current zoom, so nothing changes.
        if (System.Math.Abs(newZoom - _zoom) < 0.0001)
            return;

        double ratio = newZoom / _zoom;
        double contentX = DiagramViewport.HorizontalOffset + viewportPoint.X;
        double contentY = DiagramViewport.VerticalOffset + viewportPoint.Y;
        _zoom = newZoom;
        ApplyZoomSize();
        // The scroll is deferred to Loaded priority so layout first grows the ScrollViewer extent;
        // scrolling at once would clamp to the old, smaller extent.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new System.Action(() =>
        {
            DiagramViewport.ScrollToHorizontalOffset(contentX * ratio - viewportPoint.X);
            DiagramViewport.ScrollToVerticalOffset(contentY * ratio - viewportPoint.Y);
        }));
    }

    private void ApplyZoomSize()
    {
        Diagram.Width = _fitImageWidth * _zoom;
        Diagram.Height = _fitImageHeight * _zoom;
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        // Closing by the button reports false to the ShowDialog caller.
        DialogResult = false;
        Close();
    }
}
