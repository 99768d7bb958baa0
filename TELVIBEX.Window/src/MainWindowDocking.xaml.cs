/*
 * Hosts the main window's AvalonDock layout. It builds a default arrangement of tool anchorables,
 * each wrapped in a PanelHost, and keeps viewport documents matched one-to-one with workspace
 * controllers. When a tab becomes active, the change is routed to the document controller and the
 * main window. Layouts are saved and read as XML per 2D/3D mode, and RestoreToolContents
 * reconnects tool contents after each deserialize. The machining settings pane holds one content
 * object whose close callbacks live in three fields that are always set and cleared together.
 * Toolbars dock in two window-edge columns or in columns inside each PanelHost, and drop positions
 * are hit-tested against physical screen bounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    /// <summary>
    /// The main window's docking host. Tool panels are anchorables of the layout, keyed by
    /// ContentId; each open workspace is a viewport document; the machining settings pane shows
    /// one content at a time (tiling, multi-head, the 2.5D wizard). Toolbars dock in a column at
    /// either window edge or in columns beside a panel. Layouts are saved per 2D/3D mode.
    /// </summary>
    public partial class MainWindowDocking : UserControl
    {
        /// <summary>
        /// ContentIds of the three tools that start in Layout.Hidden. Tool() and
        /// RestoreToolContents match anchorables only by these strings.
        /// </summary>
        private const string MachiningSettingsId = "MachiningSettings";
        private const string ThreeDControlId = "ThreeDControl";
        private const string WorkflowId = "NormalThreeDWorkflow";

        /// <summary>
        /// Binds a document tab to its view and controller. Controller stays mutable:
        /// SetViewportController swaps it into an existing view, and DisconnectViewportController
        /// sets it to null while the tab stays open.
        /// </summary>
        private sealed class ViewportDocument
        {
            public LayoutDocument Layout;
            public ViewportView View;
            public WorkspaceController Controller;
        }

        /// <summary>A panel's content with toolbar columns on its left and right.</summary>
        private sealed class PanelHost : DockPanel
        {
            /// <summary>
            /// Each side holds vertical column StackPanels laid out horizontally. Column() maps an
            /// index counted outward from the body onto these children.
            /// </summary>
            public readonly StackPanel Left = new() { Orientation = Orientation.Horizontal };
            public readonly StackPanel Right = new() { Orientation = Orientation.Horizontal };
            /// <summary>
            /// Not focusable, so the wrapper itself never takes keyboard focus away from the hosted
            /// content.
            /// </summary>
            public readonly ContentControl Body = new() { Focusable = false };

            /// <summary>
            /// Left and Right are docked and added before Body, so Body, as the DockPanel's last
            /// child, fills the space left between the two toolbar sides.
            /// </summary>
            public PanelHost(object content)
            {
                SetDock(Left, Dock.Left);
                SetDock(Right, Dock.Right);
                Children.Add(Left);
                Children.Add(Right);
                Children.Add(Body);
                Body.Content = content;
            }

            public StackPanel Columns(bool isLeft) => isLeft ? Left : Right;

            /// <summary>Column n counts outward from the panel: on the left side it sits at the start.</summary>
            public StackPanel Column(bool isLeft, int index, bool create)
            {
                var columns = Columns(isLeft);
                // With create, columns are added until the index exists. On the left, new columns
                // go in at position 0, so the outermost column is the leftmost child. Example:
                // index 2 with no columns inserts three, giving children [c2, c1, c0].
                while (create && columns.Children.Count <= index)
                {
                    var column = new StackPanel { Orientation = Orientation.Vertical };
                    if (isLeft) columns.Children.Insert(0, column);
                    else columns.Children.Add(column);
                }
                // Without create, an index past the end returns null. A negative index returns
                // null even with create, because the loop never runs.
                if (index < 0 || index >= columns.Children.Count) return null;
                // Left columns are stored in reverse. With three left columns, index 2 maps to
                // Children[3 - 1 - 2] = Children[0], the one furthest from the body.
                return (StackPanel)columns.Children[isLeft ? columns.Children.Count - 1 - index : index];
            }

            public int ColumnCount(bool isLeft) => Columns(isLeft).Children.Count;
        }

        /// <summary>
        /// Kept in the order documents were added. The window menu, ActivateViewportDocument and
        /// CloseViewportDocument all address documents by this index, not by tab order.
        /// </summary>
        private readonly List<ViewportDocument> _documents = new();
        /// <summary>
        /// Documents taken out of the layout tree but still present in _documents. Each must be put
        /// back into a pane before it can be activated or closed.
        /// </summary>
        private readonly List<LayoutDocument> _minimized = new();
        /// <summary>
        /// The anchorable registered for each ContentId. After a deserialize, RestoreToolContents
        /// replaces an entry with the live anchorable that carries the same id.
        /// </summary>
        private readonly Dictionary<string, LayoutAnchorable> _tools = new();
        private readonly MachiningPaneWidthState _machiningWidth = new();
        /// <summary>
        /// Set together in TryShowMachiningSettings and cleared together in HideMachiningSettings.
        /// A non-null _machiningContent is what marks the pane as occupied.
        /// </summary>
        private object _machiningContent;
        private Func<bool> _machiningCanClose;
        private Action _machiningClosed;
        private ReliefWizardHost _reliefHost;
        private ThreeDMachiningControl _threeDControl;
        /// <summary>
        /// Selects which mode's layout file SaveCurrentLayout and SetNormalThreeDWorkspaceActive
        /// write to.
        /// </summary>
        private bool _normalThreeDActive;
        private string _lastCloseAllDiagnostic;

        public MainWindowDocking()
        {
            InitializeComponent();
            // Comes after InitializeComponent because BuildDefaultLayout assigns
            // DockManager.Layout, and DockManager is created from the XAML.
            BuildDefaultLayout();
        }

        private LayoutRoot Layout => DockManager.Layout;

        /// <summary>
        /// Prefers the focused tab, then falls back to a selected tab, so a document is still found
        /// while focus sits in a tool panel. Returns null only when no document is active or
        /// selected.
        /// </summary>
        private ViewportDocument ActiveDocument =>
            _documents.FirstOrDefault(d => d.Layout.IsActive) ?? _documents.FirstOrDefault(d => d.Layout.IsSelected);

        internal MainWindowProcessingParameterBar ProcessingParameterBar => GlobalProcessingBar;

        /// <summary>
        /// Resolves only when the GalvoDirection anchorable still holds a PanelHost whose Body is a
        /// GalvoDirectionPanel. Otherwise it returns null.
        /// </summary>
        internal GalvoDirectionPanel GalvoDirectionEditor => Tool("GalvoDirection")?.Content is PanelHost { Body.Content: GalvoDirectionPanel panel } ? panel : null;

        internal object MachiningSettingsContent => _machiningContent;

        /// <summary>
        /// Requires both stored content and a visible anchorable, so content left behind in a
        /// hidden pane does not count.
        /// </summary>
        internal bool IsMachiningSettingsVisible => _machiningContent != null && Tool(MachiningSettingsId)?.IsVisible == true;

        internal ViewportPanelModel ActiveViewportPanel => ActiveDocument?.View.GetViewportPanel()?.Model;

        #region Layout

        /// <summary>
        /// Content is wrapped in a PanelHost even when it is null, so later code can always set
        /// Body and dock toolbars into the columns. Calling it again for the same id overwrites the
        /// _tools entry, which is what happens when the default layout is rebuilt.
        /// </summary>
        private LayoutAnchorable CreateTool(string contentId, string title, object content)
        {
            var anchorable = new LayoutAnchorable { ContentId = contentId, Title = title, Content = new PanelHost(content) };
            _tools[contentId] = anchorable;
            return anchorable;
        }

        /// <summary>
        /// Searches the live layout tree rather than _tools, so it finds the anchorable the
        /// serializer created after a load. Returns null when no anchorable has the id.
        /// </summary>
        private LayoutAnchorable Tool(string contentId) =>
            Layout.Descendents().OfType<LayoutAnchorable>().FirstOrDefault(a => a.ContentId == contentId);

        /// <summary>
        /// Toolbox at the left, explorer and layers beside it, the documents in the middle, and
        /// properties, engraving, the pen table and galvo direction at the right. The workflow, 3D control and
        /// machining settings start hidden.
        /// </summary>
        private void BuildDefaultLayout()
        {
            // A fresh root, so assigning it at the end drops every document in the old layout.
            // LoadWindowLayout("Default") re-adds them afterwards.
            var root = new LayoutRoot();
            var panel = new LayoutPanel { Orientation = Orientation.Horizontal };
            // The toolbox pane starts 48 units wide and cannot shrink below 40.
            panel.Children.Add(new LayoutAnchorablePane(CreateTool("VerticalToolbox", Strings.WTitle_ModelToolbox, new VerticalToolboxPanel())) { DockWidth = new GridLength(48), DockMinWidth = 40 });
            var explorer = new LayoutAnchorablePane(CreateTool("DocumentExplorer", Strings.Dock_DocExp, new DocumentExplorerPanel()));
            explorer.Children.Add(CreateTool("Layers", Strings.Dock_Layer, new LayersPanel()));
            // Explorer and Layers share one pane, wrapped in a vertical pane group that forms the
            // 240-wide second column.
            panel.Children.Add(new LayoutAnchorablePaneGroup(explorer) { Orientation = Orientation.Vertical, DockWidth = new GridLength(240), DockMinWidth = 160 });
            // The single empty document pane. AddDocument and RestoreDocument put viewport tabs
            // here.
            panel.Children.Add(new LayoutDocumentPane());
            var inspector = new LayoutAnchorablePane(CreateTool("Properties", Strings.Dock_PropPanel, new PropertiesPanel()));
            inspector.Children.Add(CreateTool("Engraving", Strings.WTitle_EngravePanel, new EngravingPanel()));
            inspector.Children.Add(CreateTool("PenNumbers", Strings.EngP_TabPenNumber, new TELVIBEX.Interaction.Editors.Shapes.PenNumberPanel()));
            inspector.Children.Add(CreateTool("GalvoDirection", Strings.Global_GalvoDir, new GalvoDirectionPanel()));
            panel.Children.Add(new LayoutAnchorablePaneGroup(inspector) { Orientation = Orientation.Vertical, DockWidth = new GridLength(300), DockMinWidth = 260 });
            root.RootPanel = panel;
            // These three start hidden with an empty PanelHost. The workflow and machining tools
            // have no title until content and a title are supplied when shown.
            root.Hidden.Add(CreateTool(WorkflowId, null, null));
            root.Hidden.Add(CreateTool(ThreeDControlId, Strings.WTitle_3DViewIso, null));
            root.Hidden.Add(CreateTool(MachiningSettingsId, null, null));
            // Makes Properties the front tab of the right-hand pane.
            inspector.Children[0].IsSelected = true;
            DockManager.Layout = root;
        }

        /// <summary>
        /// Falls back to the system temp folder when there is no current AppContext or it has no
        /// local app-data directory.
        /// </summary>
        private static string LayoutDirectory =>
            WorkspaceModeLayoutFiles.DirectoryPath(AppContext.Current?.LocalAppDataDirectory ?? Path.GetTempPath());

        /// <summary>Saves the layout as the current mode's layout, without the toolbar docks.</summary>
        internal void SaveCurrentLayout() => SaveLayout(WorkspaceModeLayoutFiles.Name(_normalThreeDActive));

        /// <summary>
        /// Writes name.xml into the layout directory after WorkspaceModeLayoutFiles.PrepareSnapshot
        /// has processed the serialized XML. I/O and access failures are swallowed, so the layout
        /// simply stays unsaved.
        /// </summary>
        private void SaveLayout(string name)
        {
            try
            {
                Directory.CreateDirectory(LayoutDirectory);
                var xml = XmlLayoutSerializer.ToXml(Layout);
                WorkspaceModeLayoutFiles.PrepareSnapshot(xml, name);
                xml.Save(Path.Combine(LayoutDirectory, name + ".xml"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        /// <summary>"Default" rebuilds the shipped layout; another name reads that saved layout if it exists.</summary>
        internal void LoadWindowLayout(string name)
        {
            // The default layout is rebuilt from code instead of a file. The documents are
            // collected first because BuildDefaultLayout replaces the root that holds them.
            if (name == "Default")
            {
                var documents = _documents.Select(d => d.Layout).ToList();
                BuildDefaultLayout();
                // The new root always has one document pane, so First() cannot fail here.
                var pane = Layout.Descendents().OfType<LayoutDocumentPane>().First();
                foreach (var document in documents) pane.Children.Add(document);
                // Every tool is freshly registered at this point, so this step mainly puts the
                // open machining content back into the new machining PanelHost.
                RestoreToolContents();
                return;
            }
            var path = Path.Combine(LayoutDirectory, name + ".xml");
            // A missing file leaves the current layout untouched.
            if (!File.Exists(path)) return;
            try
            {
                var xml = XDocument.Load(path);
                WorkspaceModeLayoutFiles.PrepareSurfaceToolsForRestore(xml);
                // A layout of the same shape only takes the saved sizes; otherwise it is rebuilt.
                if (WorkspaceModeLiveLayout.TryApply(Layout, xml)) return;
                // A full deserialize replaces the layout. RestoreToolContents must follow so the
                // recreated anchorables get their panels back. Read and parse failures are
                // swallowed and leave the layout in whatever state the failure left it.
                new XmlLayoutSerializer(DockManager).Deserialize(xml);
                RestoreToolContents();
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or System.Xml.XmlException or FormatException)
            {
            }
        }

        /// <summary>Tools the saved layout lacks come back hidden, so every ContentId stays reachable.</summary>
        private void RestoreToolContents()
        {
            // Two repairs are made for each registered tool. A tool the layout no longer contains
            // goes back into Hidden. A tool the layout holds as a different object gets the
            // registered content if it has none, and becomes the registered anchorable.
            foreach (var (id, tool) in _tools)
            {
                var live = Tool(id);
                if (live == null)
                {
                    Layout.Hidden.Add(tool);
                }
                else if (!ReferenceEquals(live, tool))
                {
                    live.Content ??= tool.Content;
                    _tools[id] = live;
                }
            }
            // The live machining anchorable may own a new PanelHost, so content still shown in the
            // pane is placed into its Body again.
            if (_machiningContent != null && Tool(MachiningSettingsId) is { } machining) ((PanelHost)machining.Content).Body.Content = _machiningContent;
        }

        internal void NormalizeWorkspaceDocumentsToSinglePane()
        {
            // The target is the first document pane that has a parent and is not inside a floating
            // window. When there is none, a new pane is appended to the root panel.
            var panes = Layout.Descendents().OfType<LayoutDocumentPane>().ToList();
            var target = panes.FirstOrDefault(p => p.Parent is not null && !IsFloating(p)) ?? new LayoutDocumentPane();
            if (target.Parent == null) Layout.RootPanel.Children.Add(target);
            // Minimized documents are included, so after this call every document is a tab of the
            // target and nothing is left minimized.
            foreach (var document in _documents.Select(d => d.Layout).Concat(_minimized).ToList())
                target.Children.Add(document);
            _minimized.Clear();
            // Other document panes left empty are removed, together with a document pane group
            // that becomes empty as a result. This goes only one level up.
            foreach (var pane in panes.Where(p => !ReferenceEquals(p, target) && p.ChildrenCount == 0))
            {
                var parent = pane.Parent as ILayoutGroup;
                parent?.RemoveChild(pane);
                if (parent is LayoutDocumentPaneGroup { ChildrenCount: 0 } group) (group.Parent as ILayoutGroup)?.RemoveChild(group);
            }
        }

        /// <summary>
        /// Walks up the parents, so a pane nested in groups inside a floating window still counts
        /// as floating.
        /// </summary>
        private static bool IsFloating(ILayoutElement element)
        {
            for (var at = element.Parent; at != null; at = at.Parent)
                if (at is LayoutFloatingWindow) return true;
            return false;
        }

        internal bool CanApplyWorkspaceLayout() => _documents.Count > 0;

        /// <summary>Tabs puts every viewport in one pane; the others split them into panes.</summary>
        internal void ApplyWorkspaceLayout(WorkspaceLayoutMode mode)
        {
            // Starts from every document in one pane. Tabs mode, or fewer than two documents,
            // needs nothing more.
            NormalizeWorkspaceDocumentsToSinglePane();
            if (mode == WorkspaceLayoutMode.Tabs || _documents.Count < 2) return;
            // After normalizing, every document sits in this pane. It is wrapped in a new group at
            // its own position, and the other documents are moved into panes of their own.
            var first = _documents[0].Layout.Parent as LayoutDocumentPane;
            if (first?.Parent is not ILayoutGroup host) return;
            var group = new LayoutDocumentPaneGroup { Orientation = mode == WorkspaceLayoutMode.Stacked ? Orientation.Vertical : Orientation.Horizontal };
            // The index is read before the pane moves into the group, so the group takes exactly
            // the pane's old place in the host.
            int at = host.IndexOfChild(first);
            host.InsertChildAt(at, group);
            group.Children.Add(first);
            var rest = _documents.Skip(1).ToList();
            // FocusAndStack keeps the horizontal group, so the first document is on the left and
            // the rest are stacked vertically on the right.
            if (mode == WorkspaceLayoutMode.FocusAndStack)
            {
                var stack = new LayoutDocumentPaneGroup { Orientation = Orientation.Vertical };
                group.Children.Add(stack);
                foreach (var document in rest) stack.Children.Add(new LayoutDocumentPane(document.Layout));
            }
            else if (mode == WorkspaceLayoutMode.Quad)
            {
                // Quad makes two rows. The top row holds the first document and rest[0], and the
                // bottom row holds every later document. With four documents, top has 0 and 1,
                // bottom has 2 and 3; with six, the bottom row holds four panes.
                group.Orientation = Orientation.Vertical;
                var top = new LayoutDocumentPaneGroup { Orientation = Orientation.Horizontal };
                var bottom = new LayoutDocumentPaneGroup { Orientation = Orientation.Horizontal };
                group.Children.Clear();
                group.Children.Add(top);
                group.Children.Add(bottom);
                top.Children.Add(first);
                for (int i = 0; i < rest.Count; i++)
                    (i < 1 ? top : bottom).Children.Add(new LayoutDocumentPane(rest[i].Layout));
            }
            else
            {
                // Stacked and SideBySide put one pane per remaining document straight into the
                // group, vertical for Stacked and horizontal otherwise.
                foreach (var document in rest) group.Children.Add(new LayoutDocumentPane(document.Layout));
            }
        }

        /// <summary>
        /// Tiling needs at least two documents, matching the early return in ApplyWorkspaceLayout.
        /// </summary>
        internal bool CanTileWorkspacesHorizontally() => _documents.Count > 1;

        internal void TileWorkspacesHorizontally() => ApplyWorkspaceLayout(WorkspaceLayoutMode.SideBySide);

        #endregion

        #region Tool panels

        internal bool IsToolAnchorableVisible(string contentId) => Tool(contentId)?.IsVisible == true;

        internal void ShowToolAnchorable(string contentId) => Tool(contentId)?.Show();

        /// <summary>
        /// Unknown ids are ignored. Otherwise the tool is shown first, so activating a hidden tool
        /// also brings it back.
        /// </summary>
        internal void ActivateToolAnchorable(string contentId)
        {
            var tool = Tool(contentId);
            if (tool == null) return;
            tool.Show();
            tool.IsActive = true;
        }

        /// <summary>
        /// Returns the visibility after toggling: false once hidden, true once shown and activated,
        /// false for an unknown id.
        /// </summary>
        public bool ToggleToolAnchorable(string contentId)
        {
            var tool = Tool(contentId);
            if (tool == null) return false;
            if (tool.IsVisible) tool.Hide();
            else ActivateToolAnchorable(contentId);
            return tool.IsVisible;
        }

        internal void ShowModelBrowser() => ActivateToolAnchorable("DocumentExplorer");

        internal void SetDrawingToolboxVisible(bool visible)
        {
            if (visible) ShowToolAnchorable("VerticalToolbox");
            else Tool("VerticalToolbox")?.Hide();
        }

        /// <summary>Takes the workflow bar out of the window's toolbar row into its own pane.</summary>
        internal void AttachNormalThreeDWorkflowPanel(FrameworkElement panel)
        {
            // Does nothing when the panel is null or the workflow anchorable has no PanelHost. The
            // panel is detached first because a WPF element can have only one logical parent.
            if (panel == null || Tool(WorkflowId)?.Content is not PanelHost host) return;
            DetachFromParent(panel);
            host.Body.Content = panel;
        }

        /// <summary>Switching between 2D and 3D saves the layout of the mode left and reads the other's.</summary>
        internal void SetNormalThreeDWorkspaceActive(bool active, bool showWorkflow = true)
        {
            // On a real mode change, the layout is saved under the old mode's name before the flag
            // flips, then the new mode's resolved layout is read. A resolved name of "Default"
            // keeps the current layout instead of rebuilding it.
            if (active != _normalThreeDActive)
            {
                SaveLayout(WorkspaceModeLayoutFiles.Name(_normalThreeDActive));
                _normalThreeDActive = active;
                var name = WorkspaceModeLayoutFiles.ResolveReadName(LayoutDirectory, active);
                if (name != "Default") LoadWindowLayout(name);
            }
            var workflow = Tool(WorkflowId);
            if (workflow == null) return;
            // The workflow shows only in 3D mode when requested. Its pane width comes from the
            // saved 3D layout, which may be null when no file exists or it cannot be read.
            if (active && showWorkflow)
            {
                workflow.Show();
                if (workflow.Parent is LayoutAnchorablePane pane)
                    WorkspaceModeLiveLayout.RestoreWorkflowWidth(pane, ReadSavedLayout(WorkspaceModeLayoutFiles.Name(true)));
            }
            else
            {
                workflow.Hide();
            }
        }

        /// <summary>
        /// Returns null for a missing file and for I/O or XML errors, so callers must accept a null
        /// document.
        /// </summary>
        private XDocument ReadSavedLayout(string name)
        {
            var path = Path.Combine(LayoutDirectory, name + ".xml");
            try { return File.Exists(path) ? XDocument.Load(path) : null; }
            catch (Exception ex) when (ex is IOException or System.Xml.XmlException) { return null; }
        }

        /// <summary>
        /// Handles the three common WPF parent kinds. An element with no parent, or with another
        /// parent type, is left as it is.
        /// </summary>
        private static void DetachFromParent(FrameworkElement element)
        {
            switch (element.Parent)
            {
                case Panel parent: parent.Children.Remove(element); break;
                case ContentControl parent: parent.Content = null; break;
                case Decorator parent: parent.Child = null; break;
            }
        }

        #endregion

        #region Machining settings

        /// <summary>
        /// Shows content in the machining settings pane. Content already there is asked to close
        /// first; if it refuses, nothing changes and false is returned.
        /// </summary>
        internal bool TryShowMachiningSettings(object content, Func<bool> canClose, Action closed, string title = null)
        {
            // Showing the same object again skips the close question and only refreshes the
            // callbacks and the title.
            if (content == null) return false;
            if (_machiningContent != null && !ReferenceEquals(_machiningContent, content) && !TryHideMachiningSettings())
                return false;
            var tool = Tool(MachiningSettingsId);
            // Returns false when the machining anchorable or its PanelHost is missing.
            if (tool?.Content is not PanelHost host) return false;
            // Detaches the element only when it is not already in Body, so re-showing the same
            // element does not clear it from the pane.
            if (content is FrameworkElement element && !ReferenceEquals(host.Body.Content, element)) DetachFromParent(element);
            host.Body.Content = content;
            _machiningContent = content;
            _machiningCanClose = canClose;
            _machiningClosed = closed;
            if (title != null) tool.Title = title;
            // Only a hidden pane is placed. It becomes a tab beside Properties when that pane is
            // docked, and uses the anchorable's own Show otherwise.
            if (!tool.IsVisible)
            {
                // The pane opens beside the inspector, or at the right end of the root panel.
                var beside = Tool("Properties")?.Parent as LayoutAnchorablePane;
                if (beside != null && !IsFloating(beside)) beside.Children.Add(tool);
                else tool.Show();
            }
            tool.IsActive = true;
            // Records the pane's width state. HideMachiningSettings calls _machiningWidth.Restore
            // when the content goes.
            if (tool.Parent is LayoutAnchorablePane pane) _machiningWidth.Show(pane);
            RefreshProcessingBarMode();
            return true;
        }

        /// <summary>
        /// Same as TryShowMachiningSettings but without a title, and it discards the result.
        /// </summary>
        internal void ShowMachiningSettings(object content, Func<bool> tryClose, Action cleanup) =>
            TryShowMachiningSettings(content, tryClose, cleanup);

        /// <summary>Asks the shown content whether it may close; false leaves it shown.</summary>
        internal bool TryHideMachiningSettings()
        {
            if (_machiningContent == null) return true;
            // With no canClose callback, the content always agrees to close.
            if (_machiningCanClose != null && !_machiningCanClose()) return false;
            HideMachiningSettings();
            return true;
        }

        /// <summary>Hides the pane without asking, and tells the content's owner once.</summary>
        internal void HideMachiningSettings()
        {
            // The callback is captured, then all three fields are cleared before it runs. A
            // re-entrant hide therefore finds no callback, and the callback already sees the pane
            // as empty.
            var closed = _machiningClosed;
            _machiningContent = null;
            _machiningCanClose = null;
            _machiningClosed = null;
            _machiningWidth.Restore();
            var tool = Tool(MachiningSettingsId);
            if (tool?.Content is PanelHost host) host.Body.Content = null;
            tool?.Hide();
            closed?.Invoke();
            RefreshProcessingBarMode();
        }

        internal void RefreshProcessingBarMode() => GlobalProcessingBar?.RefreshMarkingMode();

        #endregion

        #region 2.5D relief workspace and the 3D control

        /// <summary>
        /// Prefers the relief wizard's workflow once built. Otherwise it is the standalone 3D
        /// control, which stays null until ShowThreeDControl first runs.
        /// </summary>
        private ThreeDMachiningControl ActiveThreeDWorkflow => _reliefHost?.Workflow ?? _threeDControl;

        /// <summary>
        /// Sets the relief mode with its kind before the pane shows (the mode switch may load the
        /// 2D layout, and the wizard reads the kind); closing the pane leaves the mode.
        /// </summary>
        internal bool TryShowReliefWorkspace(bool crystal)
        {
            // The wizard host is created once and kept. Each call resumes it before showing.
            _reliefHost ??= new ReliefWizardHost();
            _reliefHost.Resume();
            var window = MainWindow.Current;
            // Remembers whether 2.5D was already on, so a failed show switches off only a mode
            // this call switched on.
            var wasActive = window?.IsExtensionAxis25DActive == true;
            window?.SetExtensionAxis25DActive(true, crystal);
            // The closed callback leaves 2.5D mode, so any later hide of the pane, forced or
            // agreed, also exits the mode.
            if (!TryShowMachiningSettings(_reliefHost, _reliefHost.TryClose, () => MainWindow.Current?.SetExtensionAxis25DActive(false), null))
            {
                if (!wasActive) window?.SetExtensionAxis25DActive(false);
                return false;
            }
            if (Tool(MachiningSettingsId)?.Parent is LayoutAnchorablePane pane)
                pane.DockWidth = new GridLength(ReliefWizardHost.WidthForAvailableSpace(ActualWidth));
            // The workflow may not exist yet, in which case the crystal choice is not passed here.
            _reliefHost.Workflow?.ShowCrystalWorkflow(crystal);
            return true;
        }

        internal void ShowReliefObjectProperties(bool modelTools)
        {
            // Properties is shown and activated before the workflow page is requested.
            ActivateToolAnchorable("Properties");
            if (modelTools) ShowReliefModelTools();
        }

        internal void ShowReliefModelTools() => ShowReliefWorkflowTool(true);

        internal void ShowReliefManualFocus() => ShowReliefWorkflowTool(false);

        /// <summary>The wizard builds its workflow only after it renders: a page asked for before then is shown once it is built.</summary>
        private void ShowReliefWorkflowTool(bool modelTools)
        {
            // A request made before the workflow is built is stored as the WorkflowBuilt callback,
            // replacing any earlier pending request. With no relief host at all, the request goes
            // to the standalone 3D control, if any.
            if (_reliefHost is { Workflow: null }) _reliefHost.WorkflowBuilt = workflow => workflow.ShowObjectWorkflowTool(modelTools);
            else ActiveThreeDWorkflow?.ShowObjectWorkflowTool(modelTools);
        }

        /// <summary>
        /// Stops the wizard and closes its pane, which leaves relief. True when a stop was issued
        /// and the busy wizard keeps its pane, as the mode exit reads it.
        /// </summary>
        internal bool TryStopReliefForModeExit()
        {
            // The stop is issued first. The hide then consults the wizard's TryClose, which
            // refuses while it is still busy.
            _reliefHost?.Workflow?.RequestStopForModeExit();
            // False when the pane shows something other than the relief wizard, or when the wizard
            // agreed to close.
            return ReferenceEquals(_machiningContent, _reliefHost) && !TryHideMachiningSettings();
        }

        /// <summary>
        /// True whenever either the relief workflow or the standalone 3D control exists.
        /// </summary>
        internal bool HasThreeDModeRedLightToggle => ActiveThreeDWorkflow != null;

        internal bool TryStopThreeDModeRedLight() => ActiveThreeDWorkflow?.TryStopModeRedLight() ?? false;

        /// <summary>
        /// Every 3D-mode call returns false when neither workflow exists, so callers can fall back
        /// to their own handling.
        /// </summary>
        internal bool TryHandleThreeDModeHotkey(Key key, IDisposable routedLaunchLease = null, bool centerPreviewOnEscape = true) =>
            ActiveThreeDWorkflow?.TryHandleModeHotkey(key, routedLaunchLease, centerPreviewOnEscape) ?? false;

        internal bool TryHandleThreeDModePreview() => ActiveThreeDWorkflow?.TryHandleModePreview() ?? false;

        internal void ShowThreeDControl()
        {
            var tool = Tool(ThreeDControlId);
            if (tool?.Content is not PanelHost host) return;
            // The control is created once and kept in _threeDControl. It is placed into Body only
            // when Body is empty.
            host.Body.Content ??= _threeDControl ??= new ThreeDMachiningControl();
            // A hidden tool is floated as its own window. A visible one is only activated where it
            // is.
            if (!tool.IsVisible) tool.Float();
            tool.IsActive = true;
        }

        internal void HideThreeDControl() => Tool(ThreeDControlId)?.Hide();

        internal bool IsThreeDControlFloating() => Tool(ThreeDControlId) is { IsVisible: true, IsFloating: true };

        #endregion

        #region Viewport documents

        /// <summary>Without activate, the document is added and the active one keeps focus.</summary>
        internal void AddDocument(WorkspaceController controller, bool activate = true)
        {
            // A controller that already has a document gets no second tab: it is activated when
            // asked, and left alone otherwise.
            if (controller == null) return;
            var existing = _documents.FirstOrDefault(d => ReferenceEquals(d.Controller, controller));
            if (existing != null)
            {
                if (activate) existing.Layout.IsActive = true;
                return;
            }
            var view = new ViewportView();
            view.SetController(controller);
            var document = new ViewportDocument
            {
                View = view,
                Controller = controller,
                Layout = new LayoutDocument { Title = DocumentTitle(controller), Content = view },
            };
            // Closed always goes through ForgetDocument, whether the tab closes by hand or through
            // CloseViewportDocument.
            document.Layout.Closed += (_, _) => ForgetDocument(document);
            // Closing its window by hand asks about unsaved changes, as the program's close does.
            document.Layout.Closing += (_, e) => e.Cancel = document.Controller?.Workspace?.Model is { } model
                && InteractiveContext.Current?.DocumentController?.PrepareModelsForClose([model]) == false;
            // The tab that becomes active (added, activated or clicked) makes its document current, and
            // the window follows its viewport.
            document.Layout.PropertyChanged += (_, e) =>
            {
                // Reacts only when the tab becomes active and holds a controller. A disconnected
                // document activates without touching the document controller or the window.
                if (e.PropertyName == nameof(LayoutContent.IsActive) && document.Layout.IsActive && document.Controller != null)
                {
                    InteractiveContext.Current?.DocumentController?.ActivateController(document.Controller);
                    MainWindow.Current?.SetViewportController(document.Controller);
                }
            };
            _documents.Add(document);
            // The new tab joins the active document's pane. Failing that, it joins the first
            // document pane anywhere in the layout, and a new root-panel pane is created only when
            // none exists.
            var pane = (ActiveDocument?.Layout.Parent as LayoutDocumentPane)
                ?? Layout.Descendents().OfType<LayoutDocumentPane>().FirstOrDefault();
            if (pane == null) Layout.RootPanel.Children.Add(pane = new LayoutDocumentPane());
            pane.Children.Add(document.Layout);
            // Setting IsActive raises the PropertyChanged handler above, which makes the document
            // current.
            if (activate) document.Layout.IsActive = true;
        }

        /// <summary>
        /// Empty when the controller has no workspace or model.
        /// </summary>
        private static string DocumentTitle(WorkspaceController controller) =>
            controller.Workspace?.Model?.Name ?? string.Empty;

        /// <summary>Shows the controller's document; with none, the active document's view takes it.</summary>
        internal void SetViewportController(WorkspaceController controller)
        {
            // An existing document is activated, and its PropertyChanged handler routes the
            // controller.
            if (controller == null) return;
            var document = _documents.FirstOrDefault(d => ReferenceEquals(d.Controller, controller));
            if (document != null)
            {
                document.Layout.IsActive = true;
                return;
            }
            var active = ActiveDocument;
            if (active == null)
            {
                AddDocument(controller);
                return;
            }
            // The active tab's view is reused for the new controller. The previous controller is
            // then no longer shown by any document.
            active.Controller = controller;
            active.View.SetController(controller);
            active.Layout.Title = DocumentTitle(controller);
        }

        /// <summary>Takes the controller off its view; false when no document holds it.</summary>
        internal bool DisconnectViewportController(WorkspaceController controller)
        {
            // The tab stays open with a null controller and its old title.
            var document = _documents.FirstOrDefault(d => ReferenceEquals(d.Controller, controller));
            if (document == null) return false;
            document.View.SetController(null);
            document.Controller = null;
            return true;
        }

        /// <summary>
        /// Documents without a controller, workspace or model are skipped. A model shown in two
        /// documents appears once.
        /// </summary>
        internal IEnumerable<Model> GetOpenDocuments() =>
            _documents.Select(d => d.Controller?.Workspace?.Model).Where(m => m != null).Distinct().ToList();

        internal bool TryActivateDrawing(Model model)
        {
            // The first document in add order whose model matches is used.
            var document = _documents.FirstOrDefault(d => ReferenceEquals(d.Controller?.Workspace?.Model, model));
            if (document == null) return false;
            // A minimized document has no pane, so it is put back before it can become active.
            if (_minimized.Remove(document.Layout)) RestoreDocument(document.Layout);
            // A tab that becomes active brings its viewport to the window itself.
            if (document.Layout.IsActive) MainWindow.Current?.SetViewportController(document.Controller);
            else document.Layout.IsActive = true;
            // An already active tab is routed to the window directly, because setting IsActive to
            // its current value raises no change.
            return true;
        }

        internal void FocusActiveViewport() => ActiveDocument?.View.GetViewportPanel()?.Focus();

        internal void SetViewportEnabled(bool enabled)
        {
            foreach (var document in _documents) document.View.IsEnabled = enabled;
        }

        internal void SetViewportWindowsEnabled(bool enabled)
        {
            foreach (var document in _documents) document.View.SetWindowEnabled(enabled);
        }

        private void ForgetDocument(ViewportDocument document)
        {
            // Exits early for a document already forgotten, so a second Closed event cannot
            // dispose the view twice.
            if (!_documents.Remove(document)) return;
            _minimized.Remove(document.Layout);
            document.View.Dispose();
            // The forgotten document is already out of _documents, so next is another document or
            // null. ForgetController is told about it either way, and the window is retargeted
            // only when one remains.
            var next = ActiveDocument ?? _documents.FirstOrDefault();
            InteractiveContext.Current?.DocumentController?.ForgetController(document.Controller, next?.Controller);
            if (next != null) MainWindow.Current?.SetViewportController(next.Controller);
        }

        internal bool ActivateViewportDocument(int index)
        {
            // Index is the position in _documents (add order), not the tab's position in any pane.
            if (index < 0 || index >= _documents.Count) return false;
            var document = _documents[index];
            if (_minimized.Remove(document.Layout)) RestoreDocument(document.Layout);
            // A tab that becomes active brings its viewport to the window itself.
            if (document.Layout.IsActive) MainWindow.Current?.SetViewportController(document.Controller);
            else document.Layout.IsActive = true;
            return true;
        }

        internal bool CloseViewportDocument(int index)
        {
            if (index < 0 || index >= _documents.Count) return false;
            var document = _documents[index];
            // A minimized document is first put back into a pane so the layout can close it. The
            // Closing handler may still cancel, and true is returned regardless.
            if (_minimized.Remove(document.Layout)) RestoreDocument(document.Layout);
            document.Layout.Close();
            return true;
        }

        /// <summary>Closes the documents whose model has no unsaved changes; returns how many closed.</summary>
        internal int CloseAllCleanViewportDocuments()
        {
            // Documents without a controller or model count as clean, because HasUnsavedChanges is
            // then not true.
            var clean = _documents.Where(d => d.Controller?.Workspace?.Model?.HasUnsavedChanges != true).ToList();
            // Each index is looked up again because every close removes an earlier entry and
            // shifts the rest.
            foreach (var document in clean) CloseViewportDocument(_documents.IndexOf(document));
            // Remaining counts the documents actually left. With three documents, two clean and
            // none cancelled, this reads "closed=2; remaining=1".
            _lastCloseAllDiagnostic = "closed=" + clean.Count + "; remaining=" + _documents.Count;
            return clean.Count;
        }

        internal string LastCloseAllViewportDiagnostic => _lastCloseAllDiagnostic;

        internal int ViewportDocumentCount => _documents.Count;

        /// <summary>
        /// The following counts read document, view and controller state for diagnostics.
        /// </summary>
        internal int SuspendedViewportDocumentCount => _documents.Count(d => d.Controller?.IsRenderingSuspended == true);

        internal int ResidentViewportDocumentCount => _documents.Count(d => d.View.IsLoaded);

        internal int SelectedViewportDocumentCount => _documents.Count(d => d.Layout.IsSelected);

        internal int ViewportModelCount => GetOpenDocuments().Count();

        internal int DirtyViewportModelCount => GetOpenDocuments().Count(m => m.HasUnsavedChanges);

        internal int ViewportWorkspaceCount => _documents.Select(d => d.Controller?.Workspace).Where(w => w != null).Distinct().Count();

        /// <summary>
        /// True only when the controller's active view controller reports a render window. A null
        /// controller or view gives false.
        /// </summary>
        private static bool HasNativeView(ViewportDocument d) => d.Controller?.ActiveViewControlller?.HasRenderWindow == true;

        internal int SuspendedViewportDocumentWithNativeViewCount =>
            _documents.Count(d => d.Controller?.IsRenderingSuspended == true && HasNativeView(d));

        internal int NativeWindowViewportDocumentCount => _documents.Count(HasNativeView);

        internal int AttachedNativeWindowViewportDocumentCount => _documents.Count(d => HasNativeView(d) && d.View.IsLoaded);

        /// <summary>
        /// The == false test excludes documents whose controller is null.
        /// </summary>
        internal int ActiveOverlayViewportDocumentCount =>
            _documents.Count(d => d.View.IsRenderingRequested && d.View.IsVisible && d.Controller?.IsRenderingSuspended == false);

        internal int OverlayWindowViewportDocumentCount => _documents.Count(d => HasNativeView(d) && d.View.IsRenderingRequested);

        /// <summary>
        /// Counts visible views whose controller is not in normal 3D mode. Documents with a null
        /// controller are excluded.
        /// </summary>
        internal int Visible2DViewportDocumentCount => _documents.Count(d => d.View.IsVisible && d.Controller?.IsNormalThreeDModeActive == false);

        internal bool ActiveViewportRulerContentReady => ActiveDocument?.View.HasVisibleRulerContent == true;

        internal string ActiveViewportRulerContentDiagnostic => ActiveDocument?.View.RulerContentDiagnostic;

        /// <summary>Every visible 2D viewport shows its ruler content (and there is at least one).</summary>
        internal bool Visible2DViewportRulerContentReady =>
            Visible2DViewportDocumentCount > 0 &&
            _documents.Where(d => d.View.IsVisible && d.Controller?.IsNormalThreeDModeActive == false).All(d => d.View.HasVisibleRulerContent);

        /// <summary>The ruler diagnostics of the visible 2D viewports whose ruler content is not shown.</summary>
        internal string Visible2DViewportRulerContentDiagnostic =>
            string.Join("; ", _documents.Where(d => d.View.IsVisible && d.Controller?.IsNormalThreeDModeActive == false && !d.View.HasVisibleRulerContent)
                .Select(d => d.View.RulerContentDiagnostic).Where(text => !string.IsNullOrEmpty(text)));

        /// <summary>
        /// Only panes under the root panel are counted, so floating document windows are not. With
        /// no root panel it is 0.
        /// </summary>
        internal int MainWindowViewportPaneCount =>
            Layout.RootPanel?.Descendents().OfType<LayoutDocumentPane>().Count(p => p.Children.Any(c => c.Content is ViewportView)) ?? 0;

        /// <summary>
        /// Lists the _documents indices of the tabs in the active document's pane, in tab order,
        /// for example "0,2". Null when there is no active document or it is not in a document
        /// pane.
        /// </summary>
        internal string ActiveViewportPaneDocumentIndices =>
            ActiveDocument?.Layout.Parent is LayoutDocumentPane pane
                ? string.Join(",", pane.Children.Select(c => _documents.FindIndex(d => ReferenceEquals(d.Layout, c))).Where(i => i >= 0))
                : null;

        /// <summary>
        /// The last non-empty failure in document order, not necessarily the most recent in time.
        /// </summary>
        internal string LastViewportRenderingFailure =>
            _documents.Select(d => d.View.LastRenderingFailure).LastOrDefault(f => !string.IsNullOrEmpty(f));

        /// <summary>
        /// Each view must report the controller its record holds, and no controller may be recorded
        /// by two documents. Two documents sharing one controller give one distinct against two and
        /// fail.
        /// </summary>
        internal bool AllViewportControllerOwnershipValid =>
            _documents.All(d => ReferenceEquals(d.View.GetController(), d.Controller))
            && _documents.Where(d => d.Controller != null).Select(d => d.Controller).Distinct().Count()
                == _documents.Count(d => d.Controller != null);

        /// <summary>
        /// -1 when no document is active or selected.
        /// </summary>
        internal int ActiveViewportDocumentIndex => ActiveDocument is { } active ? _documents.IndexOf(active) : -1;

        /// <summary>
        /// Reads like "active=1; count=3; context=match", comparing the active document's
        /// controller with the interactive context's current one.
        /// </summary>
        internal string ViewportActivationDiagnostic =>
            "active=" + ActiveViewportDocumentIndex + "; count=" + _documents.Count
            + "; context=" + (ReferenceEquals(ActiveDocument?.Controller, InteractiveContext.Current?.WorkspaceController) ? "match" : "differs");

        #endregion

        #region Document windows menu

        /// <summary>
        /// The following group keeps the window menu and the floating, minimized and docked
        /// document windows in step with _documents.
        /// </summary>
        internal bool HasMinimizedDocumentWindows => _minimized.Count > 0;

        /// <summary>
        /// Marks the menu items this class adds, so a later call can remove them without touching
        /// the menu's other items.
        /// </summary>
        private const string DocumentMenuTag = "DocumentWindowItem";

        /// <summary>Lists the open documents at the end of the menu; the active one is checked.</summary>
        internal void AppendDocumentWindowMenuItems(MenuItem menu)
        {
            if (menu == null) return;
            // Earlier document items are removed first, so repeated calls never list a document
            // twice.
            foreach (var old in menu.Items.OfType<MenuItem>().Where(i => Equals(i.Tag, DocumentMenuTag)).ToList())
                menu.Items.Remove(old);
            var active = ActiveDocument;
            for (int i = 0; i < _documents.Count; i++)
            {
                // Copied per iteration because a for-loop variable is shared by every lambda.
                // Without it, each item would activate index _documents.Count.
                int index = i;
                var item = new MenuItem
                {
                    Header = (i + 1) + " " + _documents[i].Layout.Title,
                    IsCheckable = true,
                    IsChecked = ReferenceEquals(_documents[i], active),
                    Tag = DocumentMenuTag,
                };
                item.Click += (_, _) => ActivateViewportDocument(index);
                menu.Items.Add(item);
            }
        }

        /// <summary>Floats every document in its own window, each set lower and further right.</summary>
        internal void CascadeDocumentWindows()
        {
            // Minimized documents are put back first, so they are floated too.
            foreach (var document in _minimized.ToList()) RestoreDocument(document);
            _minimized.Clear();
            foreach (var document in _documents)
            {
                // Documents already in a floating window keep their window. Each of the others
                // gets a floating window of its own.
                if (IsFloating(document.Layout)) continue;
                Layout.FloatingWindows.Add(new LayoutDocumentFloatingWindow { RootDocument = document.Layout });
            }
        }

        /// <summary>
        /// The same arrangement as TileWorkspacesHorizontally.
        /// </summary>
        internal void TileDocumentWindows() => ApplyWorkspaceLayout(WorkspaceLayoutMode.SideBySide);

        /// <summary>Takes the active document out of its pane; the window menu lists it until restored.</summary>
        internal void MinimizeActiveDocumentWindow()
        {
            var active = ActiveDocument?.Layout;
            // Does nothing with no active document, or when the active one is already minimized.
            if (active == null || _minimized.Contains(active)) return;
            active.Parent?.RemoveChild(active);
            _minimized.Add(active);
            // Activates the first document in add order that is still in a pane. When every
            // document is minimized, nothing is activated.
            var next = _documents.FirstOrDefault(d => !_minimized.Contains(d.Layout));
            if (next != null) next.Layout.IsActive = true;
        }

        /// <summary>Puts the minimized documents back as tabs of the main document pane.</summary>
        internal void RefreshMinimizedDocumentWindows()
        {
            foreach (var document in _minimized.ToList()) RestoreDocument(document);
            _minimized.Clear();
        }

        /// <summary>
        /// Uses the first document pane under the root panel, so floating panes are never chosen.
        /// Creates one when none exists, and does nothing when there is no root panel.
        /// </summary>
        private void RestoreDocument(LayoutDocument document)
        {
            var pane = Layout.RootPanel?.Descendents().OfType<LayoutDocumentPane>().FirstOrDefault();
            if (pane == null) Layout.RootPanel?.Children.Add(pane = new LayoutDocumentPane());
            pane?.Children.Add(document);
        }

        internal void DockDocumentWindows()
        {
            // Iterates over a copy because each floating window is removed from the collection
            // inside the loop.
            foreach (var window in Layout.FloatingWindows.OfType<LayoutDocumentFloatingWindow>().ToList())
            {
                var document = window.RootDocument;
                Layout.FloatingWindows.Remove(window);
                if (document != null) RestoreDocument(document);
            }
            // Merges everything, including documents docked in other panes, into one pane.
            NormalizeWorkspaceDocumentsToSinglePane();
        }

        internal void CloseDocumentWindows()
        {
            // Unsaved documents close only once the user agreed, through the program's close question.
            if (InteractiveContext.Current?.DocumentController?.PrepareModelsForClose(GetOpenDocuments()) == false) return;
            // A copy is iterated, and each index is found again, because every close removes the
            // document from _documents.
            foreach (var document in _documents.ToList()) CloseViewportDocument(_documents.IndexOf(document));
        }

        #endregion

        #region Toolbar docks

        /// <summary>
        /// LeftSideDock and RightSideDock are the two window-edge toolbar columns declared in the
        /// XAML.
        /// </summary>
        private StackPanel SideDock(bool isLeft) => isLeft ? LeftSideDock : RightSideDock;

        private static Rect PhysicalBounds(FrameworkElement element)
        {
            // Empty when the element is null, not visible or not connected to a
            // PresentationSource. PointToScreen would throw in the last case.
            if (element == null || !element.IsVisible || PresentationSource.FromVisual(element) == null) return Rect.Empty;
            // PointToScreen yields device pixels, so the rect spans the top-left and bottom-right
            // corners in physical screen coordinates.
            return new Rect(element.PointToScreen(new Point(0, 0)), element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight)));
        }

        /// <summary>
        /// Yields the left dock first, and only docks that hold toolbars and are on screen.
        /// </summary>
        internal IEnumerable<(bool isLeft, Rect bounds)> GetExistingSideDockBoundsPhysical()
        {
            foreach (bool isLeft in new[] { true, false })
                if (SideDock(isLeft).Children.Count > 0 && PhysicalBounds(SideDock(isLeft)) is { IsEmpty: false } bounds)
                    yield return (isLeft, bounds);
        }

        /// <summary>
        /// Sums the heights of the visible toolbars, skipping exclude (for example, the toolbar
        /// being dragged). Hidden and collapsed toolbars take no height.
        /// </summary>
        internal double GetSideColumnUsedHeight(bool isLeft, UIElement exclude) =>
            SideDock(isLeft).Children.OfType<FrameworkElement>()
                .Where(c => !ReferenceEquals(c, exclude) && c.Visibility == Visibility.Visible).Sum(c => c.ActualHeight);

        /// <summary>
        /// Null when the toolbar is in neither side dock.
        /// </summary>
        internal (bool isLeft, int index)? GetToolbarSideDockInfo(UIElement toolbar)
        {
            foreach (bool isLeft in new[] { true, false })
            {
                int index = SideDock(isLeft).Children.IndexOf(toolbar);
                if (index >= 0) return (isLeft, index);
            }
            return null;
        }

        /// <summary>The index before the first toolbar whose middle lies below the point, and that toolbar's top.</summary>
        internal (int index, double top) GetSideDockInsertInfo(bool isLeft, double physicalY) =>
            InsertInfo(SideDock(isLeft), physicalY);

        /// <summary>
        /// A null column gives (-1, NaN). The top is that of the first child, or NaN when there is
        /// none or it is off screen. Example: tops 100 and 140 with height 40 give midpoints 120
        /// and 160, so y 130 returns index 1 and y 200 returns 2.
        /// </summary>
        private static (int index, double top) InsertInfo(Panel column, double physicalY)
        {
            if (column == null) return (-1, double.NaN);
            var children = column.Children.OfType<FrameworkElement>().ToList();
            double firstTop = children.Count > 0 && PhysicalBounds(children[0]) is { IsEmpty: false } first ? first.Top : double.NaN;
            for (int i = 0; i < children.Count; i++)
            {
                var bounds = PhysicalBounds(children[i]);
                // Off-screen children are skipped but still count toward the index, so the index
                // stays a position in Children.
                if (!bounds.IsEmpty && physicalY < bounds.Top + bounds.Height / 2) return (i, firstTop);
            }
            return (children.Count, firstTop);
        }

        internal void AddToolbarToSide(UIElement toolbar, bool isLeft, int insertIndex)
        {
            // A null toolbar is ignored. The toolbar is detached first so it can take its new
            // parent.
            if (toolbar == null) return;
            if (toolbar is FrameworkElement element) DetachFromParent(element);
            var dock = SideDock(isLeft);
            // An out-of-range index, including the -1 InsertInfo gives for a null column, appends
            // at the end.
            if (insertIndex < 0 || insertIndex > dock.Children.Count) dock.Children.Add(toolbar);
            else dock.Children.Insert(insertIndex, toolbar);
            RefreshLayerToolbarVisibility();
        }

        internal void RemoveToolbarFromSideDocks(UIElement toolbar)
        {
            // Removing from both docks is harmless when the toolbar is in only one, or in neither.
            LeftSideDock.Children.Remove(toolbar);
            RightSideDock.Children.Remove(toolbar);
            RefreshLayerToolbarVisibility();
        }

        /// <summary>
        /// Every anchorable with a ContentId and a PanelHost, hidden ones included when the layout
        /// tree holds them.
        /// </summary>
        private IEnumerable<(string contentId, PanelHost host)> PanelHosts() =>
            Layout.Descendents().OfType<LayoutAnchorable>()
                .Where(a => a.Content is PanelHost && a.ContentId != null)
                .Select(a => (a.ContentId, (PanelHost)a.Content));

        /// <summary>
        /// Yields null when no anchorable has the id, so the callers below all null-check the host.
        /// </summary>
        private PanelHost HostOf(string contentId) => PanelHosts().FirstOrDefault(p => p.contentId == contentId).host;

        internal void RemoveToolbarFromPanelDocks(UIElement toolbar)
        {
            // Columns are visited from the outermost inward, so emptying an outer column can let
            // the next one also be removed. Example: with left columns 0 to 2 and the toolbar
            // alone in column 2, column 2 goes, and column 1 goes too if it is already empty.
            foreach (var (_, host) in PanelHosts())
                foreach (bool isLeft in new[] { true, false })
                    for (int i = host.ColumnCount(isLeft) - 1; i >= 0; i--)
                    {
                        var column = host.Column(isLeft, i, false);
                        column.Children.Remove(toolbar);
                        // Empty outer columns go, so column indices stay contiguous.
                        if (column.Children.Count == 0 && i == host.ColumnCount(isLeft) - 1) host.Columns(isLeft).Children.Remove(column);
                    }
        }

        /// <summary>
        /// Lists only non-empty columns that are on screen, as drop targets.
        /// </summary>
        internal List<(string contentId, bool isLeftSide, int columnIndex, Rect bounds)> GetExistingToolbarDockBoundsPhysical()
        {
            var result = new List<(string, bool, int, Rect)>();
            foreach (var (contentId, host) in PanelHosts())
                foreach (bool isLeft in new[] { true, false })
                    for (int i = 0; i < host.ColumnCount(isLeft); i++)
                        if (host.Column(isLeft, i, false) is { Children.Count: > 0 } column && PhysicalBounds(column) is { IsEmpty: false } bounds)
                            result.Add((contentId, isLeft, i, bounds));
            return result;
        }

        /// <summary>
        /// A missing panel or column gives (-1, NaN), which AddToolbarToPanelSide treats as append.
        /// </summary>
        internal (int insertIndex, double firstToolbarTop) GetToolbarDockInsertInfo(string contentId, bool isLeftSide, int columnIndex, double physicalY) =>
            InsertInfo(HostOf(contentId)?.Column(isLeftSide, columnIndex, false), physicalY);

        internal IEnumerable<(string panelName, Rect bounds)> GetAllVisiblePanelBoundsPhysical()
        {
            foreach (var (contentId, host) in PanelHosts())
                if (PhysicalBounds(host) is { IsEmpty: false } bounds)
                    yield return (contentId, bounds);
        }

        /// <summary>
        /// 0 when the panel or column does not exist.
        /// </summary>
        internal double GetPanelColumnUsedHeight(string contentId, bool isLeftSide, int columnIndex, UIElement exclude) =>
            HostOf(contentId)?.Column(isLeftSide, columnIndex, false)?.Children.OfType<FrameworkElement>()
                .Where(c => !ReferenceEquals(c, exclude) && c.Visibility == Visibility.Visible).Sum(c => c.ActualHeight) ?? 0;

        internal Rect GetPanelScreenBoundsPhysical(string contentId) => PhysicalBounds(HostOf(contentId));

        /// <summary>The toolbar's index in that panel column, or -1.</summary>
        internal int GetToolbarIndexInDock(UIElement toolbar, string contentId, bool isLeftSide, int columnIndex) =>
            HostOf(contentId)?.Column(isLeftSide, columnIndex, false)?.Children.IndexOf(toolbar) ?? -1;

        /// <summary>
        /// Does nothing when the panel is unknown or the toolbar is null.
        /// </summary>
        internal void AddToolbarToPanelSide(UIElement toolbar, string contentId, bool isLeftSide, int insertIndex, int columnIndex)
        {
            var host = HostOf(contentId);
            if (host == null || toolbar == null) return;
            if (toolbar is FrameworkElement element) DetachFromParent(element);
            // The column index is clamped to 0 through the current count, so asking for a column
            // far past the end creates exactly one new outer column. Example: with two columns,
            // index 5 becomes 2, a new third column.
            var column = host.Column(isLeftSide, Math.Min(Math.Max(columnIndex, 0), host.ColumnCount(isLeftSide)), true);
            if (insertIndex < 0 || insertIndex > column.Children.Count) column.Children.Add(toolbar);
            else column.Children.Insert(insertIndex, toolbar);
        }

        /// <summary>
        /// Checks every column on both sides of every panel.
        /// </summary>
        internal bool IsToolbarInPanelDock(UIElement toolbar) =>
            PanelHosts().Any(p => new[] { true, false }.Any(isLeft =>
                Enumerable.Range(0, p.host.ColumnCount(isLeft)).Any(i => p.host.Column(isLeft, i, false).Children.Contains(toolbar))));

        /// <summary>The tool anchorable whose panel holds the toolbar, or null when no anchorable does.</summary>
        internal LayoutAnchorable GetToolbarVisibilityHost(UIElement toolbar)
        {
            if (toolbar == null) return null;
            // Returns the first anchorable whose content contains the toolbar. A toolbar in a
            // window-edge side dock is in no anchorable, so it gives null.
            foreach (var anchorable in Layout.Descendents().OfType<LayoutAnchorable>())
                if (anchorable.Content is DependencyObject content && IsWithin(toolbar, content))
                    return anchorable;
            return null;
        }

        private static bool IsWithin(DependencyObject element, DependencyObject ancestor)
        {
            // Tries the logical parent first and falls back to the visual parent only for Visual
            // objects, because VisualTreeHelper.GetParent rejects other types.
            for (var at = element; at != null; at = LogicalTreeHelper.GetParent(at) ?? (at is Visual ? VisualTreeHelper.GetParent(at) : null))
                if (ReferenceEquals(at, ancestor)) return true;
            return false;
        }

        internal void ShowToolbarVisibilityHost(UIElement toolbar) => GetToolbarVisibilityHost(toolbar)?.Show();

        /// <summary>A side dock shows while any of its toolbars is visible.</summary>
        internal void RefreshLayerToolbarVisibility()
        {
            // A dock with no visible toolbar collapses, so an empty or fully hidden side takes no
            // width.
            foreach (var dock in new[] { LeftSideDock, RightSideDock })
                dock.Visibility = dock.Children.OfType<UIElement>().Any(c => c.Visibility == Visibility.Visible)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        #endregion
    }
}
