// Replacement for AvalonDock (not served by any registry): the control that shows a LayoutRoot plainly. Panels
// and pane groups become grids split by GridSplitters, with each child's DockWidth/DockHeight; panes become tab
// controls; floating windows become owned tool windows. Any change of the model rebuilds the view.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using AvalonDock.Controls;
using AvalonDock.Layout;

namespace AvalonDock
{
    /// <summary>
    /// Unlike AvalonDock's DockingManager, this stub offers no dragging of panes to dock them
    /// elsewhere, no auto-hide side panels, and no item sources, templates or themes; it only shows
    /// the layout tree and its floating windows.
    /// </summary>
    public class DockingManager : ContentControl
    {
        private readonly Dictionary<LayoutContent, TabItem> _tabs = new();
        private readonly Dictionary<LayoutFloatingWindow, LayoutFloatingWindowControl> _floating = new();
        private LayoutRoot _layout;
        private bool _rebuildQueued;
        private bool _syncing;

        public DockingManager()
        {
            Layout = new LayoutRoot();
            Loaded += (_, _) => Rebuild();
        }

        /// <summary>
        /// Layout is a plain CLR property here, unlike AvalonDock's dependency property, so it
        /// cannot be a binding target; setting null installs a new empty LayoutRoot.
        /// </summary>
        public LayoutRoot Layout
        {
            get => _layout;
            set
            {
                if (ReferenceEquals(_layout, value)) return;
                if (_layout != null) { _layout.Updated -= OnLayoutUpdated; _layout.ContentChanged -= OnContentChanged; }
                _layout = value ?? new LayoutRoot();
                _layout.Updated += OnLayoutUpdated;
                _layout.ContentChanged += OnContentChanged;
                Rebuild();
                LayoutChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The content of the active document or anchorable.</summary>
        public object ActiveContent
        {
            // ActiveContent is also a plain CLR property rather than AvalonDock's dependency
            // property, so it cannot be bound; setting content that no LayoutContent holds does
            // nothing.
            get => _layout?.Descendents().OfType<LayoutContent>().FirstOrDefault(c => c.IsActive)?.Content;
            set
            {
                var target = _layout?.Descendents().OfType<LayoutContent>().FirstOrDefault(c => ReferenceEquals(c.Content, value));
                if (target != null) target.IsActive = true;
            }
        }

        public event EventHandler LayoutChanged;
        public event EventHandler ActiveContentChanged;

        private void OnLayoutUpdated(object sender, EventArgs e)
        {
            if (_syncing || _rebuildQueued) return;
            _rebuildQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                _rebuildQueued = false;
                Rebuild();
            }));
        }

        /// <summary>A content's tab follows its title, content and selection without a rebuild.</summary>
        private void OnContentChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_syncing || sender is not LayoutContent content) return;
            if (!_tabs.TryGetValue(content, out var tab))
            {
                OnLayoutUpdated(this, EventArgs.Empty);
                return;
            }
            switch (e.PropertyName)
            {
                case nameof(LayoutContent.Title):
                    tab.Header = content.Title;
                    break;
                case nameof(LayoutContent.Content):
                    tab.Content = content.Content;
                    break;
                default:
                    if (content.IsSelected && tab.Parent is TabControl control && !ReferenceEquals(control.SelectedItem, tab))
                    {
                        _syncing = true;
                        try { control.SelectedItem = tab; }
                        finally { _syncing = false; }
                    }
                    if (e.PropertyName == nameof(LayoutContent.IsActive) && content.IsActive)
                        ActiveContentChanged?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        /// <summary>Builds the view of the whole layout again.</summary>
        public void Rebuild()
        {
            foreach (TabItem tab in _tabs.Values) tab.Content = null;
            _tabs.Clear();
            Content = _layout?.RootPanel == null ? null : Build(_layout.RootPanel);
            SyncFloatingWindows();
        }

        private static bool HasContent(ILayoutElement element) =>
            element is LayoutContent || element is LayoutDocumentPane || element.Descendents().OfType<LayoutContent>().Any()
            || element.Descendents().OfType<LayoutDocumentPane>().Any();

        private UIElement Build(ILayoutElement element)
        {
            switch (element)
            {
                case LayoutAnchorablePane tools:
                    return BuildPane(new LayoutAnchorablePaneControl(tools), tools.Children);
                case LayoutDocumentPane documents:
                    return BuildPane(new LayoutDocumentPaneControl(documents), documents.Children);
                case LayoutPanel panel:
                    return BuildGroup(panel.Children, panel.Orientation);
                case LayoutAnchorablePaneGroup group:
                    return BuildGroup(group.Children, group.Orientation);
                case LayoutDocumentPaneGroup group:
                    return BuildGroup(group.Children, group.Orientation);
                default:
                    return new Grid();
            }
        }

        private UIElement BuildPane<T>(TabControl control, IList<T> contents) where T : LayoutContent
        {
            foreach (T content in contents)
            {
                var tab = new TabItem { Header = content.Title, Content = content.Content, Tag = content };
                _tabs[content] = tab;
                control.Items.Add(tab);
                if (content.IsSelected) control.SelectedItem = tab;
            }
            control.SelectionChanged += (sender, e) =>
            {
                if (!ReferenceEquals(e.OriginalSource, sender) || _syncing) return;
                if (((TabControl)sender).SelectedItem is TabItem { Tag: LayoutContent selected })
                {
                    _syncing = true;
                    try { selected.IsActive = true; }
                    finally { _syncing = false; }
                    ActiveContentChanged?.Invoke(this, EventArgs.Empty);
                }
            };
            return control;
        }

        private UIElement BuildGroup(IList<ILayoutPanelElement> children, Orientation orientation)
        {
            var grid = new Grid();
            var shown = children.Where(HasContent).ToList();
            bool horizontal = orientation == Orientation.Horizontal;
            for (int i = 0; i < shown.Count; i++)
            {
                if (i > 0)
                {
                    var splitter = new GridSplitter
                    {
                        ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                    };
                    AddCell(grid, splitter, horizontal, new GridLength(4), 0);
                    splitter.DragCompleted += (_, _) => StoreSizes(grid, horizontal);
                }
                var child = shown[i];
                GridLength length = horizontal ? DockWidthOf(child) : DockHeightOf(child);
                double minimum = horizontal ? DockMinWidthOf(child) : DockMinHeightOf(child);
                var view = Build(child);
                ((FrameworkElement)view).Tag = child;
                AddCell(grid, view, horizontal, length, minimum);
            }
            return grid;
        }

        private static void AddCell(Grid grid, UIElement view, bool horizontal, GridLength length, double minimum)
        {
            if (horizontal)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = length, MinWidth = minimum });
                Grid.SetColumn(view, grid.ColumnDefinitions.Count - 1);
            }
            else
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = length, MinHeight = minimum });
                Grid.SetRow(view, grid.RowDefinitions.Count - 1);
            }
            grid.Children.Add(view);
        }

        // A splitter drag writes the sizes back to the model, without a rebuild.
        private void StoreSizes(Grid grid, bool horizontal)
        {
            _syncing = true;
            try
            {
                foreach (FrameworkElement view in grid.Children.OfType<FrameworkElement>())
                {
                    if (view.Tag is not ILayoutElement element) continue;
                    int index = horizontal ? Grid.GetColumn(view) : Grid.GetRow(view);
                    GridLength length = horizontal ? grid.ColumnDefinitions[index].Width : grid.RowDefinitions[index].Height;
                    var property = element.GetType().GetProperty(horizontal ? "DockWidth" : "DockHeight");
                    property?.SetValue(element, length);
                }
            }
            finally { _syncing = false; }
        }

        private static GridLength DockWidthOf(ILayoutElement e) => e.GetType().GetProperty("DockWidth")?.GetValue(e) is GridLength g ? g : new GridLength(1, GridUnitType.Star);
        private static GridLength DockHeightOf(ILayoutElement e) => e.GetType().GetProperty("DockHeight")?.GetValue(e) is GridLength g ? g : new GridLength(1, GridUnitType.Star);
        private static double DockMinWidthOf(ILayoutElement e) => e.GetType().GetProperty("DockMinWidth")?.GetValue(e) is double d ? d : 0;
        private static double DockMinHeightOf(ILayoutElement e) => e.GetType().GetProperty("DockMinHeight")?.GetValue(e) is double d ? d : 0;

        private void SyncFloatingWindows()
        {
            var current = _layout?.FloatingWindows.ToList() ?? new List<LayoutFloatingWindow>();
            foreach (var gone in _floating.Keys.Except(current).ToList())
            {
                var control = _floating[gone];
                _floating.Remove(gone);
                control.Content = null;
                control.Close();
            }
            foreach (var model in current)
            {
                if (!_floating.TryGetValue(model, out var control))
                {
                    control = model is LayoutDocumentFloatingWindow documentWindow
                        ? new LayoutDocumentFloatingWindowControl(documentWindow)
                        : new LayoutAnchorableFloatingWindowControl((LayoutAnchorableFloatingWindow)model);
                    control.Title = model.Descendents().OfType<LayoutContent>().FirstOrDefault()?.Title;
                    if (control.OwnedByDockingManagerWindow) control.Owner = System.Windows.Window.GetWindow(this);
                    control.Closing += (_, e) =>
                    {
                        // Closing the window by hand hides its tool windows, so Show brings them back;
                        // its documents close only when none of their Closing handlers cancels.
                        if (!_floating.ContainsKey(model)) return;
                        if (!model.Descendents().OfType<LayoutDocument>().All(document => document.TestCanClose()))
                        {
                            e.Cancel = true;
                            return;
                        }
                        _floating.Remove(model);
                        foreach (var anchorable in model.Descendents().OfType<LayoutAnchorable>().ToList()) anchorable.Hide();
                        foreach (var document in model.Descendents().OfType<LayoutDocument>().ToList()) document.Close();
                    };
                    _floating[model] = control;
                    control.Content = BuildFloating(model);
                    control.Show();
                }
                else
                {
                    control.Content = null;
                    control.Content = BuildFloating(model);
                }
            }
        }

        private UIElement BuildFloating(LayoutFloatingWindow model) => model switch
        {
            LayoutAnchorableFloatingWindow tools when tools.RootPanel != null => Build(tools.RootPanel),
            LayoutDocumentFloatingWindow { RootDocument: { } document } => BuildPane(new LayoutDocumentPaneControl(new LayoutDocumentPane()), new List<LayoutContent> { document }),
            _ => new Grid(),
        };
    }
}
