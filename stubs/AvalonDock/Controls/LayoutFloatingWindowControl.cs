// Replacement for AvalonDock (not served by any registry): the windows that show floating layout windows, and
// the tab control that shows a pane.
using System.Windows;
using System.Windows.Controls;
using AvalonDock.Layout;

namespace AvalonDock.Controls
{
    public abstract class LayoutFloatingWindowControl : System.Windows.Window
    {
        /// <summary>Whether the window keeps the docking manager's window as its owner.</summary>
        public static readonly DependencyProperty OwnedByDockingManagerWindowProperty =
            DependencyProperty.Register(nameof(OwnedByDockingManagerWindow), typeof(bool), typeof(LayoutFloatingWindowControl),
                new FrameworkPropertyMetadata(true));

        protected LayoutFloatingWindowControl(LayoutFloatingWindow model)
        {
            Model = model;
            ShowInTaskbar = false;
            WindowStyle = WindowStyle.ToolWindow;
            SizeToContent = SizeToContent.WidthAndHeight;
        }

        public bool OwnedByDockingManagerWindow
        {
            get => (bool)GetValue(OwnedByDockingManagerWindowProperty);
            set => SetValue(OwnedByDockingManagerWindowProperty, value);
        }

        public LayoutFloatingWindow Model { get; }
    }

    public class LayoutAnchorableFloatingWindowControl : LayoutFloatingWindowControl
    {
        public LayoutAnchorableFloatingWindowControl(LayoutAnchorableFloatingWindow model) : base(model) { }
    }

    public class LayoutDocumentFloatingWindowControl : LayoutFloatingWindowControl
    {
        public LayoutDocumentFloatingWindowControl(LayoutDocumentFloatingWindow model) : base(model) { }
    }

    /// <summary>Shows an anchorable pane as tabs.</summary>
    public class LayoutAnchorablePaneControl : TabControl
    {
        public LayoutAnchorablePaneControl(LayoutAnchorablePane model)
        {
            Model = model;
            TabStripPlacement = Dock.Bottom;
        }

        public LayoutAnchorablePane Model { get; }
    }

    /// <summary>Shows a document pane as tabs.</summary>
    public class LayoutDocumentPaneControl : TabControl
    {
        public LayoutDocumentPaneControl(LayoutDocumentPane model) { Model = model; }

        public LayoutDocumentPane Model { get; }
    }
}
