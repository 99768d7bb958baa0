/*
 * A WPF ruler strip that draws a millimetre or inch scale along one edge of a 3D viewport locked
 * to a plane, shows a red cursor line, and lets the user drag new guide lines out into the
 * workspace. Rendering converts the two ends of the strip to model coordinates through the V3d
 * view, then builds a frozen DrawingGroup with ticks, labels and limit-rectangle boundary labels.
 * That drawing is reused until its ScaleInputs snapshot changes. The cursor line is a separate
 * child visual, or a native overlay when one is available, so cursor moves never rebuild the
 * scale. Mouse down, move and up add a preview guide, overwrite it, and then commit or remove it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Colors = System.Windows.Media.Colors;
using TELVIBEX.Core;
using TELVIBEX.Interaction;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using static TELVIBEX.Core.Workspace;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Draws its scale in OnRender beneath a single child visual that holds the cursor line, and
    /// caches the scale drawing plus formatted label text between renders.
    /// </summary>
    public class RulerControl : FrameworkElement
    {
        /// <summary>
        /// Picks the axis the scale follows, and with it the kind of guide a drag creates: a
        /// horizontal ruler makes horizontal guides.
        /// </summary>
        public enum Orientation
        {
            Horizontal,
            Vertical
        }

        /// <summary>
        /// Changing the controller reconnects the refresh hook only while the control is loaded,
        /// then invalidates the scale.
        /// </summary>
        public static readonly DependencyProperty ControllerProperty =
            DependencyProperty.Register("Controller", typeof(ViewportController), typeof(RulerControl),
                new PropertyMetadata(null, OnControllerChanged));

        /// <summary>
        /// Defaults to a nearly opaque light grey. A change increments the appearance version, so
        /// the cached scale drawing is rebuilt.
        /// </summary>
        public static readonly DependencyProperty BackgroundBrushProperty =
            DependencyProperty.Register("BackgroundBrush", typeof(Brush), typeof(RulerControl),
                new FrameworkPropertyMetadata(
                    new SolidColorBrush(Color.FromArgb(0xF0, 0xF5, 0xF5, 0xF5)),
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ForegroundBrushProperty =
            DependencyProperty.Register("ForegroundBrush", typeof(Brush), typeof(RulerControl),
                new FrameworkPropertyMetadata(Brushes.Black,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Offset in DIPs from the viewport's left or top edge to the ruler's start. It is added
        /// when ruler pixels are converted to view pixels, and subtracted from mouse positions when
        /// the host was found by walking the tree.
        /// </summary>
        public static readonly DependencyProperty StartOffsetProperty =
            DependencyProperty.Register("StartOffset", typeof(double), typeof(RulerControl),
                new FrameworkPropertyMetadata(0.0,
                    FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Optional element that mouse positions are measured against. When it is null, the nearest
        /// RulerOverlay ancestor is used and StartOffset is applied.
        /// </summary>
        public static readonly DependencyProperty ViewportHostProperty =
            DependencyProperty.Register("ViewportHost", typeof(FrameworkElement), typeof(RulerControl));

        /// <summary>
        /// A change only requests a cursor update; the cached scale is left alone. Null, NaN or an
        /// off-strip value hides the cursor line.
        /// </summary>
        public static readonly DependencyProperty CursorPositionProperty =
            DependencyProperty.Register(nameof(CursorPosition), typeof(double?), typeof(RulerControl),
                new PropertyMetadata(null, (sender, _) => ((RulerControl)sender)._CursorUpdate.Request()));


        /// <summary>
        /// A unit change empties the text cache and marks the scale dirty, because label values are
        /// divided by 25.4 for inches.
        /// </summary>
        public static readonly DependencyProperty UnitProperty =
            DependencyProperty.Register(nameof(Unit), typeof(RulerUnits), typeof(RulerControl),
                new FrameworkPropertyMetadata(RulerUnits.Millimeters,
                    FrameworkPropertyMetadataOptions.AffectsRender, OnUnitChanged));

        private Pen _MajorTickPen;
        private Pen _MinorTickPen;
        private Pen _CursorPen;
        private Typeface _Typeface;
        private Orientation _CursorLineOrientation;
        private CachedText _UnitText;
        /// <summary>
        /// Shared frozen rotation of -90 degrees. It maps a local point (x, y) to (y, -x), so text
        /// drawn under it reads bottom to top along a vertical ruler.
        /// </summary>
        private static readonly Transform _VerticalTextRotation =
            new RotateTransform(-90).GetAsFrozen() as Transform;
        private Brush _CachedTextBrush;
        /// <summary>
        /// Upper bound on cached label texts. The oldest entry is evicted first, in the order kept
        /// by _TextCacheOrder.
        /// </summary>
        private const int MaxTextCacheSize = 256;
        /// <summary>
        /// Length of a major tick. It also sets how far above the bottom edge horizontal labels
        /// sit.
        /// </summary>
        private const double MajorTickLen = 10.0;
        private readonly ViewportOverlayRefresh _Refresh;
        private readonly DrawingVisual _CursorVisual = new DrawingVisual();
        private readonly TranslateTransform _CursorTranslation = new TranslateTransform();
        /// <summary>
        /// Starts at -1 so the first fallback update always draws the cursor line.
        /// </summary>
        private double _CursorLineLength = -1;
        private readonly WorkspaceUiUpdate _CursorUpdate;
        private readonly NativeUiOverlay _NativeCursor;
        private bool _Attached;
        private DrawingGroup _CachedDrawing;
        /// <summary>
        /// Snapshot of every input that shaped _CachedDrawing; an equal snapshot lets
        /// UpdateCachedScale skip rebuilding.
        /// </summary>
        private ScaleInputs? _CachedScaleInputs;
        /// <summary>
        /// Incremented on brush, offset, unit or DPI changes so ScaleInputs compare unequal even
        /// when the geometry is the same.
        /// </summary>
        private long _ScaleAppearanceVersion;
        private readonly Dictionary<string, CachedText> _TextCache = new();
        private readonly Queue<string> _TextCacheOrder = new();
        /// <summary>
        /// Pixels per DIP used when the FormattedText labels were built. When it drifts by more
        /// than 0.01 the text cache is rebuilt.
        /// </summary>
        private double _CachedDpiScale = 1.0;
        /// <summary>
        /// Set by any invalidation and cleared only after UpdateCachedScale succeeds.
        /// </summary>
        private bool _NeedsRedraw = true;

        public RulerControl()
        {
            // Both the native overlay and the throttled workspace update call back into
            // _UpdateCursorVisual.
            _NativeCursor = new NativeUiOverlay(this, _UpdateCursorVisual);
            _CursorUpdate = new WorkspaceUiUpdate(this, GetWorkspaceController, _UpdateCursorVisual, () => NativeUiOverlay.IsEnabled);
            _Refresh = new ViewportOverlayRefresh(InvalidateScale, false, true);
            _Typeface = new Typeface(new FontFamily("Tahoma"),
                FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            UpdatePens();
            _CursorVisual.Transform = _CursorTranslation;
            // The cursor stays hidden until _UpdateCursorVisual decides it should be shown.
            _CursorVisual.Opacity = 0;
            // Registers the cursor visual as this element's only visual child, matching
            // VisualChildrenCount and GetVisualChild.
            AddVisualChild(_CursorVisual);
            SetValue(TextOptions.TextFormattingModeProperty, TextFormattingMode.Display);
            SetValue(TextOptions.TextRenderingModeProperty, TextRenderingMode.ClearType);

            Loaded += RulerControl_Loaded;
            Unloaded += RulerControl_Unloaded;

            Cursor = System.Windows.Input.Cursors.Cross;
            MouseLeftButtonDown += RulerControl_MouseLeftButtonDown;
            MouseMove += RulerControl_MouseMove;
            MouseLeftButtonUp += RulerControl_MouseLeftButtonUp;
            LostMouseCapture += RulerControl_LostMouseCapture;
        }

        /// <summary>
        /// The single child is the cursor visual, so the cursor line is drawn above the scale that
        /// OnRender paints.
        /// </summary>
        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            return _CursorVisual;
        }

        /// <summary>
        /// Places the cursor line at CursorPosition across the strip. It first tries the native
        /// overlay, which works in image pixels, and falls back to the WPF visual, which works in
        /// DIPs.
        /// </summary>
        private void _UpdateCursorVisual()
        {
            Rect image = default;
            var horizontal = RulerOrientation == Orientation.Horizontal;
            var length = horizontal ? ActualHeight : ActualWidth;
            var position = CursorPosition ?? double.NaN;
            // The cursor shows only when the view is locked to a plane, has a V3d view, and the
            // position is finite, inside the strip's length, and the strip has a nonzero cross
            // size.
            var show = Controller?.LockedToPlane == true
                && Controller.V3dView is not null
                && double.IsFinite(position) && position >= 0
                && position <= (horizontal ? ActualWidth : ActualHeight)
                && length > 0;
            // If native bounds are available, the cursor is drawn there as a solid rectangle. The
            // WPF visual is used only if that draw fails.
            if (_NativeCursor.TryGetBounds(out image))
            {
                if (!show)
                {
                    _NativeCursor.Hide();
                    _CursorVisual.Opacity = 0;
                    return;
                }
                // The ratio converts DIPs to image pixels. For example, ActualWidth 400 with an
                // image width of 800 gives scaleX 2, so position 100 lands at image.X + 200.
                var scaleX = image.Width / ActualWidth;
                var scaleY = image.Height / ActualHeight;
                // The bar is at least one image pixel thick, and the clamp keeps it fully inside
                // the image even at the far edge.
                var thickness = Math.Max(1, Math.Round(horizontal ? scaleX : scaleY));
                var overlay = horizontal
                    ? new Rect(Math.Clamp(image.X + Math.Round(position * scaleX),
                        image.Left, image.Right - thickness), image.Top, thickness, image.Height)
                    : new Rect(image.Left, Math.Clamp(image.Y + Math.Round(position * scaleY),
                        image.Top, image.Bottom - thickness), image.Width, thickness);
                // On success the WPF visual is hidden so the line is not drawn twice.
                if (_NativeCursor.DrawSolid(overlay, Colors.Red))
                {
                    _CursorVisual.Opacity = 0;
                    return;
                }
            }

            // Fallback path: the native overlay is hidden, and the line geometry is redrawn only
            // when the strip's cross length or the orientation changed. Movement is applied only
            // through the translation.
            _NativeCursor.Hide();
            if (length != _CursorLineLength || RulerOrientation != _CursorLineOrientation)
            {
                using var dc = _CursorVisual.RenderOpen();
                if (_CursorPen is not null && length > 0)
                    dc.DrawLine(_CursorPen, default,
                        horizontal ? new Point(0, length) : new Point(length, 0));
                _CursorLineLength = length;
                _CursorLineOrientation = RulerOrientation;
            }
            _CursorVisual.Opacity = show ? 1 : 0;
            if (show)
            {
                // The line is drawn from the origin, so translating by position along the ruler
                // axis moves it into place.
                _CursorTranslation.X = horizontal ? position : 0;
                _CursorTranslation.Y = horizontal ? 0 : position;
            }
        }

        public Orientation RulerOrientation { get; set; } = Orientation.Horizontal;

        public Brush BackgroundBrush
        {
            get { return (Brush)GetValue(BackgroundBrushProperty); }
            set { SetValue(BackgroundBrushProperty, value); }
        }

        public Brush ForegroundBrush
        {
            get { return (Brush)GetValue(ForegroundBrushProperty); }
            set { SetValue(ForegroundBrushProperty, value); }
        }

        public double StartOffset
        {
            get { return (double)GetValue(StartOffsetProperty); }
            set { SetValue(StartOffsetProperty, value); }
        }

        public double? CursorPosition
        {
            get => (double?)GetValue(CursorPositionProperty);
            set => SetValue(CursorPositionProperty, value);
        }

        private static void OnUnitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RulerControl control)
                return;
            control.ClearTextCache();
            control._NeedsRedraw = true;
        }

        public RulerUnits Unit
        {
            get => (RulerUnits)GetValue(UnitProperty);
            set => SetValue(UnitProperty, value);
        }


        public ViewportController Controller
        {
            get { return (ViewportController)GetValue(ControllerProperty); }
            set { SetValue(ControllerProperty, value); }
        }

        public FrameworkElement ViewportHost
        {
            get { return (FrameworkElement)GetValue(ViewportHostProperty); }
            set { SetValue(ViewportHostProperty, value); }
        }

        /// <summary>
        /// Returns the explicit ViewportHost if set. Otherwise it walks up, preferring logical
        /// parents and then visual parents, until it reaches a RulerOverlay, and returns null when
        /// none is found.
        /// </summary>
        private FrameworkElement _GetViewportHost()
        {
            if (ViewportHost != null)
            {
                return ViewportHost;
            }

            DependencyObject current = this;
            while (current != null && current is not RulerOverlay)
            {
                current = LogicalTreeHelper.GetParent(current) ?? VisualTreeHelper.GetParent(current);
            }

            return current as FrameworkElement;
        }

        private bool _Dragging;
        private bool _PreviewAdded;
        private double _PreviewValue;

        /// <summary>
        /// A drag starts only when the view is locked to a plane and has a V3d view. Capturing the
        /// mouse keeps move and up events coming while the pointer is over the viewport.
        /// </summary>
        private void RulerControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var controller = Controller;
            if (controller is null || !controller.LockedToPlane || controller.V3dView is null)
                return;

            _Dragging = true;
            _PreviewAdded = false;
            CaptureMouse();
            e.Handled = true;

            var viewportHost = _GetViewportHost();
            if (viewportHost != null)
            {
                // The first preview update adds the guide right away, at the press point.
                _UpdatePreview(e.GetPosition(viewportHost));
            }
        }

        private void RulerControl_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves outside a drag are ignored. Positions are measured against the viewport host,
            // not the ruler.
            if (!_Dragging) return;

            var viewportHost = _GetViewportHost();
            if (viewportHost != null)
            {
                _UpdatePreview(e.GetPosition(viewportHost));
            }
        }

        private void RulerControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Drops inside the viewport commit the guide. Drops outside remove the preview guide
            // again.
            if (!_Dragging) return;

            // Left click behavior:
            // - If dropped inside the viewport area, commit.
            // - If dropped outside, discard.
            _Dragging = false;
            // _Dragging is cleared first, so the LostMouseCapture raised by releasing capture
            // returns early instead of cancelling.
            ReleaseMouseCapture();

            var viewportHost = _GetViewportHost();
            if (viewportHost == null)
            {
                _CancelPreview();
                return;
            }

            var pos = e.GetPosition(viewportHost);
            // StartOffset is used as the lower bound on both axes only when the host was found by
            // walking the tree.
            var startOffset = this.ViewportHost is not null ? 0.0 : StartOffset;
            // The bounds check is inclusive at both ends.
            var inside = pos.X >= startOffset && pos.Y >= startOffset && pos.X <= viewportHost.ActualWidth && pos.Y <= viewportHost.ActualHeight;
            if (!inside)
            {
                // Since UpdatePreview replaced last guide with preview value, we revert by
                // removing the last element if preview was added.
                _CancelPreview();
                Controller?.WorkspaceController?.Workspace?.EndDragGuide();
                return;
            }

            // Commit: since preview already stored into workspace arrays, just ensure
            // the workspace holds the final value and clear preview flags.
            _PreviewAdded = false;
            // Clearing _PreviewAdded before this call means a later _CancelPreview will not remove
            // the committed guide.
            Controller?.WorkspaceController?.Workspace?.EndDragGuide();
        }

        /// <summary>
        /// Capture lost for any other reason during a drag, such as another element taking it,
        /// cancels the preview and ends the drag guide.
        /// </summary>
        private void RulerControl_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (!_Dragging) return;
            // Cancel
            _Dragging = false;
            _CancelPreview();
            Controller?.WorkspaceController?.Workspace?.EndDragGuide();
        }

        /// <summary>
        /// Turns a host position into a model coordinate through the controller. The first call
        /// appends a guide and begins the drag; later calls overwrite that appended last guide.
        /// </summary>
        private void _UpdatePreview(Point posInViewportHost)
        {
            var controller = Controller;
            if (controller is null || controller.V3dView is null)
                return;

            // Host coordinates are shifted by the ruler band and scaled to device pixels. For
            // example, X 130 with offset 30 at a DPI scale of 1.5 gives px 150.
            var startOffset = this.ViewportHost is not null ? 0.0 : StartOffset;
            var dpi = DpiScaleHelper.GetEffectiveDpi(_GetViewportHost());
            var px = (int)Math.Round((posInViewportHost.X - startOffset) * dpi.DpiScaleX);
            var py = (int)Math.Round((posInViewportHost.Y - startOffset) * dpi.DpiScaleY);

            // Positions that do not map onto the plane are ignored, and the guide keeps its
            // previous value.
            if (!controller.ScreenToPoint(px, py, out var p))
                return;

            // A horizontal ruler yields a horizontal guide, whose position is the plane Y
            // coordinate; a vertical ruler uses X.
            var val = RulerOrientation == Orientation.Horizontal ? p.Y : p.X;

            var ws = controller.WorkspaceController?.Workspace;
            if (ws is null) return;
            // The first update appends to the guide list, so the preview is its last element,
            // which later updates and _CancelPreview depend on.
            if (!_PreviewAdded)
            {
                if (RulerOrientation == Orientation.Horizontal)
                    ws.AddHorizontalGuide(val);
                else
                    ws.AddVerticalGuide(val);
                _PreviewAdded = true;
                _PreviewValue = val;
                ws.BeginDragGuide(RulerOrientation == Orientation.Horizontal, val);
            }
            else
            {
                if (RulerOrientation == Orientation.Horizontal)
                {
                    var arr = ws.HorizontalGuides;
                    if (arr.Length > 0)
                    {
                        // Replaces the last entry and assigns the array back through the setter so
                        // the workspace receives it.
                        arr[^1] = val;
                        ws.HorizontalGuides = arr;
                    }
                }
                else
                {
                    var arr = ws.VerticalGuides;
                    if (arr.Length > 0)
                    {
                        arr[^1] = val;
                        ws.VerticalGuides = arr;
                    }
                }
                _PreviewValue = val;
                ws.UpdateDragGuide(val);
            }
        }

        /// <summary>
        /// Removes the preview guide by dropping the last element of the guide list for this
        /// ruler's orientation. It does nothing when no preview was added.
        /// </summary>
        private void _CancelPreview()
        {
            if (!_PreviewAdded) return;
            var ws = Controller?.WorkspaceController?.Workspace;
            if (ws is null)
            {
                // With no workspace the flag is still cleared, so a later cancel cannot remove
                // some other guide.
                _PreviewAdded = false;
                return;
            }

            if (RulerOrientation == Orientation.Horizontal)
            {
                var arr = ws.HorizontalGuides;
                if (arr.Length > 0)
                {
                    var newArr = new double[arr.Length - 1];
                    Array.Copy(arr, newArr, newArr.Length);
                    ws.HorizontalGuides = newArr;
                }
            }
            else
            {
                var arr = ws.VerticalGuides;
                if (arr.Length > 0)
                {
                    var newArr = new double[arr.Length - 1];
                    Array.Copy(arr, newArr, newArr.Length);
                    ws.VerticalGuides = newArr;
                }
            }
            _PreviewAdded = false;
        }

        private WorkspaceController GetWorkspaceController()
        {
            return Controller?.WorkspaceController;
        }

        /// <summary>
        /// Tick pens follow the foreground brush, falling back to black when it is null. Minor
        /// ticks use half the width of major ones, and the cursor pen is always red.
        /// </summary>
        private void UpdatePens()
        {
            var brush = ForegroundBrush ?? Brushes.Black;
            _MajorTickPen = new Pen(brush, 1.0);
            _MinorTickPen = new Pen(brush, 0.5);
            _MajorTickPen.Freeze();
            _MinorTickPen.Freeze();
            _CursorPen = new Pen(Brushes.Red, 1);
            _CursorPen.Freeze();
            _CachedTextBrush = brush;
        }

        /// <summary>
        /// A foreground change rebuilds pens and empties the text cache, because cached labels bake
        /// in the brush. Appearance-related changes also bump the version and invalidate.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ForegroundBrushProperty)
            {
                UpdatePens();
                ClearTextCache();
            }

            if (e.Property == ForegroundBrushProperty || e.Property == BackgroundBrushProperty || e.Property == StartOffsetProperty)
            {
                _ScaleAppearanceVersion++;
                InvalidateScale();
            }
        }

        /// <summary>
        /// Bumping the version makes the next ScaleInputs differ, so a drawing built with old text
        /// is not reused. The unit label is rebuilt lazily in RenderScale.
        /// </summary>
        private void ClearTextCache()
        {
            _ScaleAppearanceVersion++;
            _TextCache.Clear();
            _TextCacheOrder.Clear();
            _UnitText = null;
        }

        /// <summary>
        /// Label text captured once into a frozen drawing, with its measured size kept for layout
        /// and overlap tests.
        /// </summary>
        private sealed class CachedText
        {
            internal readonly double Width;
            internal readonly double Height;
            internal readonly DrawingGroup Drawing = new();

            internal CachedText(FormattedText text)
            {
                Width = text.Width;
                Height = text.Height;
                using (var dc = Drawing.Open())
                {
                    dc.DrawText(text, new Point(0, 0));
                }
                Drawing.Freeze();
            }
        }

        /// <summary>
        /// Everything a rebuilt drawing depends on. Limit-rectangle fields are NaN without a
        /// workspace, and record equality decides reuse.
        /// </summary>
        private readonly record struct ScaleInputs(
            double Start,
            double End,
            double Width,
            double Height,
            double Dpi,
            Orientation Orientation,
            RulerUnits Unit,
            double FieldX,
            double FieldY,
            double FieldWidth,
            double FieldHeight,
            long AppearanceVersion);

        /// <summary>
        /// A limit-rectangle edge label: its value, its pixel along the ruler, and the span its
        /// text occupies, used to keep other labels clear of it.
        /// </summary>
        internal readonly record struct BoundaryLabel(
            double Value,
            double Pixel,
            double TextStart,
            double TextWidth);

        /// <summary>
        /// Draws a cached text drawing with its top-left corner at (x, y) in the current coordinate
        /// space.
        /// </summary>
        private static void DrawCachedText(DrawingContext drawing, CachedText text, double x, double y)
        {
            drawing.PushTransform(new TranslateTransform(x, y));
            drawing.DrawDrawing(text.Drawing);
            drawing.Pop();
        }

        private void RulerControl_Loaded(object sender, RoutedEventArgs e)
        {
            _Attached = true;
            // Connecting only while loaded means refresh callbacks run only for a control that is
            // in the tree.
            _Refresh.Connect(Controller);
            InvalidateScale();
        }

        private void RulerControl_Unloaded(object sender, RoutedEventArgs e)
        {
            _Attached = false;
            // Break the ViewController -> control refresh cycle and retain only pure scalar data.
            _Refresh.Connect(null);
            // Clearing every cache on unload means a reload rebuilds the scale from scratch.
            ClearTextCache();
            _CachedDrawing = null;
            _CachedScaleInputs = null;
            _NeedsRedraw = true;
        }

        private static void OnControllerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RulerControl control)
                return;
            if (control._Attached)
                control._Refresh.Connect(control.Controller);
            control.InvalidateScale();
        }

        /// <summary>
        /// Marks the cached drawing stale and asks WPF to call OnRender again.
        /// </summary>
        internal void InvalidateScale()
        {
            _NeedsRedraw = true;
            InvalidateVisual();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            InvalidateScale();
            // The cursor line length depends on the strip's size, so it is updated straight away.
            _UpdateCursorVisual();
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            // Cached text carries the old pixels-per-DIP, so it is dropped.
            ClearTextCache();
            InvalidateScale();
        }

        /// <summary>
        /// Refreshes the cursor first. It then draws nothing further unless the view is locked to a
        /// plane with a V3d view; otherwise it rebuilds the scale when stale and draws the cached
        /// drawing.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            _UpdateCursorVisual();
            var activeController = Controller;
            if (activeController is null || !activeController.LockedToPlane || activeController.V3dView is null)
                return;

            if (_NeedsRedraw || _CachedDrawing is null)
            {
                RenderRuler(activeController);
            }

            // If a rebuild failed, the last good drawing, if any, is drawn again.
            if (_CachedDrawing is not null)
            {
                dc.DrawDrawing(_CachedDrawing);
            }
        }

        /// <summary>
        /// True only when the cached drawing is current and has more than one child.
        /// </summary>
        internal bool HasRenderedContent =>
            !_NeedsRedraw && _CachedDrawing?.Children.Count > 1;

        /// <summary>
        /// One-line summary of the state that decides whether the scale draws.
        /// </summary>
        internal string RenderDiagnostic =>
            $"visible={Visibility}; controller={Controller is not null}; " +
            $"v3d={Controller?.V3dView is not null}; needsRedraw={_NeedsRedraw}; " +
            $"cachedChildren={_CachedDrawing?.Children.Count ?? 0}; " +
            $"size={ActualWidth:F1}x{ActualHeight:F1}; scale={Controller?.Viewport.Scale:R}";

        /// <summary>
        /// Reads the native window size, converts the strip's first and last device pixels to model
        /// coordinates, and hands the resulting range to UpdateCachedScale. Any failure or
        /// non-finite value returns false and leaves the cache as it was.
        /// </summary>
        private bool RenderRuler(ViewportController activeController)
        {
            var viewer = activeController.V3dView;
            int sw = 0, sh = 0;
            try
            {
                var window = viewer.Window();
                if (window == null)
                    return false;
                // Errors while reading the native window are treated as "cannot render yet."
                window.Size(ref sw, ref sh);
            }
            catch
            {
                return false;
            }

            if (sw <= 0 || sh <= 0 || ActualWidth <= 0 || ActualHeight <= 0) return false;

            var pixelsPerDip = DpiScaleHelper.GetEffectiveDpi(this).PixelsPerDip;
            if (!double.IsFinite(pixelsPerDip) || pixelsPerDip <= 0)
                return false;

            // Labels are rasterised for a particular pixels-per-DIP, so a change beyond 0.01
            // empties the cache.
            if (Math.Abs(_CachedDpiScale - pixelsPerDip) > 0.01)
            {
                _CachedDpiScale = pixelsPerDip;
                ClearTextCache();
            }

            // Ruler DIPs become view device pixels. For example, an offset of 30 at 1.5 pixels per
            // DIP starts at pixel 45.
            var startOffsetPx = StartOffset * pixelsPerDip;
            double startX = 0, startY = 0, startZ = 0, endX = 0, endY = 0, endZ = 0;

            try
            {
                if (RulerOrientation == Orientation.Horizontal)
                {
                    // A horizontal strip samples along the top pixel row and keeps X; a vertical
                    // one samples the left column and keeps Y.
                    viewer.Convert((int)startOffsetPx, 0, ref startX, ref startY, ref startZ);
                    viewer.Convert((int)(startOffsetPx + ActualWidth * pixelsPerDip), 0, ref endX, ref endY, ref endZ);
                }
                else
                {
                    viewer.Convert(0, (int)startOffsetPx, ref startX, ref startY, ref startZ);
                    viewer.Convert(0, (int)(startOffsetPx + ActualHeight * pixelsPerDip), ref endX, ref endY, ref endZ);
                }
            }
            catch
            {
                return false;
            }

            var startVal = RulerOrientation == Orientation.Horizontal ? startX : startY;
            var endVal = RulerOrientation == Orientation.Horizontal ? endX : endY;

            if (!double.IsFinite(startVal) || !double.IsFinite(endVal))
                return false;

            // Model coordinates are taken as millimetres, so dividing by 25.4 gives inches.
            if (Unit == RulerUnits.Inches)
            {
                startVal /= 25.4;
                endVal /= 25.4;
            }

            return UpdateCachedScale(startVal, endVal, activeController.WorkspaceController.Workspace);
        }

        /// <summary>
        /// Rebuilds the scale drawing only when the ScaleInputs snapshot differs from the one
        /// behind the current drawing. A rebuilt drawing is frozen and stored together with its
        /// snapshot.
        /// </summary>
        internal bool UpdateCachedScale(double startVal, double endVal, Workspace? workspace)
        {
            var inputs = new ScaleInputs(
                startVal, endVal, ActualWidth, ActualHeight, _CachedDpiScale,
                RulerOrientation, Unit, workspace?.LimitRectOriginX ?? double.NaN,
                workspace?.LimitRectOriginY ?? double.NaN, workspace?.LimitRectWidth ?? double.NaN,
                workspace?.LimitRectHeight ?? double.NaN, _ScaleAppearanceVersion);
            if (_CachedDrawing is not null && _CachedScaleInputs == inputs)
            {
                _NeedsRedraw = false;
                return true;
            }

            var drawing = new DrawingGroup();
            using (var drawingContext = drawing.Open())
            {
                // Returning here keeps the previous drawing and inputs, and leaves _NeedsRedraw
                // set so the next render tries again.
                if (!RenderScale(drawingContext, startVal, endVal, workspace))
                    return false;
            }

            drawing.Freeze();
            _CachedDrawing = drawing;
            _CachedScaleInputs = inputs;
            _NeedsRedraw = false;
            return true;
        }

        /// <summary>
        /// Paints the background, the limit-rectangle boundary labels, ticks and labels at one
        /// tenth of the major step, the baseline, and the unit text. It returns false for
        /// degenerate ranges without painting.
        /// </summary>
        internal bool RenderScale(DrawingContext dc, double startVal, double endVal, Workspace? workspace)
        {
            var guidelines = new GuidelineSet();
            double range = endVal - startVal;
            // A range below 0.0001 units, or a non-finite range, would make the step and pixel
            // maths meaningless.
            if (!double.IsFinite(range) || Math.Abs(range) < 0.0001) return false;

            double totalPixels = RulerOrientation == Orientation.Horizontal ? ActualWidth : ActualHeight;
            // The absolute range is used, so a view that maps right-to-left still gets a positive
            // step.
            double majorStep = CalculateStep(Math.Abs(range), totalPixels);
            if (!double.IsFinite(majorStep) || majorStep <= 0) return false;

            // Draw background
            if (BackgroundBrush != null)
            {
                dc.DrawRectangle(BackgroundBrush, null, new Rect(0, 0, ActualWidth, ActualHeight));
            }

            int subdiv = 10;
            double subdivStep = majorStep / subdiv;
            double midStep = majorStep / 2.0;

            // This is pixels per major interval. Mid labels need more than 75 px, and minor labels
            // need more than 40 px per tenth.
            double pixelsPerUnit = majorStep / Math.Abs(range) * totalPixels;
            bool showMidLabels = pixelsPerUnit > 75.0;
            bool showMinorLabels = (pixelsPerUnit / subdiv) > 40.0;

            // Expand range by one major interval on each side.
            double minRange = Math.Min(startVal, endVal);
            double maxRange = Math.Max(startVal, endVal);
            // Iteration starts one major step before the lower end and stops one after the upper
            // end. For example, range 0 to 250 with step 40 runs from -40 to 320 in steps of 4,
            // which is 90 ticks.
            double iterMin = Math.Floor(minRange / majorStep) * majorStep - majorStep;
            double iterMax = Math.Ceiling(maxRange / majorStep) * majorStep + majorStep;

            int loopGuard = 0;
            const int loopGuardLimit = 2000;
            double lastTextPos = -1000.0;
            // Tolerance for treating a value as zero or as a step multiple despite floating-point
            // drift from repeated addition.
            double epsilon = majorStep * 0.001;

            dc.PushGuidelineSet(guidelines);
            // Boundary labels are computed first so ordinary labels can avoid them.
            var boundaryLabels = BuildBoundaryLabels(
                startVal, endVal, totalPixels, workspace);
            var rulerUnit = Unit == RulerUnits.Inches ? "in" : "mm";
            var unitCache = _UnitText ??= new CachedText(new FormattedText(rulerUnit,
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _Typeface,
                9.0, Brushes.Red, _CachedDpiScale));
            // The unit text sits 4 px before the far end. It is displaced, and not drawn at all,
            // when it would come within 3 px of any boundary label.
            var unitStart = totalPixels - unitCache.Width - 4;
            var displaced = boundaryLabels.Exists(
                label => unitStart < label.TextStart + label.TextWidth + 3 &&
                    totalPixels > label.TextStart - 3);
            // Ordinary labels must avoid boundary labels, and the unit text when it is shown. The
            // NaN entry only reserves its text span.
            var hardLabels = new List<BoundaryLabel>(boundaryLabels);
            if (!displaced)
                hardLabels.Add(new BoundaryLabel(double.NaN, double.NaN,
                    unitStart, unitCache.Width));
            // Boundary ticks are drawn as major ticks. Each gets a fresh last-label position, so
            // the spacing rule never suppresses them.
            foreach (var boundary in boundaryLabels)
            {
                var labelLast = double.NegativeInfinity;
                DrawTick(dc, Math.Floor(boundary.Pixel) + 0.5, boundary.Value,
                    true, false, false, false, ref labelLast, boundaryLabels, boundary);
            }

            for (double i = iterMin; i <= iterMax; i += subdivStep)
            {
                // The guard caps the loop at about 2000 ticks in case of extreme ranges.
                if (loopGuard++ > loopGuardLimit) break;

                // Snap to zero if super close
                if (Math.Abs(i) < epsilon) i = 0.0;

                // Snapping to a multiple of the subdivision removes accumulated drift before
                // formatting and classifying the value.
                double normalizedVal = Math.Round(i / subdivStep) * subdivStep;
                if (Math.Abs(normalizedVal) < epsilon) normalizedVal = 0.0;

                // Pixels may be negative or reversed when the range runs backwards. Ticks more
                // than 50 px beyond either end are skipped.
                double px = (normalizedVal - startVal) / range * totalPixels;

                // Viewport culling: skip values completely outside visible area
                if (px < -50 || px > totalPixels + 50) continue;

                // Crisp integer pixels for sharp lines
                double x = Math.Floor(px) + 0.5;

                // The remainder is compared against both 0 and the step, because floating-point
                // modulo can land just under the step.
                double remainderMajor = Math.Abs(normalizedVal % majorStep);
                bool isMajor = remainderMajor < epsilon || Math.Abs(remainderMajor - majorStep) < epsilon;

                bool isMid = false;
                // A mid tick sits halfway between majors, which is well defined only for an even
                // subdivision count.
                if (!isMajor && subdiv % 2 == 0)
                {
                    double remainderMid = Math.Abs(normalizedVal % midStep);
                    isMid = remainderMid < epsilon || Math.Abs(remainderMid - midStep) < epsilon;
                }

                // Ordinary ticks share lastTextPos, so a label is skipped when it is too close to
                // the previous one drawn.
                DrawTick(dc, x, normalizedVal,
                    isMajor, isMid, showMidLabels, showMinorLabels, ref lastTextPos,
                    hardLabels);
            }

            var strokeWidth = 0.5;
            // The baseline is inset by half its 0.5 stroke so it stays fully inside the edge next
            // to the viewport.
            var pos = RulerOrientation == Orientation.Horizontal ? (ActualHeight - strokeWidth) : (ActualWidth - strokeWidth);
            if (RulerOrientation == Orientation.Horizontal)
                dc.DrawLine(_MinorTickPen, new Point(0, pos), new Point(ActualWidth, pos));
            else
                dc.DrawLine(_MinorTickPen, new Point(pos, 0), new Point(pos, ActualHeight));
            // The unit text is drawn in red near the far end: rotated on a vertical ruler, upright
            // at the top of a horizontal one.
            if (!displaced && RulerOrientation == Orientation.Horizontal)
                DrawCachedText(dc, unitCache, ActualWidth - unitCache.Width - 4, 2);
            else if (!displaced)
            {
                var top = ActualHeight - unitCache.Width - 4;
                dc.PushTransform(_VerticalTextRotation);
                // Under the rotation, this x places the rotated text so it spans screen y from
                // `top` to `top` plus its width, ending 4 px before the bottom.
                DrawCachedText(dc, unitCache, -top - unitCache.Width, 1);
                dc.Pop();
            }

            dc.Pop();
            return true;
        }

        /// <summary>
        /// Returns cached formatted text for a label string. When full, it evicts the oldest
        /// inserted entry. Entries use the brush and DPI current at creation, which is why changes
        /// to either clear the cache.
        /// </summary>
        private CachedText GetCachedText(string text)
        {
            if (_TextCache.TryGetValue(text, out var cached))
                return cached;
            if (_TextCache.Count >= MaxTextCacheSize)
                _TextCache.Remove(_TextCacheOrder.Dequeue());
            var result = new CachedText(new FormattedText(text,
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, _Typeface,
                9.0, _CachedTextBrush, _CachedDpiScale));
            _TextCache[text] = result;
            _TextCacheOrder.Enqueue(text);
            return result;
        }

        /// <summary>
        /// Locates the limit rectangle's two edges along this ruler and reserves a centred,
        /// in-bounds text span for each edge that falls on the strip. If the two spans collide,
        /// they are pushed apart around their midpoint.
        /// </summary>
        internal List<BoundaryLabel> BuildBoundaryLabels(
            double startVal, double endVal, double length, Workspace? workspace)
        {
            var prepared = new List<BoundaryLabel>(2);
            if (workspace is null || !double.IsFinite(length) || length <= 0 ||
                !double.IsFinite(endVal - startVal) || Math.Abs(endVal - startVal) < 0.0001)
                return prepared;
            var origin = RulerOrientation == Orientation.Horizontal
                ? workspace.LimitRectOriginX : workspace.LimitRectOriginY;
            var size = RulerOrientation == Orientation.Horizontal
                ? workspace.LimitRectWidth : workspace.LimitRectHeight;
            // Limit-rectangle values are in millimetres and are converted to match the ruler unit.
            var factor = Unit == RulerUnits.Inches ? 25.4 : 1.0;
            foreach (var dimensionValue in new[] { origin, origin + size })
            {
                var value = dimensionValue / factor;
                var pixel = (value - startVal) / (endVal - startVal) * length;
                // Edges off the strip, or non-finite ones, produce no label.
                if (!double.IsFinite(pixel) || pixel < 0 || pixel > length)
                    continue;
                var cached = GetCachedText(FormatValue(value));
                // The label is centred on its edge but clamped so its text never runs past either
                // end of the strip.
                var textStart = Math.Clamp(pixel - cached.Width / 2,
                    0, Math.Max(0, length - cached.Width));
                prepared.Add(new BoundaryLabel(value, pixel, textStart, cached.Width));
            }
            prepared.Sort((left, right) => left.Pixel.CompareTo(right.Pixel));
            // The two labels are separated only if they overlap within 3 px and both fit on the
            // strip. For example, edges at 100 and 110 px with 20 px texts become spans starting
            // at 83.5 and 106.5, leaving a 3 px gap.
            if (prepared.Count == 2 &&
                prepared[0].TextStart + prepared[0].TextWidth + 3 > prepared[1].TextStart &&
                prepared[0].TextWidth + prepared[1].TextWidth + 3 <= length)
            {
                var midpoint = (prepared[0].Pixel + prepared[1].Pixel) / 2;
                var start = Math.Clamp(midpoint,
                    prepared[0].TextWidth + 1.5,
                    length - prepared[1].TextWidth - 1.5);
                prepared[0] = prepared[0] with
                {
                    TextStart = start - 1.5 - prepared[0].TextWidth
                };
                prepared[1] = prepared[1] with { TextStart = start + 1.5 };
            }
            return prepared;
        }

        /// <summary>
        /// Draws one tick from the strip's inner edge, then optionally its label. Ordinary labels
        /// are skipped if they come too close to the previous label or overlap a reserved span. A
        /// boundary label bypasses both checks and uses its precomputed start.
        /// </summary>
        private void DrawTick(DrawingContext dc, double px, double val,
            bool isMajor, bool isMid, bool showMidLabels, bool showMinorLabels, ref double lastTextPos,
            List<BoundaryLabel> boundaryLabels, BoundaryLabel? boundary = null)
        {
            // Major ticks always try to label; mid and minor ticks label only when their spacing
            // flags allow it.
            bool shouldDrawLabel = isMajor || (isMid && showMidLabels) || (!isMajor && !isMid && showMinorLabels);

            double tickLength;
            if (isMajor) tickLength = MajorTickLen;
            else if (isMid) tickLength = 7.0;
            else tickLength = 5.0;

            Pen pen = isMajor ? _MajorTickPen! : _MinorTickPen!;

            double totalLength = MajorTickLen;

            if (RulerOrientation == Orientation.Horizontal)
            {
                dc.DrawLine(pen, new Point(px, ActualHeight), new Point(px, ActualHeight - tickLength));

                if (shouldDrawLabel)
                {
                    // Horizontal labels need at least 35 px from the previous label.
                    if (!boundary.HasValue && Math.Abs(px - lastTextPos) < 35.0) return;

                    string text = FormatValue(val);
                    var ft = GetCachedText(text);

                    // Center text exactly on grid dividing line position
                    double tx = Math.Round(boundary?.TextStart ?? px - ft.Width / 2);
                    // The overlap test uses 3 px padding on each side of every reserved span.
                    if (!boundary.HasValue && boundaryLabels.Exists(
                        label => tx < label.TextStart + label.TextWidth + 3 &&
                            tx + ft.Width > label.TextStart - 3)) return;

                    // Position text beautifully above the tick mark with small padding
                    double ty = Math.Round(ActualHeight - totalLength - ft.Height - 1.0);

                    // The label sits just above the space a major tick occupies, independent of
                    // this tick's own length.
                    DrawCachedText(dc, ft, tx, ty);
                    lastTextPos = px;
                }
            }
            else
            {
                dc.DrawLine(pen, new Point(ActualWidth, px), new Point(ActualWidth - tickLength, px));

                if (shouldDrawLabel)
                {
                    // Vertical labels are rotated and read along the strip, so a smaller 20 px
                    // spacing is used.
                    if (!boundary.HasValue && Math.Abs(px - lastTextPos) < 20.0) return;

                    string text = FormatValue(val);
                    var ft = GetCachedText(text);

                    // textStart is measured down the strip; it is rounded only after conversion
                    // into rotated space.
                    double textStart = boundary?.TextStart ?? px - ft.Width / 2;
                    if (!boundary.HasValue && boundaryLabels.Exists(
                        label => textStart < label.TextStart + label.TextWidth + 3 &&
                            textStart + ft.Width > label.TextStart - 3)) return;

                    dc.PushTransform(_VerticalTextRotation);
                    // With the -90 rotation, this x makes the text span screen y from textStart to
                    // textStart plus its width. The ty of 1 keeps it 1 px from the outer edge.
                    double tx = Math.Round(-textStart - ft.Width);
                    // Position text beautifully left of the tick mark with small padding
                    double ty = 1.0;

                    DrawCachedText(dc, ft, tx, ty);
                    dc.Pop();
                    lastTextPos = px;
                }
            }
        }

        /// <summary>
        /// Near-zero values print as "0", which avoids a "-0" from drift. Others show up to two
        /// decimals using the current culture, so 2.5 gives "2.5" and 40 gives "40".
        /// </summary>
        private static string FormatValue(double val)
        {
            if (Math.Abs(val) < 0.000001) return "0";
            return val.ToString("0.##");
        }

        /// <summary>
        /// Picks the major step so that a major interval lands about every 100 px. Steps of at
        /// least 5 follow a doubling series (5, 10, 20, 40 and so on); smaller steps use 1, 2 or 5
        /// times a power of ten.
        /// </summary>
        private double CalculateStep(double range, double totalPixels)
        {
            if (range == 0 || totalPixels == 0) return 1.0;

            // For example, a range of 250 over 500 px gives targetPx 5 and rawStep 50.
            double targetPx = totalPixels / 100.0;
            double rawStep = range / targetPx;
            if (rawStep <= 0) return 1.0;

            double step;
            // Continuing that example, doubling from 5 stops at 40, because 50 is not at least 40
            // times the square root of 2, which is about 56.6.
            if (rawStep >= 5)
            {
                step = 5.0;
                while (rawStep >= step * Math.Sqrt(2))
                {
                    step *= 2.0;
                }
                return step;
            }

            // For rawStep 0.7, the exponent is -1, the base step is 0.1 and q is 7, so the result
            // is 0.5.
            double exponent = Math.Floor(Math.Log10(rawStep));
            double baseStep = Math.Pow(10.0, exponent);
            double q = rawStep / baseStep;

            // The square-root thresholds split each decade geometrically. For example, rawStep 3
            // gives q 3, below the square root of 10, which is about 3.16, so the step is 2.
            if (q < Math.Sqrt(2)) return 1.0 * baseStep;
            if (q < Math.Sqrt(10)) return 2.0 * baseStep;
            return 5.0 * baseStep;
        }
    }
}
