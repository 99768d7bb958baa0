/*
 * Draws a transient height guide over the 3D viewport for the currently selected bodies. Connect
 * subscribes to the viewport controller, the workspace, the selection, the document workspace, the
 * static shape-change event, and each selected body and its layer. Each of these handlers only
 * sets the geometry and visual dirty flags through RequestRefresh. Once per WPF frame, UpdateFrame
 * turns those flags plus the camera state into a single repaint decision, recomputing the combined
 * bounds only when geometry is dirty. OnRender then projects world points to the screen and draws
 * the ground footprint, the guide lines, the clearance line and a two-line label.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Transient 3D height guide for the selected models.  It is not a Shape or
    /// persistence entity; it is drawn with DrawingContext only while Normal 3D Mode
    /// and the height ruler setting are active.
    /// </summary>
    public sealed class ThreeDHeightMeasureOverlay : FrameworkElement, IEffectiveDpiAware
    {
        /// <summary>
        /// Setting Controller calls Connect, which does nothing until the element is loaded, so a
        /// controller assigned early is picked up by the Loaded handler.
        /// </summary>
        public static readonly DependencyProperty ControllerProperty =
            DependencyProperty.Register(nameof(Controller), typeof(ViewportController),
                typeof(ThreeDHeightMeasureOverlay),
                new PropertyMetadata(null, (d, _) => ((ThreeDHeightMeasureOverlay)d).Connect()));

        public ViewportController Controller
        {
            get => (ViewportController)GetValue(ControllerProperty);
            set => SetValue(ControllerProperty, value);
        }

        /// <summary>
        /// The union bounds of the measurable selected bodies, or default (HasValue false) when
        /// none qualify. MeasurementRevision increments once for each recompute in UpdateFrame.
        /// </summary>
        internal MeasurementBounds Measurement { get; private set; }
        internal int MeasurementRevision { get; private set; }

        /// <summary>
        /// Clearance is measured from the world plane Z = 0; the label treats world units as
        /// millimetres and divides by 25.4 for inches.
        /// </summary>
        private const double GroundZMm = 0.0;
        /// <summary>
        /// Used only by DrawTick to detect a zero-length clearance line.
        /// </summary>
        private const double Epsilon = 1e-9;
        /// <summary>
        /// Every pen and brush is frozen by MakePen and MakeBrush, so WPF can share them across
        /// renders without tracking changes.
        /// </summary>
        private readonly Pen _heightPen = MakePen(Color.FromRgb(220, 73, 56), 1.7, DashStyles.Dash);
        private readonly Pen _groundPen = MakePen(Color.FromArgb(190, 48, 116, 174), 1.05, DashStyles.Dash);
        private readonly Pen _guidePen = MakePen(Color.FromArgb(170, 44, 145, 92), 1.0, DashStyles.Dot);
        private readonly Brush _labelBackground = MakeBrush(Color.FromArgb(228, 255, 255, 255));
        private readonly Pen _labelBorder = MakePen(Color.FromArgb(210, 220, 73, 56), 1.0, DashStyles.Solid);
        private readonly Typeface _labelTypeface = new Typeface(SystemFonts.MessageFontFamily,
            FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

        /// <summary>
        /// These snapshots are taken at Connect so that Disconnect unsubscribes from the same
        /// instances even if Controller has changed since.
        /// </summary>
        private ViewportController _controller;
        private WorkspaceController _workspace;
        private Workspace _documentWorkspace;
        private bool _connected;
        /// <summary>
        /// True if the previous frame was active, so activation forces one paint and deactivation
        /// forces one clearing paint.
        /// </summary>
        private bool _wasActive;
        private bool _geometryDirty = true;
        private bool _visualDirty = true;
        private bool _haveCameraState;
        /// <summary>
        /// The last camera projection and world-view state values, compared every frame to detect
        /// camera movement.
        /// </summary>
        private ulong _projectionState;
        private ulong _worldViewState;
        private readonly List<Body> _observedBodies = new List<Body>();
        /// <summary>
        /// A HashSet, so a layer shared by several selected bodies is subscribed to only once.
        /// </summary>
        private readonly HashSet<Layer> _observedLayers = new HashSet<Layer>();

        public ThreeDHeightMeasureOverlay()
        {
            // Not hit-testable, so mouse input passes through to the viewport underneath.
            IsHitTestVisible = false;
            Focusable = false;
            ClipToBounds = true;
            SnapsToDevicePixels = true;
            Loaded += (_, _) => Connect();
            Unloaded += (_, _) => Disconnect();
            SizeChanged += (_, _) => RequestRefresh();
            IsVisibleChanged += (_, _) => RequestRefresh();
        }

        private static Brush MakeBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private static Pen MakePen(Color color, double width, DashStyle style)
        {
            var pen = new Pen(MakeBrush(color), width) { DashStyle = style };
            pen.Freeze();
            return pen;
        }

        private void Connect()
        {
            if (!IsLoaded) return;
            // If already connected to the same controller, only a geometry refresh is needed.
            // Otherwise everything is torn down and rebuilt. Without a workspace the overlay stays
            // disconnected.
            if (_connected && ReferenceEquals(_controller, Controller))
            {
                RequestRefresh(geometry: true);
                return;
            }

            Disconnect();
            _controller = Controller;
            _workspace = _controller?.WorkspaceController;
            _documentWorkspace = _workspace?.Workspace;
            if (_workspace == null) return;

            _connected = true;
            _controller.PropertyChanged += ControllerPropertyChanged;
            _workspace.Selection.SelectionChanged += SelectionChanged;
            _workspace.PropertyChanged += WorkspacePropertyChanged;
            if (_documentWorkspace != null)
                _documentWorkspace.PropertyChanged += DocumentWorkspacePropertyChanged;
            // Shape.ShapeChanged is static, so it would keep this overlay reachable if Disconnect
            // did not remove the handler.
            Shape.ShapeChanged += ShapeChanged;
            RebindBodies();
            // The rendering hook fires once per WPF frame. This is where camera movement is
            // noticed, because no camera event is subscribed here.
            CompositionTarget.Rendering += OnRendering;
        }

        private void Disconnect()
        {
            CompositionTarget.Rendering -= OnRendering;
            Shape.ShapeChanged -= ShapeChanged;
            if (_controller != null) _controller.PropertyChanged -= ControllerPropertyChanged;
            if (_workspace != null)
            {
                _workspace.Selection.SelectionChanged -= SelectionChanged;
                _workspace.PropertyChanged -= WorkspacePropertyChanged;
            }
            if (_documentWorkspace != null)
                _documentWorkspace.PropertyChanged -= DocumentWorkspacePropertyChanged;
            UnbindBodies();
            _controller = null;
            _workspace = null;
            _documentWorkspace = null;
            // Clearing the measurement and setting both dirty flags means the next Connect starts
            // with a full recompute. InvalidateVisual erases the last drawing, because OnRender
            // draws nothing while disconnected.
            Measurement = default;
            _connected = false;
            _wasActive = false;
            _haveCameraState = false;
            _geometryDirty = _visualDirty = true;
            InvalidateVisual();
        }

        private void RequestRefresh(bool geometry = false)
        {
            // Handlers may fire off the UI thread, so the request is re-posted to the dispatcher,
            // unless the dispatcher is shutting down.
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted)
                    Dispatcher.InvokeAsync(() => RequestRefresh(geometry));
                return;
            }
            // The geometry flag is OR-ed, so a later visual-only request cannot cancel a pending
            // bounds recompute.
            _geometryDirty |= geometry;
            _visualDirty = true;
            InvalidateVisual();
        }

        public void OnEffectiveDpiChanged() => RequestRefresh();

        private void SelectionChanged(SelectionManager selection) => RebindBodies();

        private void ControllerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // An empty or null property name means all properties changed, so it refreshes as
            // well.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(ViewportController.LockedToPlane)
                || e.PropertyName == nameof(ViewportController.ScreenSize)
                || e.PropertyName == nameof(ViewportController.DpiScale))
                RequestRefresh();
        }

        private void WorkspacePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName)
                || e.PropertyName == nameof(WorkspaceController.IsNormalThreeDModeActive)
                || e.PropertyName == nameof(WorkspaceController.ActiveViewport)
                || e.PropertyName == nameof(WorkspaceController.ShowThreeDHeightRuler))
                RequestRefresh();
        }

        private void DocumentWorkspacePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(Workspace.RulerUnit))
                RequestRefresh();
        }

        private void BodyPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A layer change needs a rebind because layer subscriptions follow each body's current
            // layer. Transform, shape and visibility changes only need new bounds.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(InteractiveEntity.Layer))
                RebindBodies();
            else if (e.PropertyName is nameof(Body.Position) or nameof(Body.Rotation)
                     or nameof(Body.Shape) or nameof(Body.RootShape) or nameof(InteractiveEntity.IsVisible))
                RequestRefresh(geometry: true);
        }

        private void LayerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(Layer.IsVisible))
                RequestRefresh(geometry: true);
        }

        private void ShapeChanged(Shape shape)
        {
            // Only shapes belonging to observed bodies trigger a recompute, and nothing is done
            // while Shape.IsRuntimeChangeNotification is set.
            if (shape != null && !Shape.IsRuntimeChangeNotification
                && _observedBodies.Contains(shape.Body))
                RequestRefresh(geometry: true);
        }

        private void UnbindBodies()
        {
            foreach (var body in _observedBodies)
                body.PropertyChanged -= BodyPropertyChanged;
            foreach (var layer in _observedLayers)
                layer.PropertyChanged -= LayerPropertyChanged;
            _observedBodies.Clear();
            _observedLayers.Clear();
        }

        private void RebindBodies()
        {
            // Body notifications may arrive on another thread; the observed sets change only on
            // the dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                if (!Dispatcher.HasShutdownStarted)
                    Dispatcher.InvokeAsync(RebindBodies);
                return;
            }
            // The old subscriptions are dropped first, then Distinct keeps a body that appears
            // twice in the selection from being subscribed twice.
            UnbindBodies();
            var selected = _workspace?.Selection?.SelectedEntities;
            if (selected != null)
            {
                foreach (var body in selected.OfType<Body>().Distinct())
                {
                    _observedBodies.Add(body);
                    body.PropertyChanged += BodyPropertyChanged;
                    if (body.Layer != null && _observedLayers.Add(body.Layer))
                        body.Layer.PropertyChanged += LayerPropertyChanged;
                }
            }
            RequestRefresh(geometry: true);
        }

        /// <summary>
        /// Every condition must hold for the overlay to draw. If any fails, UpdateFrame reports one
        /// clearing repaint and OnRender draws nothing.
        /// </summary>
        private bool IsActive => _connected && IsVisible
            && _workspace?.ShowThreeDHeightRuler == true
            && _workspace.IsNormalThreeDModeActive
            && _controller?.LockedToPlane == false
            && _controller.V3dView != null && !_controller.V3dView.IsDisposed()
            && _controller.V3dView.IfWindow();

        private void OnRendering(object sender, System.EventArgs e)
        {
            if (UpdateFrame()) InvalidateVisual();
        }

        /// <summary>
        /// Returns whether a repaint is needed this frame. When inactive, it returns true only on
        /// the frame where the overlay stops being active, so the old drawing is cleared once and
        /// not every frame.
        /// </summary>
        internal bool UpdateFrame()
        {
            if (!IsActive)
            {
                var releasedLayer = _wasActive;
                _wasActive = false;
                _haveCameraState = false;
                return releasedLayer;
            }

            // A repaint is needed on the first active frame or after any refresh request; bounds
            // are recomputed only when geometry is dirty.
            var needsPaint = _visualDirty || !_wasActive;
            _wasActive = true;
            _visualDirty = false;
            if (_geometryDirty)
            {
                _geometryDirty = false;
                Measurement = MeasureBodies(_observedBodies);
                MeasurementRevision++;
                needsPaint = true;
            }
            // With no measurement there is nothing to draw, so the camera is not checked at all.
            if (!Measurement.HasValue) return needsPaint;

            var camera = _controller.V3dView.Camera();
            var projectionState = camera.ProjectionState();
            var worldViewState = camera.WorldViewState();
            // Example: orbiting the camera changes WorldViewState and triggers a repaint, while
            // still frames return false and skip InvalidateVisual.
            if (!_haveCameraState || projectionState != _projectionState
                || worldViewState != _worldViewState)
            {
                _projectionState = projectionState;
                _worldViewState = worldViewState;
                _haveCameraState = true;
                needsPaint = true;
            }
            return needsPaint;
        }

        /// <summary>
        /// Builds one axis-aligned box around the visible Box and Cylinder bodies. A body whose
        /// layer is null still counts. Example: a box spanning Z 10 to 30 and a cylinder spanning Z
        /// 0 to 50 give min Z 0, max Z 50 and count 2.
        /// </summary>
        internal static MeasurementBounds MeasureBodies(IEnumerable<Body> bodies)
        {
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
            int count = 0;
            foreach (var body in bodies)
            {
                if (body == null || !body.IsVisible || body.Layer?.IsVisible == false) continue;
                var shape = body.Shape;
                if (shape == null || (shape.ShapeType != ShapeType.Box
                    && shape.ShapeType != ShapeType.Cylinder)) continue;
                try
                {
                    var transformed = shape.GetTransformedBRep();
                    if (transformed == null || transformed.IsDisposed() || transformed.IsNull())
                        continue;
                    using var box = new Bnd_Box();
                    // In OCCT the two flags are useTriangulation, set only for cylinders, and
                    // useShapeTolerance, which is not added.
                    BRepBndLib.AddOptimal(transformed, box,
                        shape.ShapeType == ShapeType.Cylinder, false);
                    // A zero gap keeps the box tight to the geometry instead of enlarging it.
                    box.SetGap(0.0);
                    // Empty or infinite boxes would poison the min/max accumulation, so they are
                    // skipped, as are non-finite corners.
                    if (box.IsVoid() || box.IsWhole()) continue;
                    var near = box.CornerMin();
                    var far = box.CornerMax();
                    if (!double.IsFinite(near.X) || !double.IsFinite(near.Y) || !double.IsFinite(near.Z)
                        || !double.IsFinite(far.X) || !double.IsFinite(far.Y) || !double.IsFinite(far.Z))
                        continue;
                    count++;
                    minX = System.Math.Min(minX, near.X);
                    minY = System.Math.Min(minY, near.Y);
                    minZ = System.Math.Min(minZ, near.Z);
                    maxX = System.Math.Max(maxX, far.X);
                    maxY = System.Math.Max(maxY, far.Y);
                    maxZ = System.Math.Max(maxZ, far.Z);
                }
                catch { }
            }
            // If no body qualified, the result is default, with HasValue false.
            return count == 0 ? default
                : new MeasurementBounds(new Pnt(minX, minY, minZ),
                    new Pnt(maxX, maxY, maxZ), count);
        }

        private bool TryProject(Pnt point, out Point screen)
        {
            screen = default;
            if (!IsActive || !double.IsFinite(point.X) || !double.IsFinite(point.Y)
                || !double.IsFinite(point.Z)
                || !_controller.PointToScreen(point, out var xPixels, out var yPixels))
                return false;
            // PointToScreen yields device pixels. Dividing by the DPI scale gives WPF units; for
            // example, 300 px at scale 1.5 becomes 200.
            var dpi = DpiScaleHelper.GetEffectiveDpi(this);
            if (!double.IsFinite(dpi.DpiScaleX) || !double.IsFinite(dpi.DpiScaleY)
                || dpi.DpiScaleX <= 0.0 || dpi.DpiScaleY <= 0.0)
                return false;
            screen = new Point(xPixels / dpi.DpiScaleX, yPixels / dpi.DpiScaleY);
            return double.IsFinite(screen.X) && double.IsFinite(screen.Y);
        }

        private void DrawWorldLine(DrawingContext dc, Pen pen, Pnt a, Pnt b)
        {
            // If either end fails to project, the whole segment is skipped instead of being drawn
            // to a wrong point.
            if (TryProject(a, out var pa) && TryProject(b, out var pb))
                dc.DrawLine(pen, pa, pb);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (!IsActive || !Measurement.HasValue || ActualWidth <= 0.0 || ActualHeight <= 0.0)
                return;
            var min = Measurement.Min;
            var max = Measurement.Max;
            // The red line runs vertically through the footprint centre, from Z = 0 up to the
            // bottom of the bounds, so its length shows ground clearance and not model height.
            var x = (min.X + max.X) * 0.5;
            var y = (min.Y + max.Y) * 0.5;
            if (!TryProject(new Pnt(x, y, min.Z), out var heightTop)
                || !TryProject(new Pnt(x, y, GroundZMm), out var heightBottom))
                return;

            // These are the footprint corners on the ground. The loop draws the ground outline,
            // repeats it at the bottom and top heights, and adds a vertical edge at each corner.
            // Each vertical edge spans from min(min.Z, 0) to max(max.Z, 0), so it reaches both the
            // ground and the model even when the model is below ground.
            var corners = new[]
            {
                new Pnt(min.X, min.Y, GroundZMm), new Pnt(max.X, min.Y, GroundZMm),
                new Pnt(max.X, max.Y, GroundZMm), new Pnt(min.X, max.Y, GroundZMm)
            };
            for (int i = 0; i < corners.Length; i++)
            {
                var current = corners[i]; var next = corners[(i + 1) % corners.Length];
                DrawWorldLine(dc, _groundPen, current, next);
                DrawWorldLine(dc, _guidePen, new Pnt(current.X, current.Y, min.Z), new Pnt(next.X, next.Y, min.Z));
                DrawWorldLine(dc, _guidePen, new Pnt(current.X, current.Y, max.Z), new Pnt(next.X, next.Y, max.Z));
                DrawWorldLine(dc, _guidePen, new Pnt(current.X, current.Y, System.Math.Min(min.Z, 0.0)),
                    new Pnt(current.X, current.Y, System.Math.Max(max.Z, 0.0)));
            }
            // These two lines form a cross on the ground through the footprint centre.
            DrawWorldLine(dc, _guidePen, new Pnt(min.X, y, GroundZMm), new Pnt(max.X, y, GroundZMm));
            DrawWorldLine(dc, _guidePen, new Pnt(x, min.Y, GroundZMm), new Pnt(x, max.Y, GroundZMm));
            dc.DrawLine(_heightPen, heightTop, heightBottom);
            // Ticks are drawn at both ends, each oriented against the opposite end.
            DrawTick(dc, heightTop, heightBottom);
            DrawTick(dc, heightBottom, heightTop);

            // Example: min.Z 5 and max.Z 25 give clearance 5 and height 20 in mm. In inches these
            // show as 0.197 and 0.787, formatted to at most three decimals with the current
            // culture's separator.
            var unit = _documentWorkspace?.RulerUnit == Workspace.RulerUnits.Inches ? "in" : "mm";
            var unitFactor = unit == "in" ? 25.4 : 1.0;
            string Number(double value) =>
                (value / unitFactor).ToString("0.###", CultureInfo.CurrentCulture);
            var label = $"{ThreeDHeightRulerText.F("GroundClearance", Number(min.Z - GroundZMm), unit)}\n"
                + $"{ThreeDHeightRulerText.F("ModelHeight", Number(max.Z - min.Z), unit)}";
            // The text is wrapped to at most 260 units but never below 1, even in a narrow view.
            // It is limited to two lines and trimmed with an ellipsis.
            var formatted = new FormattedText(label, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                _labelTypeface, 12.0, Brushes.Firebrick,
                DpiScaleHelper.GetEffectiveDpi(this).PixelsPerDip)
            {
                MaxTextWidth = System.Math.Max(1.0, System.Math.Min(260.0, ActualWidth - 24.0)),
                MaxLineCount = 2,
                Trimming = TextTrimming.CharacterEllipsis,
            };
            // The label sits 10 units to the right of the line's midpoint and is vertically
            // centred on it.
            var textLocation = new Point((heightTop.X + heightBottom.X) * 0.5 + 10.0,
                (heightTop.Y + heightBottom.Y) * 0.5 - formatted.Height * 0.5);
            // The Max keeps the clamp's upper bound at least equal to its lower bound, because
            // Math.Clamp throws when max is less than min.
            textLocation.X = System.Math.Clamp(textLocation.X, 12.0,
                System.Math.Max(12.0, ActualWidth - formatted.Width - 12.0));
            textLocation.Y = System.Math.Clamp(textLocation.Y, 8.0,
                System.Math.Max(8.0, ActualHeight - formatted.Height - 8.0));
            // The background rectangle is padded 6 units horizontally and 4 vertically around the
            // text.
            var box = new Rect(textLocation.X - 6.0, textLocation.Y - 4.0,
                formatted.Width + 12.0, formatted.Height + 8.0);
            dc.DrawRoundedRectangle(_labelBackground, _labelBorder, box, 4.0, 4.0);
            dc.DrawText(formatted, textLocation);
        }

        /// <summary>
        /// Draws a 10-unit tick through point, perpendicular to the line toward other, using the
        /// normal (-dy, dx) scaled to length 5. Example: dx 0 and dy 100 give a horizontal tick. If
        /// the two ends coincide, a dot of radius 3.5 is drawn instead.
        /// </summary>
        private void DrawTick(DrawingContext dc, Point point, Point other)
        {
            var dx = other.X - point.X;
            var dy = other.Y - point.Y;
            var length = System.Math.Sqrt(dx * dx + dy * dy);
            if (!double.IsFinite(length) || length < Epsilon)
            {
                dc.DrawEllipse(Brushes.Firebrick, null, point, 3.5, 3.5);
                return;
            }
            var normalX = -dy / length * 5.0;
            var normalY = dx / length * 5.0;
            dc.DrawLine(_heightPen,
                new Point(point.X - normalX, point.Y - normalY),
                new Point(point.X + normalX, point.Y + normalY));
        }

        /// <summary>
        /// The default value has HasValue false, which distinguishes "nothing measurable" from real
        /// bounds at the origin. BodyCount is the number of bodies that contributed to the bounds.
        /// </summary>
        internal readonly struct MeasurementBounds
        {
            public readonly bool HasValue;
            public readonly Pnt Min;
            public readonly Pnt Max;
            public readonly int BodyCount;

            public MeasurementBounds(Pnt min, Pnt max, int bodyCount)
            {
                HasValue = true;
                Min = min;
                Max = max;
                BodyCount = bodyCount;
            }
        }
    }
}
