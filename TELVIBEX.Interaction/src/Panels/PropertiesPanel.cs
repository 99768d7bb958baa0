/*
 * Hosts the property inspector: a tab list of property pages bound to a PropertiesPanelModel, an
 * Apply All action that commits the pending edits of all pages together, and a shared footer slot
 * into which the selected page's footer row is moved. Apply All runs in two steps.
 * PreparedHostEdit snapshots the selection, groups and pages and listens for changes. Its Capture
 * then collects one state per page, and ApplyAsync runs their edits only while the snapshot still
 * matches live state. FooterLease detaches a page's footer row, parks it in PageFooterHost and
 * puts it back on release, and a static weak table allows one lease per row. Tab choice and footer
 * sync are queued on the dispatcher and rerun on load, on model changes and on changes to the
 * panel list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Interaction.Editors.Topology;

namespace TELVIBEX.Interaction.Panels
{
    public partial class PropertiesPanel : UserControl
    {
        /// <summary>
        /// Maps each footer row that is currently moved out of its page to the lease that moved it.
        /// The table is static, so it is shared by every PropertiesPanel, and a row held by another
        /// panel's lease is found and released first. Rows are weak keys, so rows left behind do
        /// not keep their entries alive.
        /// </summary>
        private static readonly ConditionalWeakTable<FrameworkElement, FooterLease> FooterOwners = 
            new ConditionalWeakTable<FrameworkElement, FooterLease>();

        /// <summary>
        /// Registered without metadata, so its default is null and a change runs no callback.
        /// </summary>
        public static readonly DependencyProperty WorkRangeSettingsProperty =
          DependencyProperty.Register("WorkRangeSettings", typeof(object),
            typeof(PropertiesPanel), null); 
        public object WorkRangeSettings
        {
            get { return (object)GetValue(WorkRangeSettingsProperty); }
            set { SetValue(WorkRangeSettingsProperty, value); } 
        }
        /// <summary>
        /// Returns null when DataContext is null, and throws InvalidCastException when DataContext
        /// holds an object of another type.
        /// </summary>
        public PropertiesPanelModel Model => (PropertiesPanelModel)DataContext;

        /// <summary>
        /// Null whenever there is no current context or it has no workspace controller.
        /// </summary>
        internal Relief.ReliefPolishingViewportDisplay PolishingDisplay =>
            InteractiveContext.Current?.WorkspaceController?.ReliefPolishingDisplay;

        public PropertiesPanel()
        {
            // Shares the context's model when one exists, so this control and the workspace see
            // the same pages. Otherwise a private model is created, and the Show... methods below
            // then return false because they require the context's model.
            DataContext = InteractiveContext.Current?.PropertyPanelManager as PropertiesPanelModel
                ?? new PropertiesPanelModel();
            Model.CanDeferPropertyPages = true;
            InitializeComponent();
            // Hooked before _OnLoaded, so on each load the host version is bumped before the
            // subscriptions and the queued refresh run.
            _InitializeApplyAll();
            Loaded += _OnLoaded;
            Unloaded += _OnUnloaded;
        }
        /// <summary>
        /// The model whose events this control currently listens to. It is kept apart from Model so
        /// the old model can still be unsubscribed after DataContext has changed.
        /// </summary>
        private PropertiesPanelModel? _SubscribedModel;
        /// <summary>
        /// The pending dispatcher refresh, if any. _QueueTabRefresh uses it to fold a burst of
        /// requests into one refresh.
        /// </summary>
        private System.Windows.Threading.DispatcherOperation? _PendingTabRefresh;
        /// <summary>
        /// Bumped on every load, unload and DataContext change. A PreparedHostEdit records the
        /// value, and it stops being current once the two differ.
        /// </summary>
        private long _ApplyAllHostVersion;
        /// <summary>
        /// Stays true across the await in _ApplyAll_Click, so a second click during a slow apply
        /// returns at once.
        /// </summary>
        private bool _ApplyingAll;
        /// <summary>
        /// True only between a left press that captured the mouse and the matching release or loss
        /// of capture.
        /// </summary>
        private bool _ApplyAllMousePressed;
        private FooterLease? _FooterLease;
        /// <summary>
        /// Weak references remember the tab the user last picked and the entity selected at that
        /// time, without keeping either alive once it is removed.
        /// </summary>
        private WeakReference<Entity>? _SelectedPageEntity;
        private WeakReference<PropertyPanel>? _SelectedPropertyPage;

        /// <summary>
        /// Any lifecycle change of the host makes in-flight Apply All snapshots stale. Unloading
        /// also forgets a press that was not yet released.
        /// </summary>
        private void _InitializeApplyAll()
        {
            Loaded += (_, _) => ++_ApplyAllHostVersion;
            Unloaded += (_, _) =>
            {
                ++_ApplyAllHostVersion;
                _ApplyAllMousePressed = false;
            };
            DataContextChanged += (_, _) => ++_ApplyAllHostVersion;
        }

        /// <summary>
        /// Apply All is driven from preview mouse events. Marking the left press handled keeps it
        /// from reaching the button's own handling, and mouse capture routes the release here even
        /// after the pointer has left the button.
        /// </summary>
        private void _ApplyAll_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;
            e.Handled = true;
            // If capture fails, the press is not remembered and the following release does
            // nothing.
            _ApplyAllMousePressed = ApplyAllButton.CaptureMouse();
        }

        private void _ApplyAll_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;
            e.Handled = true;
            // Applies only when the press started on the button and the release happens over it.
            // Releasing elsewhere cancels, as with a normal click.
            bool shouldApply = _ApplyAllMousePressed
                && ApplyAllButton.IsMouseOver;
            // Cleared before capture is released, because releasing capture raises
            // LostMouseCapture, which also clears it.
            _ApplyAllMousePressed = false;
            if (ApplyAllButton.IsMouseCaptured)
                ApplyAllButton.ReleaseMouseCapture();
            if (shouldApply)
                _ApplyAll_Click(sender, new RoutedEventArgs());
        }

        private void _ApplyAll_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Capture lost for any other reason, such as a focus or window switch, cancels the
            // pending click.
            _ApplyAllMousePressed = false;
        }

        private async void _ApplyAll_Click(object sender, RoutedEventArgs e)
        {
            // Re-entry guard. It is reset only in the finally block, after the awaited apply has
            // finished or failed.
            if (_ApplyingAll)
                return;
            _ApplyingAll = true;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // A failed capture means the selection, the pages or a page state cannot be
                // applied right now. The reason is shown and logged, and no edit is run.
                if (!TryCaptureApplyAll(out var captured, out var message))
                {
                    _ShowApplyAllMessage(message);
                    TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                        "UI.Properties.ApplyAllRejected",
                        message);
                    return;
                }
                // Disposing after the await removes the snapshot's event handlers, whether the
                // apply finishes or throws.
                using (captured)
                    await captured.ApplyAsync();
                // Clears any earlier error text once the apply has completed.
                _ShowApplyAllMessage(null);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is a quiet outcome: the message area is cleared, not filled.
                _ShowApplyAllMessage(null);
            }
            catch (TELVIBEX.Core.Auxiliary.SurfaceMappingException ex)
            {
                // The full exception text goes to the diagnostic record, while only a display form
                // of the message is shown.
                TELVIBEX.Resources.Localization.OperatorErrorText
                    .RecordDiagnostic(ex.ToString());
                _ShowApplyAllMessage(TELVIBEX.Resources.Localization
                    .OperatorErrorText.ForDisplay(ex.Message));
            }
            catch (TELVIBEX.Core.CylinderProjectionValidationException ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "Cylinder property Apply All rejected: {0}", ex);
                TELVIBEX.Resources.Localization.OperatorErrorText
                    .RecordDiagnostic(ex.ToString());
                // The exception's UserMessage is shown instead of its Message.
                _ShowApplyAllMessage(ex.UserMessage);
            }
            catch (Exception ex)
            {
                TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                    "UI.Properties.ApplyAllFailed", null, null, ex);
                // ArgumentException and InvalidOperationException get the conflict text as a
                // fallback. Other exception types pass null, leaving the wording to
                // OperatorErrorText.Format.
                string fallback = ex is ArgumentException
                    || ex is InvalidOperationException
                    ? Tr.T("PropertyApplyAll_Conflict") : null;
                // ReliefStockPreparationException messages are shown as they are. Every other
                // exception is formatted.
                _ShowApplyAllMessage(
                    ex is Interaction.Editors.Topology
                        .ReliefStockPreparationException
                    ? ex.Message
                    : TELVIBEX.Resources.Localization.OperatorErrorText.Format(
                        ex, fallback));
            }
            finally
            {
                _ApplyingAll = false;
                // Runs that take 500 ms or more, successful or not, are logged with their elapsed
                // time.
                if (stopwatch.ElapsedMilliseconds >= 500)
                    TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                        "UI.Properties.ApplyAllSlow", null,
                        new Dictionary<string, object?> {
                            ["elapsedMs"] = stopwatch.ElapsedMilliseconds
                        });
            }
        }

        private void _ShowApplyAllMessage(string message)
        {
            // Null or empty text collapses the error line. Any other text makes it visible.
            ApplyAllError.Text = message ?? "";
            ApplyAllError.Visibility = string.IsNullOrEmpty(message)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Snapshot of everything Apply All depends on, taken at construction: the host version,
        /// model, context, controller, selection revision and entities, body shapes, the chain of
        /// selected group children, and the page list. The constructor subscribes to change events
        /// that set _Changed, and IsCurrent compares the snapshot with live state. The snapshot
        /// must be disposed to drop those subscriptions.
        /// </summary>
        internal sealed class PreparedHostEdit : IDisposable
        {
            readonly PropertiesPanel _Host;
            readonly PropertiesPanelModel? _Model;
            readonly InteractiveContext? _Context;
            readonly WorkspaceController? _Controller;
            readonly SelectionManager? _Selection;
            readonly InteractiveEntity[] _Selected;
            readonly PropertyPanel?[] _Pages;
            readonly Body[] _Bodies;
            readonly Shape[] _Shapes;
            readonly TELVIBEX.Core.Shapes.Group2D[] _Groups;
            /// <summary>
            /// For each group, the selected child index, the child entry at that index (null when
            /// the index is out of range) and that entry's shape. IsCurrent uses them to detect a
            /// different pick or a swapped child.
            /// </summary>
            readonly int[] _GroupIndices;
            readonly TELVIBEX.Core.Shapes.Group2D.ChildEntry[] _GroupEntries;
            readonly TELVIBEX.Core.Shapes.Shape[] _GroupShapes;
            readonly long _HostVersion;
            readonly int _SelectionRevision;
            readonly TELVIBEX.Core.Topology.Model? _Owner;
            /// <summary>
            /// _Changed latches true on any watched event and is never reset, so a stale snapshot
            /// stays stale.
            /// </summary>
            bool _Changed, _Disposed;
            /// <summary>
            /// Empty until Capture succeeds.
            /// </summary>
            internal IReadOnlyList<PropertyPageApplyAllState> States =>
                _States ?? Array.Empty<PropertyPageApplyAllState>();
            PropertyPageApplyAllState[] _States;
            internal PreparedHostEdit(PropertiesPanel host)
            {
                _Host = host;
                _HostVersion = host._ApplyAllHostVersion;
                _Model = host.DataContext as PropertiesPanelModel;
                _Context = InteractiveContext.Current;
                _Controller = _Context?.WorkspaceController;
                _Owner = _Context?.Document;
                _Selection = _Controller?.Selection;
                // -1 when there is no selection manager. IsCurrent then fails anyway, because
                // _Selection is null.
                _SelectionRevision = _Selection?.SelectionRevision ?? -1;
                // ToArray copies the entities, so later selection changes do not alter the
                // snapshot.
                _Selected = _Selection?.SelectedEntities.ToArray()
                    ?? Array.Empty<InteractiveEntity>();
                _Pages = _Model?.PropertyPanels.Select(item => item.Panel).ToArray()
                    ?? Array.Empty<PropertyPanel?>();
                _Bodies = _Selected.OfType<Body>().ToArray();
                _Shapes = _Bodies.Select(body => body.Shape).ToArray();
                // Groups reachable from every selected body's shape, deduplicated across bodies so
                // that each group is watched and compared once.
                _Groups = _Bodies.SelectMany(body => SelectedGroups(body.Shape))
                    .Distinct().ToArray();
                _GroupIndices = _Groups.Select(group => group.SelectedChildIndex)
                    .ToArray();
                _GroupEntries = _Groups.Select(SelectedEntry).ToArray();
                var shapes = 
                    _GroupEntries.Select(entry => entry?.Shape).ToArray();
                // Holds null wherever a group had no valid selected entry.
                _GroupShapes = shapes!;
                // Watches list changes, three model properties, and property changes of the
                // context, controller, bodies and groups. Anything else is caught by the direct
                // comparisons in IsCurrent.
                if (_Model != null)
                {
                    _Model.PropertyPanels.CollectionChanged += Changed;
                    _Model.PropertyChanged += ModelChanged;
                }
                if (_Context != null)
                    _Context.PropertyChanged += Changed;
                if (_Controller != null)
                    _Controller.PropertyChanged += Changed;
                foreach (var body in _Bodies)
                    body.PropertyChanged += Changed;
                foreach (var group in _Groups)
                    group.PropertyChanged += Changed;
            }
            /// <summary>
            /// Returns null when SelectedChildIndex lies outside Children. For example, -1 (no
            /// pick) or 3 in a group with three children both give null.
            /// </summary>
            static TELVIBEX.Core.Shapes.Group2D.ChildEntry SelectedEntry(
                TELVIBEX.Core.Shapes.Group2D group)
            {
                if (group.SelectedChildIndex < 0
                    || group.SelectedChildIndex >= group.Children.Count)
                    return null;
                return group.Children[group.SelectedChildIndex];
            }
            void Changed(object sender, PropertyChangedEventArgs e) =>
                _Changed = true;
            void Changed(object sender, NotifyCollectionChangedEventArgs e) =>
                _Changed = true;
            void ModelChanged(object sender, PropertyChangedEventArgs e)
            {
                // Only these three model properties make the snapshot stale. Other model
                // notifications are ignored.
                if (e.PropertyName is "SelectedEntity" or "WorkspaceController"
                    or "IsInspectingLayer") _Changed = true;
            }
            /// <summary>
            /// Checks the cheap flags first, then the references of host, context, controller,
            /// model and selection, then the sequences of entities, shapes, group picks and pages,
            /// and last each captured page state. It is false for an empty selection, while a layer
            /// is being inspected, without a document, or once the host is unloaded.
            /// </summary>
            internal bool IsCurrent => !_Disposed && !_Changed
                && _Host.IsLoaded && _HostVersion == _Host._ApplyAllHostVersion
                && ReferenceEquals(_Host.DataContext, _Model)
                && _Owner != null && _Model != null
                && !_Model.IsInspectingLayer
                && _Selection != null && _Selected.Length > 0 
                && ReferenceEquals(InteractiveContext.Current, _Context)
                && ReferenceEquals(_Context.Document, _Owner)
                && ReferenceEquals(_Context.WorkspaceController, _Controller)
                && ReferenceEquals(_Context.PropertyPanelManager, _Model)
                && ReferenceEquals(_Controller.Selection, _Selection)
                && _Selection.SelectionRevision == _SelectionRevision
                && _Selection.SelectedEntities.SequenceEqual(_Selected)
                && _Bodies.Select(body => body.Shape).SequenceEqual(_Shapes)
                && _Bodies.All(body => ReferenceEquals(body.Model, _Owner))
                && _Groups.Select(group => group.SelectedChildIndex)
                    .SequenceEqual(_GroupIndices)
                && _Groups.Select(SelectedEntry)
                    .SequenceEqual(_GroupEntries)
                && _GroupEntries.Select(entry => entry?.Shape)
                    .SequenceEqual(_GroupShapes)
                && _Model.PropertyPanels.Select(item => item.Panel)
                    .SequenceEqual(_Pages)
                && (_States == null || _States.All(state => state.IsCurrent));
            /// <summary>
            /// Walks down the chain of selected children. A MatrixArrayShape is replaced by its
            /// source shape, each Group2D is yielded, and the walk moves on to the shape of its
            /// selected child. It stops at a shape that is not a group, at an invalid index, at a
            /// group already seen (a cycle) or after 128 steps. For example, array → group A (child
            /// 1 is group B) → B (child 0 is a plain shape) yields A, then B.
            /// </summary>
            static IEnumerable<TELVIBEX.Core.Shapes.Group2D> SelectedGroups(
                TELVIBEX.Core.Shapes.Shape shape)
            {
                var seen = new HashSet<TELVIBEX.Core.Shapes.Group2D>();
                var current = shape;
                for (int depth = 0; depth < 128 && current != null; depth++)
                {
                    if (current is TELVIBEX.Core.Shapes.MatrixArrayShape array)
                        current = array.SourceShape;
                    if (current is not TELVIBEX.Core.Shapes.Group2D group
                        || !seen.Add(group))
                        break;
                    yield return group;
                    int selected = group.SelectedChildIndex;
                    current = selected >= 0 && selected < group.Children.Count
                        ? group.Children[selected]?.Shape : null;
                }
            }
            /// <summary>
            /// Builds one PropertyPageApplyAllState per page and checks that together they cover
            /// each page once. It returns false with a reason otherwise, and _States is set only
            /// after every page has passed.
            /// </summary>
            internal bool Capture(out string message)
            {
                // Preset so that each early false return from the first check reports the stale
                // text.
                message = Tr.T("PropertyApplyAll_Stale");
                // Requires a current snapshot, at least one page, no null page, and no page listed
                // twice by reference.
                if (!IsCurrent || _Pages.Length == 0
                    || _Pages.Any(page => page == null)
                    || _Pages.Distinct(ReferenceEqualityComparer.Instance).Count()
                        != _Pages.Length)
                    return false;
                // Each selected body whose shape is a matrix or ring array must have exactly one
                // ObjectArrayPropertyPanel whose Instance is that body. Zero or two such pages
                // reject the whole apply.
                if (_Bodies.Where(body => body.Shape is
                    TELVIBEX.Core.Shapes.MatrixArrayShape or
                    TELVIBEX.Core.Shapes.RingArrayShape).Any(body =>
                    _Pages.Count(page => page is ObjectArrayPropertyPanel
                        && ReferenceEquals(page.Instance, body)) != 1))
                {
                    message = Tr.T("PropertyApplyAll_UnsupportedProxy");
                    return false;
                }
                var states = new List<PropertyPageApplyAllState>();
                // A set keyed by reference, holding every object already claimed by some page's
                // state. It is shared across pages, so two states covering the same object are
                // caught.
                var covered = new HashSet<object>(
                    ReferenceEqualityComparer.Instance);
                foreach (var page in _Pages)
                {
                    // A disabled page whose Instance is the OriginalShape of a selected
                    // OffsetShape gets PropertyPageApplyAllState.Clean with a recheck delegate.
                    // The delegate confirms later that the page is still disabled and still shows
                    // that same original shape.
                    var context = (!page.IsEnabled && page.Instance is
                        TELVIBEX.Core.Shapes.Shape original
                        ? _Shapes.OfType<OffsetShape>().FirstOrDefault(
                            value => ReferenceEquals(value.OriginalShape,
                                original))
                        : null);
                    var state = context == null
                        ? PropertyPageApplyAllState.Capture(
                            page, _Owner)
                        : PropertyPageApplyAllState.Clean(
                            page, _Owner, () => !page.IsEnabled
                                && ReferenceEquals(
                                    context.OriginalShape,
                                    page.Instance));
                    // A single blocked page stops the whole capture and reports that page's
                    // message.
                    if (state.Kind == PropertyPageApplyAllKind.Blocked)
                    {
                        message = state.Message;
                        return false;
                    }
                    // Each state must belong to this page and to this document, must list its page
                    // among the covered objects, and may not cover null or anything another state
                    // already covered.
                    if (!ReferenceEquals(state.Page, page)
                        || !ReferenceEquals(
                            state.Edit.Owner, _Owner)
                        || !state.Covered.Contains(page)
                        || state.Covered.Any(item => item == null
                            || !covered.Add(item)))
                    {
                        message = Tr.T("PropertyApplyAll_Coverage");
                        return false;
                    }
                    states.Add(state);
                }
                // Stored before the final check, so IsCurrent also asks each new state whether it
                // is still current. Events raised while the states were being built are caught
                // here too.
                _States = states.ToArray();
                if (!IsCurrent)
                    return false;
                message = null;
                return true;
            }
            PreparedPropertyPageEdit[] CapturedEdits()
            {
                // Throws rather than returning an empty array, so neither apply path starts from a
                // stale snapshot or one that was never captured.
                if (_States == null || !IsCurrent)
                    throw new InvalidOperationException(
                        "The inspector capture is stale.");
                return _States.Select(state => state.Edit).ToArray();
            }
            /// <summary>
            /// IsCurrent is passed as a delegate, not as a value, so it is evaluated each time the
            /// callee invokes it rather than once here.
            /// </summary>
            internal bool Apply() =>
                PreparedPropertyPageEdit.Apply(
                    CapturedEdits(), () => IsCurrent, null);
            internal Task<bool> ApplyAsync() =>
                PreparedPropertyPageEdit.ApplyAsync(
                    CapturedEdits(), () => IsCurrent);
            public void Dispose()
            {
                // Repeated calls do nothing. Setting _Disposed also makes IsCurrent false from
                // here on.
                if (_Disposed)
                    return;
                _Disposed = true;
                if (_Model != null)
                {
                    _Model.PropertyPanels.CollectionChanged -= Changed;
                    _Model.PropertyChanged -= ModelChanged;
                }
                if (_Context != null)
                    _Context.PropertyChanged -= Changed;
                if (_Controller != null)
                    _Controller.PropertyChanged -= Changed;
                foreach (var body in _Bodies)
                    body.PropertyChanged -= Changed;
                foreach (var group in _Groups)
                    group.PropertyChanged -= Changed;
            }
        }

        /// <summary>
        /// Hands out the snapshot only when Capture succeeds, and the caller then owns it and must
        /// dispose it. When Capture returns false or throws, the finally block disposes it, so no
        /// event handlers stay attached.
        /// </summary>
        internal bool TryCaptureApplyAll(out PreparedHostEdit? captured,
            out string? message)
        {
            captured = null;
            message = null;
            var prepared = new PreparedHostEdit(this);
            try
            {
                if (!prepared.Capture(out message))
                    return false;
                captured = prepared;
                return true;
            }
            finally
            {
                if (captured == null)
                    prepared.Dispose();
            }
        }
        private void _PropertyTabs_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            // SelectionChanged also bubbles up from selectors nested inside the pages. Only the
            // tab control's own event is handled.
            if (e.OriginalSource != PropertyTabs)
                return;
            // While the model rebuilds its panel list, the tab selection is transient. The footer
            // is released and the real choice is left to the queued refresh.
            if (Model?.IsChangingPropertyPanels == true)
            {
                _ReleasePageFooter();
                _QueueTabRefresh();
                return;
            }
            // Only a loaded, uncollapsed page other than the shape stack page is remembered as the
            // user's tab, paired with the entity selected at that time.
            if (IsLoaded && PropertyTabs.SelectedItem is
                PropertiesPanelModel.PropertyPanelItem selectedItem
                && selectedItem.Panel is { } selectedPage
                && !selectedPage.IsCollapsed
                && selectedPage.Header != Strings.PropPanel_ShapeStack)
            {
                _SelectedPropertyPage = new WeakReference<PropertyPanel>(selectedPage);
                _SelectedPageEntity = Model.SelectedEntity == null
                    ? null : new WeakReference<Entity>(Model.SelectedEntity);
            }
            _RefreshPageFooter();
        }

        private void _FooterModel_PropertyChanged(object sender,
            PropertyChangedEventArgs e)
        {
            // A change of layer inspection redoes both the footer and the tab choice.
            if (e.PropertyName == nameof(PropertiesPanelModel.IsInspectingLayer))
            {
                _RefreshPageFooter();
                _QueueTabRefresh();
                return;
            }
            if (e.PropertyName != nameof(PropertiesPanelModel.SelectedEntity))
                return;
            // On a new selected entity, the footer is released only if the lease was taken for a
            // different entity. The tab refresh is queued either way.
            if (_FooterLease != null && !ReferenceEquals(
                _FooterLease.SelectedEntity, Model.SelectedEntity))
                _ReleasePageFooter();
            _QueueTabRefresh();
        }

        internal void ReleasePageFooter(PropertyPanel page)
        {
            // A page may hand back the footer when it is the lease's page or its enclosing inner
            // page. Requests from other pages are ignored.
            if (_FooterLease?.Contains(page) == true)
                _ReleasePageFooter();
        }

        private void _ReleasePageFooter()
        {
            _FooterLease?.Release();
        }

        private void _FooterActions_SizeChanged(object sender,
            SizeChangedEventArgs e)
        {
            if (e.WidthChanged)
                _UpdateFooterPlacement();
        }

        private void _UpdateFooterPlacement()
        {
            if (FooterActions == null || PageFooterHost == null)
                return;
            // True only when the host holds a Button and the actions are at least 224 wide. For
            // example, a width of 230 with a Button gives true, and 200 gives false.
            bool twoByThree = PageFooterHost.Child is Button
                && FooterActions.ActualWidth >= 224;
            // Tag is written only on a real change, so unchanged layouts raise no property change.
            if (!Equals(PageFooterHost.Tag, twoByThree))
                PageFooterHost.Tag = twoByThree;
        }

        /// <summary>
        /// Decides whether the selected tab's footer row should be hosted. The lease is released,
        /// in this order, when the model is rebuilding, when the object panel is hidden, when the
        /// page no longer fits the selection, and when the page fails to initialise. A lease
        /// already on this page is kept. Otherwise the old lease is released and a new one takes
        /// the page's active footer, or the first marked footer found in its logical tree.
        /// </summary>
        private void _RefreshPageFooter()
        {
            if (PageFooterHost == null || !IsLoaded)
                return;
            if (Model.IsChangingPropertyPanels)
            {
                _ReleasePageFooter();
                _QueueTabRefresh();
                return;
            }
            if (!Model.ShowObjectPanel)
            {
                _ReleasePageFooter();
                return;
            }
            var page = (PropertyTabs.SelectedItem
                is PropertiesPanelModel.PropertyPanelItem item)
                ? item.Panel : null;
            // The page still counts as selected when it is visible, still listed, and shows one of
            // three things: the selected entity itself, a shape whose Body is that entity, or a
            // relief settings component owned by it with ProcessModeIndex 0.
            bool stillSelected = page != null
                && !page.IsCollapsed
                && page.Visibility == Visibility.Visible
                && Model.PropertyPanels.Any(entry => ReferenceEquals(
                    entry.Panel, page))
                && (ReferenceEquals(page.Instance, Model.SelectedEntity)
                    || (page.Instance is TELVIBEX.Core.Shapes.Shape proxy
                        && ReferenceEquals(proxy.Body, Model.SelectedEntity))
                    || (page.Instance is
                        TELVIBEX.Core.Relief.ReliefSettingsComponent profile
                        && profile.ProcessModeIndex == 0
                        && ReferenceEquals(profile.Owner,
                            Model.SelectedEntity)));
            if (!stillSelected)
            {
                _ReleasePageFooter();
                return;
            }
            if (!page!.EnsureInitialized())
            {
                _ReleasePageFooter();
                return;
            }
            // The same page is already hosted, so the row is not detached and reattached.
            if (_FooterLease?.Page == page)
                return;
            _ReleasePageFooter();
            // Prefers the row the page already reports as active, so a page hosted again keeps the
            // same footer.
            var row = page.ActivePaneFooter ?? FindFooter(page);
            if (row == null)
                return;
            // A row still owned by another lease, possibly of another PropertiesPanel, is released
            // first. If the owner entry survives because that release was deferred during a move,
            // a later queued refresh tries again.
            if (FooterOwners.TryGetValue(row, out var outerLease))
            {
                outerLease.Release();
            }
            if (FooterOwners.TryGetValue(row, out _))
            {
                _QueueTabRefresh();
                return;
            }
            // A row is hosted only if its logical parent is a Panel, because only such a parent
            // lets the row be put back at its index later.
            if (row.Parent is not Panel parent)
                return;
            _FooterLease = new FooterLease(this, page, row, parent);
            _FooterLease.Attach();
        }

        /// <summary>
        /// Depth-first search of the logical tree that checks the node itself before its children.
        /// It returns the first element marked as a pane footer, or null.
        /// </summary>
        private static FrameworkElement? FindFooter(DependencyObject node)
        {
            if (node is FrameworkElement element
                && PropertyPanel.GetIsPaneFooter(element))
                return element;
            foreach (var child in System.Windows.LogicalTreeHelper
                .GetChildren(node).OfType<DependencyObject>())
            {
                var footer = FindFooter(child);
                if (footer != null)
                    return footer;
            }
            return null;
        }

        private void _LayerInspectorChanged(object sender,
            DependencyPropertyChangedEventArgs e)
        {
            // On each change this handler is hooked to, a LayerIoEditor data context gets a new
            // LayerIoPanel as content, and any other value clears the content.
            var host = (ContentControl)sender;
            host.Content = (host.DataContext as LayerIoEditor) is
                LayerIoEditor editor ? new LayerIoPanel(editor) : null;
        }

        /// <summary>
        /// Moves one footer row out of its page into the host's PageFooterHost and later restores
        /// it. Away from its old parent, the row would lose inherited values, so those values are
        /// bound to that parent, and the host's IsEnabled and hit testing follow it too. Release
        /// can be triggered by events raised during a move, so the physical return waits until the
        /// move has finished.
        /// </summary>
        private sealed class FooterLease
        {
            readonly PropertiesPanel _Host;
            readonly FrameworkElement _Row;
            readonly Panel _Parent;
            /// <summary>
            /// The row's original position in its parent, used when it is reinserted.
            /// </summary>
            readonly int _Index;
            /// <summary>
            /// Properties that were inherited before the move and are bound now. Only these are
            /// cleared on return, so values set on the row in other ways are left alone.
            /// </summary>
            readonly List<DependencyProperty> _Pinned = new();
            /// <summary>
            /// The nearest PropertyPanel above the row's parent in the logical tree. It may be Page
            /// itself, a page nested inside it, or null.
            /// </summary>
            readonly PropertyPanel _InnerPage;
            /// <summary>
            /// _Moving is true while a MoveRow action runs, and it makes Release defer
            /// CompleteReturn.
            /// </summary>
            bool _Released, _Moving;
            internal PropertyPanel Page { get; }
            internal Entity SelectedEntity { get; }
            static readonly DependencyProperty[] InheritedProperties =
            {
                FrameworkElement.DataContextProperty,
                FrameworkElement.LanguageProperty,
                FrameworkElement.FlowDirectionProperty,
                TextElement.FontFamilyProperty,
                TextElement.FontSizeProperty,
                TextElement.FontStyleProperty,
                TextElement.FontWeightProperty,
                TextElement.FontStretchProperty,
                TextElement.ForegroundProperty
            };

            internal FooterLease(PropertiesPanel host, PropertyPanel page,
                FrameworkElement row, Panel parent)
            {
                _Host = host;
                Page = page;
                _Row = row;
                _Parent = parent;
                _Index = parent.Children.IndexOf(row);
                SelectedEntity = host.Model.SelectedEntity;
                // Walks up from the parent and stops at the first PropertyPanel. _InnerPage stays
                // null if there is none.
                for (DependencyObject node = parent;
                    node != null; node = LogicalTreeHelper.GetParent(node))
                {
                    if (node is PropertyPanel nested)
                    {
                        _InnerPage = nested;
                        break;
                    }
                }
            }

            internal bool Contains(PropertyPanel page) =>
                ReferenceEquals(Page, page)
                    || ReferenceEquals(_InnerPage, page);

            /// <summary>
            /// Registers ownership first so that a competing lease sees it, marks the pages, then
            /// pins, detaches, binds and places the row into the host. After each step that can
            /// raise events, ContinueHosting checks again and releases the lease if the host has
            /// moved on. Any exception releases the lease and is rethrown.
            /// </summary>
            internal void Attach()
            {
                try
                {
                    FooterOwners.Add(_Row, this);
                    SetPage(Page);
                    if (_InnerPage is not null
                        && !ReferenceEquals(_InnerPage, Page))
                        SetPage(_InnerPage);
                    Page.FooterAvailabilityChanged += AvailabilityChanged;
                    foreach (var property in InheritedProperties)
                    {
                        // Only values that came from inheritance are pinned. Local and style
                        // values stay with the row wherever it is placed.
                        if (DependencyPropertyHelper.GetValueSource(_Row, property)
                            .BaseValueSource == BaseValueSource.Inherited)
                        {
                            _Pinned.Add(property);
                            BindingOperations.SetBinding(_Row, property,
                                new Binding { Source = _Parent, Path = new PropertyPath(property) });
                            if (!ContinueHosting()) return;
                        }
                    }
                    // The row must leave its old parent before it can become the child of
                    // PageFooterHost, since an element has only one logical parent.
                    MoveRow(() => _Parent.Children.Remove(_Row));
                    if (!ContinueHosting()) return;
                    // The host's IsEnabled and IsHitTestVisible follow the old parent, so
                    // disabling the page also disables its moved footer.
                    _Host.PageFooterHost.SetBinding(IsEnabledProperty,
                        new Binding(nameof(IsEnabled)) { Source = _Parent });
                    if (!ContinueHosting()) return;
                    _Host.PageFooterHost.SetBinding(IsHitTestVisibleProperty,
                        new Binding(nameof(IsHitTestVisible)) { Source = _Parent });
                    if (!ContinueHosting()) return;
                    MoveRow(() => _Host.PageFooterHost.Child = _Row);
                    if (!ContinueHosting()) return;
                    _Host.PageFooterHost.Visibility = Visibility.Visible;
                    // Placement is recomputed now that the host holds the row.
                    if (ContinueHosting()) _Host._UpdateFooterPlacement();
                }
                catch
                {
                    Release();
                    throw;
                }
            }

            void SetPage(PropertyPanel page)
            {
                page.ActivePaneFooter = _Row;
                page.ActiveFooterHost = _Host;
            }

            void ClearPage(PropertyPanel page)
            {
                // Clears the marks only if the page still points at this host and this row, so the
                // marks of a newer lease are not wiped. A null page is skipped.
                if (page is not null
                    && ReferenceEquals(page.ActiveFooterHost, _Host)
                    && ReferenceEquals(page.ActivePaneFooter, _Row))
                {
                    page.ActivePaneFooter = null;
                    page.ActiveFooterHost = null;
                }
            }

            void AvailabilityChanged(object sender, EventArgs e)
            {
                // A collapsed or hidden page gives the row back, and a queued refresh picks a tab
                // again.
                if (Page.IsCollapsed || Page.Visibility != Visibility.Visible)
                {
                    Release();
                    _Host._QueueTabRefresh();
                }
            }

            bool ContinueHosting()
            {
                // Hosting goes on only while this lease is unreleased and is the host's current
                // lease. The page must be uncollapsed, visible and still listed, the object panel
                // shown, the same entity selected, and the row still owned by this lease.
                // Otherwise the lease is released.
                if (!_Released
                    && ReferenceEquals(_Host._FooterLease, this)
                    && !Page.IsCollapsed
                    && Page.Visibility == Visibility.Visible
                    && _Host.Model.ShowObjectPanel
                    && ReferenceEquals(_Host.Model.SelectedEntity, SelectedEntity)
                    && _Host.Model.PropertyPanels.Any(entry =>
                        ReferenceEquals(entry.Panel, Page))
                    && FooterOwners.TryGetValue(_Row, out var outer)
                    && ReferenceEquals(outer, this))
                    return true;
                Release();
                return false;
            }

            void MoveRow(Action move)
            {
                // If Release is called from events raised during the move, the deferred return
                // runs in finally, once the row is no longer being moved.
                _Moving = true;
                try
                {
                    move();
                }
                finally
                {
                    _Moving = false;
                    if (_Released)
                        CompleteReturn();
                }
            }

            internal void Release()
            {
                // Repeated calls do nothing. Handlers, the host's reference and the page marks are
                // cleared at once, and the physical return waits if a move is in progress.
                if (_Released)
                    return;
                _Released = true;
                Page.FooterAvailabilityChanged -= AvailabilityChanged;
                if (ReferenceEquals(_Host._FooterLease, this))
                    _Host._FooterLease = null;
                ClearPage(Page);
                ClearPage(_InnerPage);
                if (!_Moving)
                    CompleteReturn();
            }

            /// <summary>
            /// Acts only if this lease still owns the row in FooterOwners. It empties the host if
            /// the host still holds the row, and hides and unbinds the host only when no newer
            /// lease took over. It then reinserts the row, clears the pinned bindings and drops the
            /// owner entry.
            /// </summary>
            void CompleteReturn()
            {
                if (!FooterOwners.TryGetValue(_Row, out var owner)
                    || !ReferenceEquals(owner, this))
                    return;
                if (ReferenceEquals(_Host.PageFooterHost.Child, _Row))
                    _Host.PageFooterHost.Child = null;
                if (_Host._FooterLease == null)
                {
                    _Host.PageFooterHost.Visibility = Visibility.Collapsed;
                    BindingOperations.ClearBinding(_Host.PageFooterHost,
                        IsEnabledProperty);
                    BindingOperations.ClearBinding(_Host.PageFooterHost,
                        IsHitTestVisibleProperty);
                    _Host._UpdateFooterPlacement();
                }
                // Reinserted only if the row has no logical parent, so a row already placed
                // elsewhere stays there. The index is clamped: an old index of 5 in a parent that
                // now has 3 children gives position 3.
                if (System.Windows.LogicalTreeHelper.GetParent(_Row) == null)
                    _Parent.Children.Insert(
                        Math.Min(_Index, _Parent.Children.Count), _Row);
                foreach (var property in _Pinned)
                    _Row.ClearValue(property);
                _Pinned.Clear();
                FooterOwners.Remove(_Row);
            }
        }
        private void _OnLoaded(object sender, RoutedEventArgs e)
        {
            // Resubscribes only when the model differs from the subscribed one, so repeated Loaded
            // events add no duplicate handlers.
            if (!ReferenceEquals(_SubscribedModel, Model))
            {
                if (_SubscribedModel != null)
                {
                    _SubscribedModel.PropertyPanels.CollectionChanged -=
                        _PropertyPanels_CollectionChanged;
                    _SubscribedModel.PropertyChanged -= _FooterModel_PropertyChanged;
                }
                _SubscribedModel = Model;
                _SubscribedModel.PropertyPanels.CollectionChanged +=
                    _PropertyPanels_CollectionChanged;
                _SubscribedModel.PropertyChanged += _FooterModel_PropertyChanged;
            }
            _QueueTabRefresh();
        }

        private void _OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Gives the row back, drops the pending refresh and unsubscribes. The next Loaded
            // subscribes again.
            _ReleasePageFooter();
            _PendingTabRefresh?.Abort();
            _PendingTabRefresh = null;
            if (_SubscribedModel != null)
            {
                _SubscribedModel.PropertyPanels.CollectionChanged -=
                    _PropertyPanels_CollectionChanged;
                _SubscribedModel.PropertyChanged -= _FooterModel_PropertyChanged;
                _SubscribedModel = null;
            }
        }

        private void _PropertyPanels_CollectionChanged(object sender,
            NotifyCollectionChangedEventArgs e)
        {
            // If the hosted page has left the list, its row is returned before the refresh.
            if (_FooterLease != null && !Model.PropertyPanels.Any(item =>
                ReferenceEquals(item.Panel, _FooterLease.Page)))
                _ReleasePageFooter();
            _QueueTabRefresh();
        }

        private void _QueueTabRefresh()
        {
            // While a refresh is still pending, further requests are dropped. The refresh runs at
            // Loaded priority, after pending data binding and render work.
            if (_PendingTabRefresh is { Status: System.Windows.Threading.DispatcherOperationStatus.Pending })
                return;
            _PendingTabRefresh = Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded, () =>
                {
                    // Cleared before the work runs, so a refresh requested from inside it can be
                    // queued again.
                    _PendingTabRefresh = null;
                    SelectAvailablePropertyPage();
                });
        }

        internal void SelectAvailablePropertyPage()
        {
            // Picks the tab first, so the footer sync sees the final selection.
            _SelectAvailablePropertyPage();
            _RefreshPageFooter();
        }

        /// <summary>选中对象的刻印参数。</summary>
        public bool ShowMarkingParameters() => _ShowMarkingParameters(false);
        /// <summary>
        /// Relief-only variant. It refuses while relief editing has focus, and it accepts the
        /// object engraving page only for a body whose shape is a ReliefSliceShape.
        /// </summary>
        public bool ShowReliefMarkingParameters() => _ShowMarkingParameters(true);

        /// <summary>
        /// Works only with the context's shared model and not while the default panel is shown. It
        /// picks the first relief engraving page, or the object engraving page where allowed,
        /// initialises it, switches it to general parameters, selects its tab and remembers it as
        /// the user's choice.
        /// </summary>
        private bool _ShowMarkingParameters(bool reliefOnly)
        {
            if (Model == null || !ReferenceEquals(Model,
                InteractiveContext.Current?.PropertyPanelManager))
                return false;
            // && binds tighter than ||, so relief editing focus blocks only the relief-only call.
            if (Model.ShowDefaultPanel || reliefOnly
                && Model.HasReliefEditingFocus) return false;
            bool canShowVectorPage = !reliefOnly || Model.SelectedEntity
                is Body { Shape: TELVIBEX.Core.Shapes.ReliefSliceShape };
            // With no match, FirstOrDefault gives the default item, and its null Panel is rejected
            // by the check that follows.
            var item = Model.PropertyPanels.FirstOrDefault(
                item => item.Panel is Interaction.Editors.Topology
                    .ReliefModelEngravingPropertyPanel
                    || (canShowVectorPage && item.Panel is Interaction.Editors
                        .Shapes.ObjectEngravingPropertyPanel));
            var panel = item.Panel;
            if (panel == null || !panel.EnsureInitialized())
                return false;
            Model.InspectSelectedObjects();
            if (panel is Interaction.Editors.Shapes
                .ObjectEngravingPropertyPanel page)
                page.SelectGeneralParameters();
            if (panel is Interaction.Editors.Topology
                .ReliefModelEngravingPropertyPanel reliefPage)
                reliefPage.SelectGeneralParameters();
            PropertyTabs.SelectedItem = item;
            _SelectedPropertyPage = new WeakReference<PropertyPanel>(panel);
            _SelectedPageEntity = Model.SelectedEntity == null
                ? null : new WeakReference<Entity>(Model.SelectedEntity);
            _RefreshPageFooter();
            return true;
        }

        public bool ShowReliefSettings()
        {
            if (Model == null || !ReferenceEquals(Model,
                InteractiveContext.Current?.PropertyPanelManager))
                return false;
            // Returns true without switching tabs while relief editing has focus.
            if (Model.HasReliefEditingFocus)
                return true;
            if (Model.ShowDefaultPanel)
                return false;
            var item = Model.PropertyPanels.FirstOrDefault(
                item => item.Panel is
                    TELVIBEX.Interaction.Editors.Topology.ReliefSettingsPropertyPanel);
            if (item.Panel is not
                TELVIBEX.Interaction.Editors.Topology.ReliefSettingsPropertyPanel page
                || !page.EnsureInitialized())
                return false;
            Model.InspectSelectedObjects();
            PropertyTabs.SelectedItem = item;
            _SelectedPropertyPage = new WeakReference<PropertyPanel>(page);
            _SelectedPageEntity = Model.SelectedEntity == null
                ? null : new WeakReference<Entity>(Model.SelectedEntity);
            _RefreshPageFooter();
            return true;
        }

        public bool ShowObject25DParameters()
        {
            if (Model == null
                || !ReferenceEquals(Model,
                    InteractiveContext.Current?.PropertyPanelManager))
                return false;
            var item = Model.PropertyPanels.FirstOrDefault(
                item => item.Panel is ObjectEngravingPropertyPanel);
            // Fails unless the object engraving page exists, initialises and accepts the switch to
            // its 2.5D section.
            if (item.Panel is not ObjectEngravingPropertyPanel page
                || !page.EnsureInitialized()
                || !page.Select25DParameters())
                return false;
            Model.InspectSelectedObjects();
            PropertyTabs.SelectedItem = item;
            _SelectedPageEntity = Model.SelectedEntity == null
                ? null : new WeakReference<Entity>(Model.SelectedEntity);
            _RefreshPageFooter();
            return true;
        }

        /// <summary>
        /// Chooses the tab in this order: the remembered page for the same entity,
        /// BodyPropertyPanel for a 3D model body, relief settings while relief editing is active,
        /// the first page in the sorting key band below, a mode-dependent page, and finally the
        /// first available page.
        /// </summary>
        private void _SelectAvailablePropertyPage()
        {
            if (PropertyTabs == null || Model == null)
                return;
            // True when the selection is a body with a ReliefSliceShape, a processing plan page
            // exists, and no visible, uncollapsed page has a SortingKey of 524288 or more. It
            // limits the tabs to relief pages and is also exposed through PropertyTabs.Tag.
            bool sliceRelief = Model.SelectedEntity is Body
                {
                    Shape: TELVIBEX.Core.Shapes.ReliefSliceShape
                } && Model.PropertyPanels.Any(item =>
                item.Panel is TELVIBEX.Interaction.Editors.Topology
                    .ReliefProcessingPlanPropertyPanel)
                && !Model.PropertyPanels.Any(item => item.SortingKey
                    >= 524288
                    && item.Panel is { IsCollapsed: false, Visibility:
                        Visibility.Visible });
            PropertyTabs.Tag = sliceRelief;
            // A tab is available when it has an uncollapsed panel that is not the shape stack page
            // and, in the sliceRelief case, when it is a relief page.
            var availableItems = Model.PropertyPanels.Where(item =>
                    (!sliceRelief || item.IsReliefPage)
                    && item.Panel != null
                    && !item.Panel.IsCollapsed
                    && item.Panel.Header != Strings.PropPanel_ShapeStack)
                .ToArray();
            // With nothing available, the remembered choice is dropped as well, so a stale page is
            // not restored later.
            if (availableItems.Length == 0)
            {
                _SelectedPageEntity = null;
                _SelectedPropertyPage = null;
                PropertyTabs.SelectedItem = null;
                return;
            }
            Entity lastEntity = null;
            _SelectedPageEntity?.TryGetTarget(out lastEntity);
            PropertyPanel selectedPage = null;
            _SelectedPropertyPage?.TryGetTarget(out selectedPage);
            var selectedCachedItem = availableItems
                .FirstOrDefault(item => ReferenceEquals(item.Panel, selectedPage));
            // The remembered page wins only while the same entity is still selected and that page
            // is still available.
            if (ReferenceEquals(lastEntity, Model.SelectedEntity)
                && selectedCachedItem.Panel != null)
            {
                PropertyTabs.SelectedItem = selectedCachedItem;
                return;
            }
            var preferredItem = Model.SelectedEntity is Body body
                && Interaction.Visual.VisualShape.Is3DModelShape(body.Shape)
                ? availableItems.FirstOrDefault(item => item.Panel
                    is TELVIBEX.Interaction.Editors.Topology.BodyPropertyPanel)
                : default;
            var item = preferredItem;
            if (item.Panel == null && Model.WorkspaceController
                ?.IsReliefEditingActive == true)
                item = availableItems.FirstOrDefault(item => item.Panel
                    is TELVIBEX.Interaction.Editors.Topology.ReliefSettingsPropertyPanel);
            // Next comes the first available page whose SortingKey is at least 131072 and below
            // 262144, excluding the three-D parameters page. For example, keys 131072 and 200000
            // qualify, and 262144 does not.
            if (item.Panel == null)
                item = availableItems.FirstOrDefault(item =>
                    item.SortingKey >= 131072
                    && item.SortingKey < 262144
                    && item.Panel is not TELVIBEX.Interaction.Editors.Shapes
                        .ObjectThreeDParametersPropertyPanel);
            // In normal 3D mode the three-D parameters page is tried; otherwise the relief
            // settings page is tried.
            if (item.Panel == null)
                item = Model.WorkspaceController?.IsNormalThreeDModeActive == true
                    ? availableItems.FirstOrDefault(item => item.Panel
                        is TELVIBEX.Interaction.Editors.Shapes
                            .ObjectThreeDParametersPropertyPanel)
                    : availableItems.FirstOrDefault(item => item.Panel
                        is TELVIBEX.Interaction.Editors.Topology
                            .ReliefSettingsPropertyPanel);
            if (item.Panel == null)
                item = availableItems[0];
            PropertyTabs.SelectedItem = item;
            // The automatic choice is also remembered, so the next refresh for the same entity
            // keeps it.
            _SelectedPropertyPage = new WeakReference<PropertyPanel>(item.Panel);
            _SelectedPageEntity = Model.SelectedEntity == null
                ? null : new WeakReference<Entity>(Model.SelectedEntity);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Keys typed into text boxes are left to them. Other keys go to the model, and its
            // result decides whether the event is marked handled.
            if (e.OriginalSource is TextBoxBase)
                return;
            e.Handled = Model.KeyDown(e);
        }
    }
}
