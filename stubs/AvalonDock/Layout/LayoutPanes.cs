// Replacement for AvalonDock (not served by any registry): panels, pane groups and panes of the layout model.
using System.Linq;
using System.Windows.Controls;

namespace AvalonDock.Layout
{
    /// <summary>Lays its children side by side (Horizontal) or one above another (Vertical).</summary>
    public class LayoutPanel : LayoutPositionableGroup<ILayoutPanelElement>, ILayoutPanelElement
    {
        private Orientation _orientation;

        public LayoutPanel() { }

        public LayoutPanel(ILayoutPanelElement first) { Children.Add(first); }

        public Orientation Orientation { get => _orientation; set => Set(ref _orientation, value, nameof(Orientation)); }
    }

    /// <summary>A group of anchorable panes (or nested groups) split in one orientation.</summary>
    public class LayoutAnchorablePaneGroup : LayoutPositionableGroup<ILayoutPanelElement>, ILayoutPanelElement
    {
        private Orientation _orientation;

        public LayoutAnchorablePaneGroup() { }

        public LayoutAnchorablePaneGroup(LayoutAnchorablePane first) { Children.Add(first); }

        public Orientation Orientation { get => _orientation; set => Set(ref _orientation, value, nameof(Orientation)); }
    }

    /// <summary>A group of document panes split in one orientation.</summary>
    public class LayoutDocumentPaneGroup : LayoutPositionableGroup<ILayoutPanelElement>, ILayoutPanelElement
    {
        private Orientation _orientation;

        public LayoutDocumentPaneGroup() { }

        public LayoutDocumentPaneGroup(LayoutDocumentPane first) { Children.Add(first); }

        public Orientation Orientation { get => _orientation; set => Set(ref _orientation, value, nameof(Orientation)); }
    }

    /// <summary>Base of the two tabbed panes: one of the contents is the selected one.</summary>
    public abstract class LayoutContentPane<T> : LayoutPositionableGroup<T>, ILayoutPanelElement where T : LayoutContent
    {
        protected LayoutContentPane()
        {
            Children.CollectionChanged += (_, _) =>
            {
                // The selection stays on a content that is still here.
                if (SelectedContent == null && Children.Count > 0) Children[0].SetSelected(true);
            };
        }

        public T SelectedContent => Children.FirstOrDefault(c => c.IsSelected);

        public int SelectedContentIndex
        {
            get => SelectedContent is { } selected ? Children.IndexOf(selected) : -1;
            set { if (value >= 0 && value < Children.Count) Children[value].IsSelected = true; }
        }

        internal void Select(LayoutContent content)
        {
            foreach (T other in Children)
                if (!ReferenceEquals(other, content)) other.SetSelected(false);
        }
    }

    /// <summary>A tabbed pane of tool windows.</summary>
    public class LayoutAnchorablePane : LayoutContentPane<LayoutAnchorable>
    {
        public LayoutAnchorablePane() { }

        public LayoutAnchorablePane(LayoutAnchorable first) { Children.Add(first); }
    }

    /// <summary>A tabbed pane of documents (tool windows may be docked into it too).</summary>
    public class LayoutDocumentPane : LayoutContentPane<LayoutContent>
    {
        public LayoutDocumentPane() { }

        public LayoutDocumentPane(LayoutContent first) { Children.Add(first); }
    }
}
