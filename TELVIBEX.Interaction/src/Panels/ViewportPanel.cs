using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;

namespace TELVIBEX.Interaction.Panels
{
    /// <summary>
    /// Shows a workspace's view: the native view window (a ViewportHwndHost as Child) and, over
    /// it, the overlay with the HUD elements and the operation hint. The overlay lives in a popup
    /// because WPF content cannot draw over a native window. The model (DataContext) says which
    /// workspace controller is shown.
    /// </summary>
    public class ViewportPanel : Decorator, IDisposable
    {
        public static readonly DependencyProperty ClippingBorderProperty = DependencyProperty.Register(
            nameof(ClippingBorder), typeof(Thickness), typeof(ViewportPanel),
            new FrameworkPropertyMetadata(new Thickness(), (d, _) => ((ViewportPanel)d).RefreshNativeViewportLayout(false)));

        private readonly Popup _OverlayPopup;
        private readonly Grid _Overlay;
        private ViewportPanelModel _ObservedModel;
        private bool _IsDisposed;

        public ViewportPanel()
        {
            DataContext = new ViewportPanelModel();

            var hudElements = new ItemsControl { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(8) };
            hudElements.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ViewportPanelModel.HudElements)));
            var hint = new TextBlock { Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Foreground = Brushes.White };
            hint.SetBinding(TextBlock.TextProperty, new Binding(nameof(ViewportPanelModel.HintMessage)));
            hint.SetBinding(TextBlock.FontSizeProperty, new Binding(nameof(ViewportPanelModel.OperationHintFontSize)));
            hint.SetBinding(VisibilityProperty, new Binding(nameof(ViewportPanelModel.ShowOperationHints)) { Converter = new BooleanToVisibilityConverter() });
            _Overlay = new Grid { Background = Brushes.Transparent };
            _Overlay.Children.Add(hint);
            _Overlay.Children.Add(hudElements);
            _Overlay.Children.Add(new ArtworkOrderOverlay());
            _Overlay.Children.Add(new ViewportGridInfo { Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Foreground = Brushes.White, IsHitTestVisible = false });
            _OverlayPopup = new Popup
            {
                AllowsTransparency = true,
                Placement = PlacementMode.Relative,
                PlacementTarget = this,
                Child = _Overlay,
                IsHitTestVisible = true,
            };
            _OverlayPopup.SetBinding(DataContextProperty, new Binding(nameof(DataContext)) { Source = this });

            DataContextChanged += (_, _) => _ObserveModel();
            SizeChanged += (_, _) => RefreshNativeViewportLayout(false);
            _ObserveModel();
        }

        public ViewportPanelModel Model => DataContext as ViewportPanelModel;

        /// <summary>
        /// The part of the panel, at its edges, that other controls cover; the native window
        /// leaves it free.
        /// </summary>
        public Thickness ClippingBorder
        {
            get => (Thickness)GetValue(ClippingBorderProperty);
            set => SetValue(ClippingBorderProperty, value);
        }

        /// <summary>
        /// The panel over the view that holds the HUD; others (progress cards) may add children.
        /// </summary>
        public object OverlayContent => _Overlay;

        /// <summary>
        /// Shows or hides the overlay.
        /// </summary>
        public void SetOverlayActive(bool active)
        {
            _OverlayPopup.IsOpen = active && !_IsDisposed && IsVisible;
        }

        /// <summary>
        /// Lets the native window take input, or not.
        /// </summary>
        public void SetWindowEnabled(bool enabled)
        {
            if (Child != null)
                Child.IsEnabled = enabled;
        }

        /// <summary>
        /// Fits the native window and the overlay to the panel; with redefineEditor, the
        /// workspace's editor is started again so that its handles follow the new view.
        /// </summary>
        public void RefreshNativeViewportLayout(bool redefineEditor)
        {
            if (_IsDisposed)
                return;
            if (Child is FrameworkElement host)
                host.Margin = ClippingBorder;
            _OverlayPopup.Width = Math.Max(0, ActualWidth);
            _OverlayPopup.Height = Math.Max(0, ActualHeight);
            // Nudging the offset makes an open popup follow the panel's new place.
            _OverlayPopup.HorizontalOffset += 1;
            _OverlayPopup.HorizontalOffset -= 1;
            Model?.ViewportController?.Resize();
            if (redefineEditor)
                Model?.WorkspaceController?.UpdateEditor();
        }

        /// <summary>
        /// Makes the native window show the model's current view controller.
        /// </summary>
        public void RefreshViewportController()
        {
            if (_IsDisposed)
                return;
            var controller = Model?.ViewportController;
            if (Child is ViewportHwndHost host && ReferenceEquals(host.ViewportController, controller))
                return;
            (Child as HwndHost)?.Dispose();
            Child = controller == null ? null : new ViewportHwndHost(controller);
            RefreshNativeViewportLayout(false);
        }

        private void _ObserveModel()
        {
            if (_ObservedModel != null)
                _ObservedModel.PropertyChanged -= _Model_PropertyChanged;
            _ObservedModel = Model;
            if (_ObservedModel != null)
                _ObservedModel.PropertyChanged += _Model_PropertyChanged;
            RefreshViewportController();
        }

        private void _Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewportPanelModel.ViewportController))
                RefreshViewportController();
        }

        public void Dispose()
        {
            if (_IsDisposed)
                return;
            SetOverlayActive(false);
            _IsDisposed = true;
            if (_ObservedModel != null)
                _ObservedModel.PropertyChanged -= _Model_PropertyChanged;
            Model?.Connect(null);
            (Child as HwndHost)?.Dispose();
            Child = null;
        }
    }
}
