/*
 * Provides a drag preview window for toolbars with two looks: a thin grey translucent frame while
 * the toolbar is dragged freely, and a thicker, darker frame over a dock target. UpdateDockPreview
 * switches to the dock look and snaps the window to the given rectangle. RestoreFreeDragMode
 * switches back and resizes the window without moving it. SetMode reapplies brushes only when the
 * mode actually changes.
 */
using System.Windows;
using System.Windows.Media;

namespace TELVIBEX.Window
{
    public partial class ToolbarDragPreviewWindow : System.Windows.Window
    {
        /// <summary>
        /// Defaults to FreeDrag, the enum's first value, so a first SetMode(FreeDrag) returns early
        /// and keeps the brushes defined in XAML.
        /// </summary>
        private PreviewMode _currentMode;
        private double _dpiScaleX = 1d;
        private double _dpiScaleY = 1d;

        public ToolbarDragPreviewWindow()
        {
            InitializeComponent();
        }

        public PreviewMode CurrentMode => _currentMode;

        public void SetDpiScale(double scaleX, double scaleY)
        {
            _dpiScaleX = scaleX;
            _dpiScaleY = scaleY;
        }

        public void SetSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public void SetPosition(double left, double top)
        {
            Left = left;
            Top = top;
        }

        public void SetMode(PreviewMode mode)
        {
            if (_currentMode == mode) return;

            _currentMode = mode;

            switch (mode)
            {
                case PreviewMode.FreeDrag:
                    PreviewBorder.BorderBrush = new SolidColorBrush(Colors.Gray);
                    PreviewBorder.BorderThickness = new Thickness(2);
                    // An alpha of 64 out of 255 gives roughly 25% opacity, and the 96 used in dock
                    // mode gives roughly 38%.
                    PreviewBorder.Background = new SolidColorBrush(Color.FromArgb(64, 128, 128, 128));
                    break;
                case PreviewMode.DockPreview:
                    PreviewBorder.BorderBrush = new SolidColorBrush(Colors.Black);
                    PreviewBorder.BorderThickness = new Thickness(3);
                    PreviewBorder.Background = new SolidColorBrush(Color.FromArgb(96, 0, 0, 0));
                    break;
            }
        }

        public void UpdateDockPreview(Rect dockRect)
        {
            // The mode is set first so the new look and the new bounds appear together.
            SetMode(PreviewMode.DockPreview);
            Left = dockRect.Left;
            Top = dockRect.Top;
            Width = dockRect.Width;
            Height = dockRect.Height;
        }

        public void RestoreFreeDragMode(double width, double height)
        {
            SetMode(PreviewMode.FreeDrag);
            Width = width;
            Height = height;
        }

        public enum PreviewMode
        {
            FreeDrag,
            DockPreview
        }
    }
}
