// Replacement for AvalonDock (not served by any registry): the root of a layout, holding the root panel, the
// floating windows and the anchorables that are hidden.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AvalonDock.Layout
{
    public class LayoutRoot : LayoutElement, ILayoutContainer
    {
        private LayoutPanel _rootPanel;
        private int _suspend;

        public LayoutRoot()
        {
            FloatingWindows = new LayoutChildren<LayoutFloatingWindow>(this);
            Hidden = new LayoutChildren<LayoutAnchorable>(this);
            RootPanel = new LayoutPanel(new LayoutDocumentPane());
        }

        public LayoutPanel RootPanel
        {
            get => _rootPanel;
            set
            {
                if (ReferenceEquals(_rootPanel, value)) return;
                if (_rootPanel != null) _rootPanel.Parent = null;
                value?.Parent?.RemoveChild(value);
                // Setting null here leaves the root with no panel, and RemoveChild relies on that.
                // AvalonDock's LayoutRoot instead puts a new LayoutPanel holding an empty
                // LayoutDocumentPane in its place.
                _rootPanel = value;
                if (value != null) value.Parent = this;
                RaisePropertyChanged(nameof(RootPanel));
            }
        }

        public LayoutChildren<LayoutFloatingWindow> FloatingWindows { get; }

        /// <summary>Anchorables that were hidden; Show puts each back where it was.</summary>
        public LayoutChildren<LayoutAnchorable> Hidden { get; }

        /// <summary>Raised after a change of the layout below the root: a child moved, or a size changed.</summary>
        public event EventHandler Updated;

        /// <summary>Raised when a content's title, content, selection or activation changed.</summary>
        public event EventHandler<PropertyChangedEventArgs> ContentChanged;

        /// <summary>
        /// AvalonDock's LayoutRoot also lists its four anchor sides among its children. This stub
        /// has no sides, so it yields only the root panel, the floating windows and the hidden
        /// anchorables.
        /// </summary>
        public IEnumerable<ILayoutElement> Children
        {
            get
            {
                if (_rootPanel != null) yield return _rootPanel;
                foreach (var window in FloatingWindows) yield return window;
                foreach (var hidden in Hidden) yield return hidden;
            }
        }

        public int ChildrenCount => (_rootPanel != null ? 1 : 0) + FloatingWindows.Count + Hidden.Count;

        public void RemoveChild(ILayoutElement element)
        {
            if (ReferenceEquals(element, _rootPanel)) RootPanel = null;
            else if (element is LayoutFloatingWindow window) FloatingWindows.Remove(window);
            else if (element is LayoutAnchorable anchorable) Hidden.Remove(anchorable);
        }

        /// <summary>The first anchorable pane of the docked layout, or null.</summary>
        public LayoutAnchorablePane FirstAnchorablePane() => _rootPanel?.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault();

        /// <summary>Groups many changes into one Updated.</summary>
        public IDisposable SuspendUpdates()
        {
            _suspend++;
            return new Resume(this);
        }

        internal void NotifyUpdated()
        {
            if (_suspend == 0) Updated?.Invoke(this, EventArgs.Empty);
        }

        internal void NotifyContentChanged(LayoutContent content, string property) =>
            ContentChanged?.Invoke(content, new PropertyChangedEventArgs(property));

        private sealed class Resume : IDisposable
        {
            private LayoutRoot _root;
            public Resume(LayoutRoot root) { _root = root; }
            public void Dispose()
            {
                if (_root == null) return;
                _root._suspend--;
                _root.NotifyUpdated();
                _root = null;
            }
        }
    }

    /// <summary>A window of the layout that floats over the main window.</summary>
    public abstract class LayoutFloatingWindow : LayoutElement, ILayoutContainer
    {
        public abstract IEnumerable<ILayoutElement> Children { get; }
        public abstract int ChildrenCount { get; }
        public abstract void RemoveChild(ILayoutElement element);
    }

    /// <summary>A floating window of tool windows: one anchorable pane group.</summary>
    public class LayoutAnchorableFloatingWindow : LayoutFloatingWindow
    {
        private LayoutAnchorablePaneGroup _rootPanel;

        public LayoutAnchorablePaneGroup RootPanel
        {
            get => _rootPanel;
            set
            {
                if (_rootPanel != null) _rootPanel.Parent = null;
                value?.Parent?.RemoveChild(value);
                _rootPanel = value;
                if (value != null) value.Parent = this;
                RaisePropertyChanged(nameof(RootPanel));
            }
        }

        public override IEnumerable<ILayoutElement> Children => _rootPanel != null ? new ILayoutElement[] { _rootPanel } : Array.Empty<ILayoutElement>();
        public override int ChildrenCount => _rootPanel != null ? 1 : 0;

        public override void RemoveChild(ILayoutElement element)
        {
            if (ReferenceEquals(element, _rootPanel)) RootPanel = null;
        }
    }

    /// <summary>A floating window holding one document.</summary>
    public class LayoutDocumentFloatingWindow : LayoutFloatingWindow
    {
        private LayoutDocument _document;

        public LayoutDocument RootDocument
        {
            get => _document;
            set
            {
                if (_document != null) _document.Parent = null;
                value?.Parent?.RemoveChild(value);
                _document = value;
                if (value != null) value.Parent = this;
                RaisePropertyChanged(nameof(RootDocument));
            }
        }

        public override IEnumerable<ILayoutElement> Children => _document != null ? new ILayoutElement[] { _document } : Array.Empty<ILayoutElement>();
        public override int ChildrenCount => _document != null ? 1 : 0;

        public override void RemoveChild(ILayoutElement element)
        {
            if (ReferenceEquals(element, _document)) RootDocument = null;
        }
    }
}
