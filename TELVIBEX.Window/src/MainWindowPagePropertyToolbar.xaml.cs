/*
 * Edits the current workspace's page origin, size, nudge step, grid spacing and ruler unit, and
 * also hosts selection tools and a drag grip that lets the toolbar float or dock. When
 * ToolbarContent loads, the control binds to InteractiveContext.Current, its workspace controller
 * and its workspace, and it keeps one PagePropertyToolbarModel of unapplied drafts per workspace.
 * Context, selection, workspace and permission changes all lead to RefreshPageInputs, which copies
 * the model's state into the edit boxes. Typed text becomes a draft, and a commit parses every
 * dirty draft, applies them to the workspace as one edit and records an undo step. A scope object,
 * replaced on every selection change and detach, lets queued or late events see that the state
 * they captured has gone stale.
 */
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Occt;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.Generic;

namespace TELVIBEX.Window
{
    /// <summary>
    /// MainWindowPagePropertyToolbar.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindowPagePropertyToolbar : UserControl
    {
        /// <summary>
        /// Unapplied drafts are kept per workspace, so switching away and back restores typed text.
        /// The table holds each workspace weakly, so an entry lives only as long as its workspace.
        /// </summary>
        private readonly ConditionalWeakTable<Workspace, PagePropertyToolbarModel> _pageDrafts = new();
        /// <summary>
        /// Stale-event token. DetachPageWorkspace and OnSelectionChanged replace it with a new
        /// object. Queued refreshes, edit boxes and the commit handler compare their captured scope
        /// to it by reference, and a mismatch means the context changed in between.
        /// </summary>
        private object _pageScope = new();
        private InteractiveContext? _pageContext;
        private WorkspaceController? _pageController;
        private Workspace? _pageWorkspace;
        private PagePropertyToolbarModel? _pageModel;
        /// <summary>
        /// Scope recorded when the unit combo box gets focus or a mouse press. A unit change made
        /// under an older scope is not applied; the inputs are only re-rendered.
        /// </summary>
        private object? _pageUnitScope;
        /// <summary>
        /// Set while this code writes into the edit boxes. The TextChanged, commit and unit
        /// handlers then ignore the writes, and a nested RefreshPageInputs returns at once.
        /// </summary>
        private bool _pageRendering;
        /// <summary>
        /// Set while an edit is being applied to the workspace. Workspace PropertyChanged
        /// notifications and input handlers that arrive in that window are ignored, and the finally
        /// block of the applying method re-renders afterwards.
        /// </summary>
        private bool _pageApplying;
        /// <summary>
        /// True when there is no controller or nothing is selected. It decides which content is
        /// shown outside compact mode, and it chooses the toolbar title.
        /// </summary>
        private bool _pageMode;
        private System.Windows.Window? _pageHost;
        /// <summary>
        /// Maps each field to its edit box; the Width field uses the box named PageLength and the
        /// Height field uses PageWidth. It stays null until InitializePageEditing runs, and
        /// RefreshPageInputs does nothing until then.
        /// </summary>
        private Dictionary<PageToolbarField, PageToolbarValueEditBox>? _pageInputs;
        /// <summary>
        /// Unit labels beside each edit box, keyed the same way as _pageInputs.
        /// </summary>
        private Dictionary<PageToolbarField, TextBlock>? _pageUnits;

        /// <summary>
        /// Defaults to false. Each change moves the page editor between the inline layout and the
        /// popup.
        /// </summary>
        public static readonly DependencyProperty CompactPageEditorProperty =
            DependencyProperty.Register(nameof(CompactPageEditor), typeof(bool),
                typeof(MainWindowPagePropertyToolbar), new(false,
                    (owner, _) => ((MainWindowPagePropertyToolbar)owner).ApplyPageEditorArrangement()));

        public bool CompactPageEditor
        {
            get => (bool)GetValue(CompactPageEditorProperty);
            set => SetValue(CompactPageEditorProperty, value);
        }

        /// <summary>
        /// In compact mode the page editor lives in the popup and is opened with PageEditorButton.
        /// Otherwise it goes back to the first slot of ModeContentHost. The method returns early
        /// while the PageModeContent element is not yet set.
        /// </summary>
        private void ApplyPageEditorArrangement()
        {
            if (PageModeContent == null) return;
            // The popup is closed before its content is moved between hosts.
            PageEditorPopup.IsOpen = false;
            if (CompactPageEditor)
            {
                ModeContentHost.Children.Remove(PageModeContent);
                PageEditorHost.Child = PageModeContent;
            }
            else
            {
                PageEditorHost.Child = null;
                // The Contains check keeps the editor from being inserted twice when the mode is
                // applied again without a change.
                if (!ModeContentHost.Children.Contains(PageModeContent))
                    ModeContentHost.Children.Insert(0, PageModeContent);
            }
            PageEditorButton.Visibility = CompactPageEditor ? Visibility.Visible : Visibility.Collapsed;
            // The compact flag also feeds the visibility rules and CanEditPage, so the mode is
            // recomputed here.
            UpdateToolbarMode();
        }

        private void PageEditorButton_Click(object sender, RoutedEventArgs e)
        {
            // The inputs are refreshed before the popup opens, so it shows current values.
            RefreshPageInputs();
            PageEditorPopup.IsOpen = !PageEditorPopup.IsOpen;
        }

        private void InitializePageEditing()
        {
            // All eight fields take part in every refresh and commit loop below, so a field left
            // out here is never shown or applied.
            _pageInputs = new()
            {
                [PageToolbarField.OriginX] = PageOriginX, [PageToolbarField.OriginY] = PageOriginY,
                [PageToolbarField.Width] = PageLength, [PageToolbarField.Height] = PageWidth,
                [PageToolbarField.NudgeX] = PageNudgeX, [PageToolbarField.NudgeY] = PageNudgeY,
                [PageToolbarField.GridX] = PageGridX, [PageToolbarField.GridY] = PageGridY
            };
            _pageUnits = new()
            {
                [PageToolbarField.OriginX] = PageOriginXUnit, [PageToolbarField.OriginY] = PageOriginYUnit,
                [PageToolbarField.Width] = PageLengthUnit, [PageToolbarField.Height] = PageWidthUnit,
                [PageToolbarField.NudgeX] = PageNudgeXUnit, [PageToolbarField.NudgeY] = PageNudgeYUnit,
                [PageToolbarField.GridX] = PageGridXUnit, [PageToolbarField.GridY] = PageGridYUnit
            };
            // Every edit box shares the same three handlers; each handler finds the field again by
            // looking up its sender in _pageInputs.
            foreach (PageToolbarValueEditBox input in _pageInputs.Values)
            {
                input.TextChanged += PageInput_TextChanged;
                input.CommitRequested += PageInput_CommitRequested;
                input.CancelRequested += PageInput_CancelRequested;
            }
            // Loaded and Unloaded come from ToolbarContent, the element that
            // StartFloatingAtPosition moves into the floating window. Binding and unbinding
            // therefore follow that element wherever it is hosted.
            ToolbarContent.Loaded += OnLoaded;
            ToolbarContent.Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A second Loaded while already bound does nothing, which prevents double
            // subscriptions. If there is no current context, the control stays unbound and the
            // next Loaded tries again.
            if (_pageContext != null) return;
            _pageContext = InteractiveContext.Current;
            if (_pageContext == null) return;
            _pageContext.PropertyChanged += Context_PropertyChanged;
            UserAccessRuntime.Changed += PageAccessChanged;
            // The window that holds ToolbarContent supplies the fallback wrap width. When the
            // toolbar is floating, this is the floating window.
            _pageHost = System.Windows.Window.GetWindow(ToolbarContent);
            if (_pageHost != null) _pageHost.SizeChanged += PageHost_SizeChanged;
            AttachPageWorkspace();
        }

        /// <summary>
        /// Undoes every subscription made in OnLoaded and AttachPageWorkspace. Drafts in
        /// _pageDrafts are kept for the next attach.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_pageContext != null) _pageContext.PropertyChanged -= Context_PropertyChanged;
            UserAccessRuntime.Changed -= PageAccessChanged;
            if (_pageHost != null) _pageHost.SizeChanged -= PageHost_SizeChanged;
            _pageHost = null;
            _pageContext = null;
            DetachPageWorkspace();
        }

        /// <summary>
        /// The new scope object invalidates any refresh already queued and any commit raised under
        /// the old scope. The model reference is dropped, but its drafts stay in _pageDrafts.
        /// </summary>
        private void DetachPageWorkspace()
        {
            _pageScope = new();
            PageEditorPopup.IsOpen = false;
            if (_pageController != null) _pageController.Selection.SelectionChanged -= OnSelectionChanged;
            if (_pageWorkspace != null) _pageWorkspace.PropertyChanged -= PageWorkspaceChanged;
            _pageController = null;
            _pageWorkspace = null;
            _pageModel = null;
        }

        /// <summary>
        /// Rebinds only when the controller or workspace object actually changed. Otherwise it just
        /// recomputes the mode, since a document or selection change may still alter what is shown.
        /// </summary>
        private void AttachPageWorkspace()
        {
            WorkspaceController? controller = _pageContext?.WorkspaceController;
            Workspace? workspace = controller?.Workspace;
            if (ReferenceEquals(controller, _pageController) && ReferenceEquals(workspace, _pageWorkspace))
            {
                UpdateToolbarMode();
                return;
            }
            DetachPageWorkspace();
            _pageController = controller;
            _pageWorkspace = workspace;
            if (controller != null) controller.Selection.SelectionChanged += OnSelectionChanged;
            if (workspace != null)
            {
                workspace.PropertyChanged += PageWorkspaceChanged;
                // A stored draft whose Document is no longer the workspace's Model belongs to a
                // replaced document. It is discarded, so GetValue below creates a fresh model for
                // the current one.
                if (_pageDrafts.TryGetValue(workspace, out PagePropertyToolbarModel? stale) &&
                    !ReferenceEquals(stale.Document, workspace.Model))
                {
                    _pageDrafts.Remove(workspace);
                }
                // GetValue creates the model on first use and returns the stored one afterwards;
                // the static lambda receives the workspace as its key.
                _pageModel = _pageDrafts.GetValue(workspace, static key => new PagePropertyToolbarModel(key));
            }
            UpdateToolbarMode();
        }

        private void Context_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the context this control bound to counts. A notification from an older context
            // that is still subscribed is ignored.
            if (!ReferenceEquals(sender, _pageContext)) return;
            // These three property names can swap the workspace, the controller or the document;
            // other context properties do not affect this toolbar.
            if (e.PropertyName is nameof(InteractiveContext.Workspace) or
                nameof(InteractiveContext.WorkspaceController) or nameof(CoreContext.Document))
            {
                AttachPageWorkspace();
            }
        }

        private void OnSelectionChanged(SelectionManager selection)
        {
            // Events from a selection manager other than the bound controller's are ignored.
            if (!ReferenceEquals(selection, _pageController?.Selection)) return;
            // Any selection change starts a new scope, so a commit that edit boxes raised for the
            // previous selection state is dropped.
            _pageScope = new();
            UpdateToolbarMode();
        }

        /// <summary>
        /// True only while the bound context is still the current one and its controller, workspace
        /// and document still match what this control attached to. The model must also still report
        /// itself attached. Every path that reads _pageModel or _pageWorkspace without a null check
        /// runs after this passes.
        /// </summary>
        private bool OwnsCurrentScope()
        {
            return _pageContext != null && ReferenceEquals(_pageContext, InteractiveContext.Current)
                && ReferenceEquals(_pageContext.WorkspaceController, _pageController)
                && ReferenceEquals(_pageContext.Workspace, _pageWorkspace)
                && ReferenceEquals(_pageContext.Document, _pageModel?.Document)
                && (_pageModel?.IsAttached ?? false);
        }

        public bool ShowPageInformationOnly { get; set; }

        /// <summary>
        /// Editing needs a matching scope and must not be in information-only mode. Outside compact
        /// mode the selection must also be empty, because the page editor shares space with the
        /// general content. No undo restore may be in progress, and the user needs the EditPage
        /// permission. Because the clauses short-circuit, the null-forgiving operators run only
        /// after OwnsCurrentScope has passed.
        /// </summary>
        private bool CanEditPage() =>
            OwnsCurrentScope() && !ShowPageInformationOnly &&
            (CompactPageEditor || _pageController!.Selection.SelectedEntities.Count == 0) &&
            !_pageModel!.Document.UndoHandler.IsRestoring &&
            UserAccessRuntime.HasPermission(UserPermission.EditPage);

        private void UpdateToolbarMode()
        {
            // A null count, meaning no controller, counts the same as an empty selection.
            _pageMode = _pageController?.Selection.SelectedEntities.Count is null or 0;
            // Hidden rather than Collapsed keeps the inactive content's layout space, so the
            // toolbar does not change size when the selection empties or fills. In compact mode
            // both contents stay visible.
            PageModeContent.Visibility = CompactPageEditor || _pageMode ? Visibility.Visible : Visibility.Hidden;
            GeneralModeContent.Visibility = CompactPageEditor || !_pageMode ? Visibility.Visible : Visibility.Hidden;
            RefreshPageInputs();
            UpdatePageWrapWidth();
            if (_floatingWindow != null)
            {
                _floatingWindow.Title = GetToolbarTitle();
            }
            // Editability may have changed, so command CanExecute states are asked to re-evaluate.
            CommandManager.InvalidateRequerySuggested();
        }

        private void PageWorkspaceChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Notifications from the workspace during this toolbar's own apply are ignored; the
            // applying method refreshes once it finishes.
            if (!ReferenceEquals(sender, _pageWorkspace) || _pageApplying) return;
            PageAccessChanged(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread, the refresh is queued and runs only if
        /// the scope is unchanged and the control is still bound when the dispatcher gets to it.
        /// </summary>
        private void PageAccessChanged(object? sender, EventArgs e)
        {
            object scope = _pageScope;
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (ReferenceEquals(scope, _pageScope) && _pageContext != null) RefreshPageInputs();
                }));
                return;
            }
            RefreshPageInputs();
        }

        /// <summary>
        /// Pushes model state into every edit box, unit label and the unit combo box. While scoped,
        /// any dirty draft typed under a different ruler unit is first re-parsed by its box and
        /// rebased onto the current unit, or flagged as an error if it no longer parses. Outside
        /// the scope every box shows a dash and a zero value.
        /// </summary>
        private void RefreshPageInputs()
        {
            if (_pageRendering || _pageInputs == null) return;
            _pageRendering = true;
            try
            {
                bool scoped = OwnsCurrentScope();
                bool editable = CanEditPage();
                if (scoped)
                {
                    foreach (KeyValuePair<PageToolbarField, PageToolbarValueEditBox> pair in _pageInputs)
                    {
                        PagePropertyToolbarModel.Input input = _pageModel!.Inputs[pair.Key];
                        // A draft is rebased only when its stored unit no longer equals the
                        // workspace's ruler unit, as after a unit switch through
                        // PageUnit_SelectionChanged. Drafts typed in the current unit are left as
                        // they are.
                        if (input.Dirty && input.Unit != _pageWorkspace!.RulerUnit)
                        {
                            pair.Value.Text = input.Text;
                            if (pair.Value.ParseDraft()) _pageModel.Rebase(pair.Key, pair.Value.Value);
                            else input.Error = true;
                        }
                    }
                    // Refresh runs after the rebasing, so display values and unit texts reflect
                    // the rebased drafts.
                    _pageModel!.Refresh();
                }
                foreach (KeyValuePair<PageToolbarField, PageToolbarValueEditBox> pair in _pageInputs)
                {
                    PageToolbarValueEditBox input = pair.Value;
                    // Each box receives the current scope; the commit and cancel events it raises
                    // carry it back for comparison.
                    input.Scope = _pageScope;
                    // In information-only mode editable is always false, so the boxes are enabled
                    // only while scoped and stay read-only and unfocusable. Otherwise enabled,
                    // read-only and focusable all follow editable.
                    input.IsEnabled = ShowPageInformationOnly ? scoped : editable;
                    input.IsReadOnly = !editable;
                    input.Focusable = editable;
                    if (scoped)
                    {
                        PagePropertyToolbarModel.Input value = _pageModel!.Inputs[pair.Key];
                        // Inch values get six decimals and other units get three.
                        input.Precision = value.Unit == Workspace.RulerUnits.Inch ? 6 : 3;
                        input.Value = value.DisplayValue;
                        input.Text = value.Text;
                        input.EvaluationError = value.Error;
                        _pageUnits![pair.Key].Text = value.UnitText;
                    }
                    else
                    {
                        input.Value = 0;
                        input.Text = "—";
                        input.EvaluationError = false;
                        _pageUnits![pair.Key].Text = "";
                    }
                }
                PageUnit.IsEnabled = editable;
                // The combo box items must follow the order of the RulerUnits enum, because the
                // enum value is used as the index; -1 clears the selection when unscoped. The
                // SelectionChanged this raises is ignored because _pageRendering is set.
                PageUnit.SelectedIndex = scoped ? (int)_pageWorkspace!.RulerUnit : -1;
                PageUnit.Visibility = ShowPageInformationOnly ? Visibility.Collapsed : Visibility.Visible;
                PageUnitReadout.Visibility = ShowPageInformationOnly ? Visibility.Visible : Visibility.Collapsed;
                PageTogglePropertiesButton.Visibility = ShowPageInformationOnly ? Visibility.Collapsed : Visibility.Visible;
                PageUnitReadout.Text = !scoped ? "—"
                    : _pageWorkspace!.RulerUnit == Workspace.RulerUnits.Inch
                        ? TELVIBEX.Resources.Localization.Tr.T("Common_Inch")
                        : TELVIBEX.Resources.Localization.Tr.T("Common_Millimeter");
            }
            finally
            {
                // The flag is cleared in finally so an exception cannot leave every input handler
                // disabled.
                _pageRendering = false;
            }
        }

        private void PageInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Ignores text written by this code, text changed while the box is parsing, and any
            // typing when the page cannot be edited.
            if (_pageRendering || _pageApplying || sender is not PageToolbarValueEditBox input || input.IsParsing || !CanEditPage()) return;
            // Reverse lookup from box to field. Single finds a match, because only boxes in
            // _pageInputs were subscribed.
            PageToolbarField field = _pageInputs!.Single(pair => pair.Value == input).Key;
            // The box records the current scope before the draft is stored.
            input.CaptureInputScope();
            _pageModel!.SetText(field, input.Text);
        }

        /// <summary>
        /// Applies every dirty draft at once, not only the field that raised the commit. Each draft
        /// is parsed again by its box. If any draft fails or nothing is dirty, nothing is applied
        /// and the inputs are re-rendered with their error marks.
        /// </summary>
        private void PageInput_CommitRequested(object? sender, PageToolbarValueEditBox.EditEventArgs e)
        {
            // A stale or non-editable commit only re-renders, so the drafts stay in the model.
            // During an apply even that is skipped, because the apply re-renders itself.
            if (_pageRendering || _pageApplying || !ReferenceEquals(e.Scope, _pageScope) || !CanEditPage())
            {
                if (!_pageApplying) RefreshPageInputs();
                return;
            }
            PagePropertyToolbarModel model = _pageModel!;
            Workspace workspace = _pageWorkspace!;
            Model document = model.Document;
            // The model, workspace, document and scope are captured now, so the later check can
            // tell whether anything moved during parsing.
            object scope = _pageScope;
            var commit = new Dictionary<PageToolbarField, double>();
            bool valid = true;
            // Parsing writes draft text back into the boxes, and this flag keeps those writes from
            // coming back through PageInput_TextChanged.
            _pageRendering = true;
            try
            {
                foreach (KeyValuePair<PageToolbarField, PageToolbarValueEditBox> pair in _pageInputs!)
                {
                    PagePropertyToolbarModel.Input input = model.Inputs[pair.Key];
                    if (!input.Dirty) continue;
                    pair.Value.Text = input.Text;
                    bool ok = pair.Value.ParseDraft();
                    input.Error = !ok;
                    // Every dirty field is parsed even after one fails, so each bad field gets its
                    // own error mark.
                    valid &= ok;
                    if (ok) commit[pair.Key] = pair.Value.Value;
                }
            }
            finally
            {
                _pageRendering = false;
            }
            if (!valid || commit.Count == 0)
            {
                RefreshPageInputs();
                return;
            }
            // Scope, model and permission are checked again just before the workspace is changed.
            // If any of them moved, the drafts stay unapplied and nothing is refreshed here.
            if (!ReferenceEquals(scope, _pageScope) || !ReferenceEquals(model, _pageModel) || !CanEditPage()) return;
            _pageApplying = true;
            try
            {
                // Freeze turns the committed values into one page edit. An undo step is committed
                // only when ApplyPageEdit returns true, and Accept runs for the committed fields
                // whatever ApplyPageEdit returned.
                WorkspacePageEdit edit = model.Freeze(commit);
                if (workspace.ApplyPageEdit(edit))
                    document.UndoHandler.Commit();
                model.Accept(commit.Keys);
            }
            catch (ArgumentException ex)
            {
                // The exception's ParamName tells the model which field to mark as invalid; the
                // drafts themselves are kept.
                model.MarkInvalid(ex.ParamName);
            }
            catch (InvalidOperationException)
            {
                // 工具条仅保留草稿，稍后可重新应用。
            }
            finally
            {
                // Clearing the flag before the refresh lets RefreshPageInputs run and show what
                // the workspace now holds.
                _pageApplying = false;
                RefreshPageInputs();
            }
        }

        /// <summary>
        /// Escape-style cancel for one box. The field's draft is reset in the model and the box
        /// re-renders from it, provided the event still belongs to the current scope.
        /// </summary>
        private void PageInput_CancelRequested(object? sender, PageToolbarValueEditBox.EditEventArgs e)
        {
            if (!ReferenceEquals(e.Scope, _pageScope) || !OwnsCurrentScope() ||
                sender is not PageToolbarValueEditBox input) return;
            PageToolbarField field = _pageInputs!.Single(pair => pair.Value == input).Key;
            _pageModel!.Reset(field);
            RefreshPageInputs();
        }

        /// <summary>
        /// Unit changes are applied right away as an edit that sets only RulerUnit, with their own
        /// undo step. The refresh in finally then rebases any dirty drafts onto the new unit.
        /// </summary>
        private void PageUnit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_pageRendering || _pageApplying || !CanEditPage() || PageUnit.SelectedIndex < 0) return;
            // A null unit scope, meaning the combo box was never focused or clicked, is accepted.
            // A scope from an earlier selection is not applied and only re-renders.
            if (_pageUnitScope != null && !ReferenceEquals(_pageUnitScope, _pageScope))
            {
                RefreshPageInputs();
                return;
            }
            Workspace workspace = _pageWorkspace!;
            Model document = _pageModel!.Document;
            var unit = (Workspace.RulerUnits)PageUnit.SelectedIndex;
            _pageApplying = true;
            try
            {
                if (workspace.ApplyPageEdit(new WorkspacePageEdit { RulerUnit = unit }))
                    document.UndoHandler.Commit();
            }
            finally
            {
                _pageApplying = false;
                RefreshPageInputs();
            }
        }

        private void PageUnit_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => _pageUnitScope = _pageScope;
        private void PageUnit_PreviewMouseDown(object sender, MouseButtonEventArgs e) => _pageUnitScope = _pageScope;
        /// <summary>
        /// The dialog owner is the window that holds the toolbar, falling back to the main window.
        /// </summary>
        private void PageOptions_Click(object sender, RoutedEventArgs e) => SystemParametersDialog.ShowIfAllowed(
            System.Windows.Window.GetWindow(ToolbarContent) ?? MainWindow.Current ?? System.Windows.Application.Current?.MainWindow);
        private void PageHost_SizeChanged(object? sender, SizeChangedEventArgs e) => UpdatePageWrapWidth();

        /// <summary>
        /// The page and general contents wrap within the width of the enclosing
        /// WrappingToolbarPanel, or the host window's width if there is no such panel. The panel's
        /// MaxWidth is divided by this control's horizontal layout scale, then 32 is subtracted
        /// with a floor of 160. For example, a MaxWidth of 800 at scale 1.25 gives 640, so the
        /// content gets 608; a result below 160, such as 150 - 32, is raised to 160.
        /// </summary>
        private void UpdatePageWrapWidth()
        {
            double width = _pageHost?.ActualWidth ?? 0;
            for (DependencyObject? parent = ToolbarContent; parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is WrappingToolbarPanel panel)
                {
                    // M11 is the horizontal scale of this control's LayoutTransform. A zero scale
                    // is treated as 1, so the division cannot produce an infinite width.
                    double scale = Math.Abs(LayoutTransform.Value.M11);
                    width = panel.MaxWidth / (scale > 0 ? scale : 1);
                    break;
                }
            }
            // An infinite MaxWidth, or a zero width with no host, leaves the current limits
            // unchanged.
            if (double.IsFinite(width) && width > 0)
            {
                PageModeContent.MaxWidth = Math.Max(160, width - 32);
                GeneralModeContent.MaxWidth = Math.Max(160, width - 32);
            }
        }

        /// <summary>
        /// Drag state. The start point is in this control's coordinates and the start screen
        /// position is in screen DIPs. The sizes are those of whatever is being dragged, either
        /// this control or the floating window.
        /// </summary>
        private bool _isDragging = false;
        private Point _dragStartPoint;
        private FloatingToolbarWindow? _floatingWindow;
        private bool _isFloating = false;
        private const double DockThreshold = 60;
        private ToolbarDragPreviewWindow? _dragPreviewWindow;
        private double _toolbarWidth;
        private double _toolbarHeight;
        private Point _dragStartScreenPos;

        /// <summary>
        /// InitializePageEditing needs the named elements, so it runs after InitializeComponent.
        /// Losing mouse capture during a drag cancels it.
        /// </summary>
        public MainWindowPagePropertyToolbar()
        {
            InitializeComponent();
            InitializePageEditing();
            DragGrip.LostMouseCapture += DragGrip_LostMouseCapture;
        }

        /// <summary>
        /// 获取工具条标题（带多语言支持）
        /// </summary>
        private string GetToolbarTitle()
        {
            // The title follows _pageMode, which UpdateToolbarMode keeps in step with the
            // selection.
            return TELVIBEX.Resources.Localization.Tr.T(_pageMode ? "MW_ObjPropToolbarPage" : "MW_ObjPropToolbarGeneral");
        }

        // The align, distribute and sort dialogs apply their choice to the selection themselves.
        private void AlignButton_Click(object sender, RoutedEventArgs e) =>
            new TELVIBEX.Interaction.Dialogs.AlignDialog { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();

        private void DistributeButton_Click(object sender, RoutedEventArgs e) =>
            new TELVIBEX.Interaction.Dialogs.DistributeDialog { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();

        private void SortButton_Click(object sender, RoutedEventArgs e) =>
            new TELVIBEX.Interaction.Dialogs.SortObjectsDialog { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();

        /// <summary>
        /// Moves each selected Body so its center lands on the origin, then commits one undo step
        /// if anything moved. The center is the lightweight world center when available, the body
        /// position for 2D shapes, or otherwise the midpoint of the transformed BRep's bounding
        /// box. For example, x from 10 to 30 gives center 20 and a translation of -20. Entities
        /// that are not bodies, or that have no usable shape or box, are skipped.
        /// </summary>
        private void CenterObjectButton_Click(object sender, RoutedEventArgs e)
        {
            InteractiveContext? interactiveContext = TELVIBEX.Interaction.InteractiveContext.Current;
            System.Collections.Generic.IReadOnlyList<TELVIBEX.Core.Topology.InteractiveEntity>? selectedEntities =
                interactiveContext?.WorkspaceController?.Selection?.SelectedEntities;
            
            // A non-null selection implies a non-null context, which the later unguarded uses of
            // interactiveContext rely on.
            if (selectedEntities == null || selectedEntities.Count == 0)
            {
                return;
            }
            
            TELVIBEX.Core.Workspace? workspace = interactiveContext.Workspace;
            // The target stays at the origin whether or not a workspace is present.
            TELVIBEX.Occt.Pnt targetPosition = TELVIBEX.Occt.Pnt.Origin;
            
            if (workspace != null)
            {
                targetPosition = new TELVIBEX.Occt.Pnt(0, 0, 0);
            }
            
            bool moved = false;
            foreach (var entity in selectedEntities)
            {
                var body = entity as TELVIBEX.Core.Topology.Body;
                if (body != null)
                {
                    TELVIBEX.Occt.Pnt shapeCenter;
                    // 两级取心：轻量列表命中取全局心；否则 2D 用主姿态位置，3D 才 BRep。
                    TELVIBEX.Occt.Pnt lightweightCenter = default;
                    if (TELVIBEX.Interaction.Utilities.LightweightBoundsHelper.TryGetWorldCenter(body, out lightweightCenter))
                    {
                        shapeCenter = lightweightCenter;
                    }
                    else if (body.Shape is TELVIBEX.Core.Shapes.Shape2D)
                    {
                        shapeCenter = body.Position;
                    }
                    else
                    {
                        // Only 3D bodies without a lightweight center reach the bounding box
                        // computation.
                        TELVIBEX.Occt.TopoDS_Shape? shape3d = body.GetTransformedBRep(false);
                        if (shape3d == null || shape3d.IsNull())
                        {
                            continue;
                        }

                        TELVIBEX.Occt.Bnd_Box bbox = new TELVIBEX.Occt.Bnd_Box();
                        TELVIBEX.Occt.BRepBndLib.Add(shape3d, bbox);

                        if (bbox.IsVoid())
                        {
                            continue;
                        }

                        bbox.Get(out double xmin, out double ymin, out double zmin,
                                 out double xmax, out double ymax, out double zmax);

                        shapeCenter = new TELVIBEX.Occt.Pnt(
                            (xmin + xmax) / 2.0,
                            (ymin + ymax) / 2.0,
                            (zmin + zmax) / 2.0
                        );
                    }

                    // 计算偏移量：目标位置 - 图形中心
                    TELVIBEX.Occt.Vec offset = new TELVIBEX.Occt.Vec(shapeCenter, targetPosition);

                    // 使用偏移量改变图形位置
                    // 通过平移Body实现
                    body.Position = body.Position.Translated(offset);
                    // The undo step is committed only when at least one body moved, while the view
                    // is invalidated in every case past the empty-selection return.
                    moved = true;
                }
            }
            
            if (moved)
            {
                interactiveContext.Document?.UndoHandler.Commit();
            }

            // 刷新视图
            interactiveContext.WorkspaceController.Invalidate(false);
        }

        // 拖拽手柄鼠标按下
        private void DragGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Records where the drag began and the size of what is being dragged; nothing moves
            // until the pointer travels past the threshold in DragGrip_MouseMove.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            if (e.ClickCount == 2 )
            {
                // 双击已用于停靠工具条，不响应拖拽
                return;
            }

            // 开始拖拽
            _isDragging = true;
            // The screen position is converted to DIPs, so it can be compared with window Left and
            // Top values and with the main window's dock queries.
            _dragStartPoint = e.GetPosition(this);
            
            // 记录起始屏幕位置
            _dragStartScreenPos = DpiHelper.PointToScreenDip(this, _dragStartPoint);

            // 记录工具条尺寸
            if (_isFloating && _floatingWindow != null)
            {
                _toolbarWidth = _floatingWindow.ActualWidth;
                _toolbarHeight = _floatingWindow.ActualHeight;
            }
            else
            {
                _toolbarWidth = this.ActualWidth;
                _toolbarHeight = this.ActualHeight;
            }

            // Capturing the mouse keeps move and up events coming when the pointer leaves the grip
            // or the window.
            DragGrip.CaptureMouse();
            e.Handled = true;
        }

        private void DragGrip_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging || e.LeftButton != MouseButtonState.Pressed)
            {
                // The button was released without this grip seeing the mouse-up, so the drag is
                // cancelled instead of finished.
                if (_isDragging && e.LeftButton != MouseButtonState.Pressed)
                {
                    // 鼠标在窗口外释放（跨窗口拖出），取消拖拽
                    CancelDrag();
                }
                return;
            }

            Vector dragDistance = e.GetPosition(this) - _dragStartPoint;

            // 达到拖拽阈值才开始显示预览
            if (_dragPreviewWindow == null)
            {
                // The preview appears only after more than 10 units of movement on either axis, so
                // a slightly shaky click on the grip does not start a drag.
                if (Math.Abs(dragDistance.X) > 10 || Math.Abs(dragDistance.Y) > 10)
                {
                    // 显示高保真自由拖动预览
                    StartDragPreview();
                }
            }

            // 更新预览位置和形态
            if (_dragPreviewWindow != null)
            {
                // The preview window follows the pointer in screen DIPs.
                Point screenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
                UpdateDragPreview(screenPos);
            }
        }

        private void DragGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging)
            {
                return;
            }

            // 获取鼠标释放位置，用于精确停靠
            Point screenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
            FinishDrag(screenPos);
            e.Handled = true;
        }

        /// <summary>
        /// 鼠标捕获丢失时取消拖拽（如跨窗口拖出屏幕）
        /// </summary>
        private void DragGrip_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Losing capture ends the drag without docking or floating anything.
            if (_isDragging)
            {
                CancelDrag();
            }
        }

        /// <summary>
        /// 取消拖拽操作，清理预览状态
        /// </summary>
        private void CancelDrag()
        {
            _isDragging = false;
            DragGrip.ReleaseMouseCapture();

            if (_dragPreviewWindow != null)
            {
                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;
            }
        }

        /// <summary>
        /// The free-drag preview has the toolbar's size and is centered on the point where the drag
        /// started.
        /// </summary>
        private void StartDragPreview()
        {
            // 创建合并预览窗口
            _dragPreviewWindow = new ToolbarDragPreviewWindow
            {
                Owner = MainWindow.Current
            };

            // 初始化为自由拖动预览
            _dragPreviewWindow.SetSize(_toolbarWidth, _toolbarHeight);
            _dragPreviewWindow.SetMode(ToolbarDragPreviewWindow.PreviewMode.FreeDrag);
            _dragPreviewWindow.SetPosition(
                _dragStartScreenPos.X - _toolbarWidth / 2,
                _dragStartScreenPos.Y - _toolbarHeight / 2);

            _dragPreviewWindow.Show();
        }

        /// <summary>
        /// Over the top or bottom dock zone, and when the main window returns a non-empty
        /// rectangle, the preview takes that dock shape. Anywhere else, including the left and
        /// right zones, it returns to a free-drag rectangle centered on the pointer.
        /// </summary>
        private void UpdateDragPreview(Point screenPos)
        {
            if (_dragPreviewWindow == null)
            {
                return;
            }

            MainWindow? mainWindow = MainWindow.Current;
            var dockPos = mainWindow?.GetDockPosition(screenPos) ?? MainWindow.ToolbarDockPosition.None;
            
            // 检查是否在停靠区域（顶部或底部）- 只有顶部和底部支持自适应预览
            bool isHorizontalDock = dockPos == MainWindow.ToolbarDockPosition.Top ||
                                    dockPos == MainWindow.ToolbarDockPosition.Bottom;

            if (isHorizontalDock)
            {
                Rect? dockRect = mainWindow?.GetHorizontalDockPreviewRectWithSize(screenPos, _toolbarWidth, _toolbarHeight, dockPos, this);
                if (dockRect.HasValue && dockRect.Value != Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(dockRect.Value);
                    return;
                }
            }

            // 切换到自由拖动形态（包括左右侧停靠区域）
            _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
            _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
        }

        /// <summary>
        /// Counts only the top and bottom positions as dock areas, in line with the preview logic.
        /// </summary>
        private bool IsInDockArea(Point screenPos)
        {
            MainWindow? mainWindow = MainWindow.Current;
            if (mainWindow == null)
            {
                return false;
            }

            MainWindow.ToolbarDockPosition dockPos = mainWindow.GetDockPosition(screenPos);
            // 只支持顶部和底部停靠
            return dockPos == MainWindow.ToolbarDockPosition.Top ||
                   dockPos == MainWindow.ToolbarDockPosition.Bottom;
        }

        /// <summary>
        /// No preview means the threshold was never crossed, and the drag ends with no effect. A
        /// release in a dock area while a dock preview shows docks the toolbar there. A release
        /// outside any dock area floats the toolbar or moves the floating window. A release in a
        /// dock area without a dock preview changes nothing.
        /// </summary>
        private void FinishDrag(Point screenPos)
        {
            _isDragging = false;
            DragGrip.ReleaseMouseCapture();

            if (_dragPreviewWindow != null)
            {
                bool isDockArea = IsInDockArea(screenPos);
                // The preview mode is read before the preview window is closed and released.
                bool isShowingDockPreview = _dragPreviewWindow.CurrentMode == ToolbarDragPreviewWindow.PreviewMode.DockPreview;
                
                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;

                if (isDockArea && isShowingDockPreview)
                {
                    // 在停靠区域内松开，且正在显示停靠预览 → 停靠
                    if (_isFloating)
                    {
                        // 由浮动窗口移动到停靠区域，在鼠标释放位置停靠
                        StopFloatingAtPosition(screenPos);
                    }
                    else
                    {
                        // 普通停靠移动（保持原有的简单逻辑）
                        MainWindow.Current?.DockToolbarAtPosition(this, screenPos);
                        MainWindow.Current?.UpdateToolbarRowsVisibility();
                    }
                }
                else if (!isDockArea)
                {
                    if (!_isFloating)
                    {
                        // 非停靠区域，从停靠状态变成浮动
                        StartFloatingAtPosition(screenPos);
                    }
                    else
                    {
                        // 已经浮动且移出停靠区域 → 重新定位
                        if (_floatingWindow != null)
                        {
                            // The floating window is centered on the release point, using the size
                            // recorded when the drag began.
                            _floatingWindow.Left = screenPos.X - _toolbarWidth / 2;
                            _floatingWindow.Top = screenPos.Y - _toolbarHeight / 2;
                        }
                    }
                }
                // 浮动状态下在停靠区域释放但未显示停靠预览 → 保持浮动不变
            }
        }

        /// <summary>
        /// 在指定位置开始浮动（用于拖拽后浮动）
        /// </summary>
        private void StartFloatingAtPosition(Point screenPos)
        {
            // Moves ToolbarContent out of its docked panel into a new floating window centered on
            // the release point, then collapses this control so the docked row can shrink. Because
            // ToolbarContent leaves and re-enters the visual tree, its Unloaded and Loaded
            // handlers unbind the page editor and bind it again.
            if (_isFloating)
            {
                return;
            }

            _isFloating = true;

            // 创建浮动窗口
            _floatingWindow = new FloatingToolbarWindow
            {
                Title = GetToolbarTitle(),
                Owner = MainWindow.Current,
                Left = screenPos.X - _toolbarWidth / 2,
                Top = screenPos.Y - _toolbarHeight / 2
            };
            
            // 获取工具条内容（StackPanel 类型）
            StackPanel? contentBorder = ToolbarContent;
            
            // 从当前父容器移除
            if (contentBorder.Parent is Panel parentPanel)
            {
                // An element can have only one parent, so the content must be removed from its
                // panel before the floating window takes it.
                parentPanel.Children.Remove(contentBorder);
            }

            // 设置 DataContext（内容被移出后需要重新设置）
            contentBorder.DataContext = this;

            _floatingWindow.SetContent(contentBorder);
            // Closed handles the window being closed from outside, and RequestDock handles docking
            // asked for from the floating window.
            _floatingWindow.Closed += FloatingWindow_Closed;
            _floatingWindow.RequestDock += FloatingWindow_RequestDock;

            // 隐藏原始工具条
            this.Visibility = Visibility.Collapsed;

            MainWindow.Current?.UpdateToolbarRowsVisibility();

            _floatingWindow.Show();
        }

        /// <summary>
        /// Ends floating, makes the control visible again (including after the floating window was
        /// closed and the control left collapsed), and restores horizontal orientation.
        /// </summary>
        public void Reset()
        {
            if (_isFloating)
            {
                StopFloating();
            }

            Visibility = Visibility.Visible;
            MainWindow.SetToolbarOrientation(this, Orientation.Horizontal);
        }

        /// <summary>
        /// 停止浮动状态，贴回原来的容器
        /// </summary>
        private void StopFloating()
        {
            if (!_isFloating)
            {
                return;
            }

            // 从浮动窗口取出内容
            if (_floatingWindow != null)
            {
                StackPanel? contentBorder = _floatingWindow.GetContent() as StackPanel;
                if (contentBorder != null)
                {
                    // 将内容移回原容器
                    var originalContainer = DragGrip.Parent as Panel;
                    if (originalContainer != null && !originalContainer.Children.Contains(contentBorder))
                    {
                        originalContainer.Children.Add(contentBorder);
                    }
                }

                // Closed is unsubscribed before Close, so FloatingWindow_Closed does not run and
                // collapse the toolbar that is being re-docked.
                _floatingWindow.Closed -= FloatingWindow_Closed;
                _floatingWindow.Close();
                _floatingWindow = null;
            }

            _isFloating = false;

            // 恢复工具条可见性
            this.Visibility = Visibility.Visible;
            
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        /// 停止浮动状态，并在指定位置停靠
        /// </summary>
        private void StopFloatingAtPosition(Point screenPos)
        {
            // The content is re-parented first, so the main window docks a complete toolbar.
            StopFloating();
            
            // 在指定位置停靠
            MainWindow.Current?.DockToolbarAtPosition(this, screenPos);
            
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        /// An auto-dock request lets the main window choose the place using the saved width. A
        /// positioned request docks at the given screen point, and with no floating window left the
        /// toolbar only stops floating.
        /// </summary>
        private void FloatingWindow_RequestDock(object? sender, DockRequestEventArgs e)
        {
            if (e.IsAutoDock)
            {
                // 先保存当前宽度，因为 StopFloating() 会将 Visibility 设为 Visible，实际尺寸会恢复成"高度显示"的尺寸
                double toolbarWidth = this.ActualWidth > 0 ? this.ActualWidth : _toolbarWidth;
                
                StopFloating();
                MainWindow.Current?.DockToolbarAuto(this, toolbarWidth);
            }
            else if (_floatingWindow != null)
            {
                // 指定位置停靠（双击标题栏时发送当前鼠标屏幕位置）
                StopFloatingAtPosition(e.DockPosition);
            }
            else
            {
                // 兜底：无法判断位置，仅结束浮动
                StopFloating();
            }
        }

        /// <summary>
        /// 浮动窗口关闭时（如外部强制关闭），将内容移回原容器
        /// </summary>
        private void FloatingWindow_Closed(object? sender, EventArgs e)
        {
            // Runs only when the window closes by other means than StopFloating, which
            // unsubscribes first. The content is returned to its panel, but the toolbar stays
            // collapsed until Reset makes it visible.
            if (_isFloating)
            {
                _isFloating = false;

                // _floatingWindow is read before it is cleared, so the content can still be taken
                // from it.
                StackPanel? contentBorder = _floatingWindow?.GetContent() as StackPanel;

                if (contentBorder != null)
                {
                    var originalContainer = DragGrip.Parent as Panel;
                    if (originalContainer != null && !originalContainer.Children.Contains(contentBorder))
                    {
                        originalContainer.Children.Add(contentBorder);
                    }
                }

                _floatingWindow = null;

                // 停留在浮动状态被关闭，不自动恢复，保持隐藏，不占用空间
                this.Visibility = Visibility.Collapsed;

                MainWindow.Current?.UpdateToolbarRowsVisibility();
            }
        }
    }
}
