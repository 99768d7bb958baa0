/*
 * Hosts a viewport panel with 2D rulers, a ruler corner, a machine-direction legend and a 3D
 * height overlay, and decides when the workspace controller's renderer runs. Most lifecycle
 * changes, such as Loaded, Unloaded, visibility, SetRenderingVisible, SetController and the end of
 * a dock transition, go through _UpdateRenderingState. It resumes rendering and connects the panel
 * model when the view is requested, loaded and visible; otherwise it pauses, detaches and
 * suspends. _UpdateRulerVisibility recomputes ruler visibility from the ruler controller, the
 * workspace and the same rendering conditions, and a change reruns the native layout through the
 * coalesced RefreshViewportLayout. A polling timer waits for the first render window and then
 * redraws once.
 */
using AvalonDock.Layout;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Common.Interop;
using TELVIBEX.Core;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Interaction logic for ViewportView.xaml
    /// </summary>
    public sealed partial class ViewportView : System.Windows.Controls.UserControl, IDisposable
    {
        /// <summary>
        /// Static and shared by all views; AddValueChanged attaches to one MainWindow instance, so
        /// every added handler must be removed again in _DetachModeOwner to let the window drop
        /// this view.
        /// </summary>
        static DependencyPropertyDescriptor _ExtensionAxis25DActiveDescriptor
            = DependencyPropertyDescriptor.FromProperty(
                MainWindow.IsExtensionAxis25DActiveProperty,
                typeof(MainWindow));

        /// <summary>
        /// Workspace controller whose renderer this view resumes and suspends; separate from
        /// _RulerController, which is the panel model's viewport controller.
        /// </summary>
        WorkspaceController _Controller;
        ViewportController _RulerController;
        /// <summary>
        /// Keeps attach and detach paired, since Loaded and Unloaded can each fire more than once.
        /// </summary>
        bool _RulerEventsAttached;
        /// <summary>
        /// Together with the next flag, these collapse repeated RefreshViewportLayout calls into
        /// one dispatcher callback.
        /// </summary>
        bool _ViewportLayoutRefreshPending;
        bool _ViewportEditorRefreshPending;
        DispatcherTimer _InitialRenderTimer;
        FrameworkElement _MachineDirectionLegend;
        MainWindow _ModeOwner;
        bool _IsDisposed;
        bool _IsLoadedForRendering;
        /// <summary>
        /// Rendering counts as requested until SetRenderingVisible(false) is called.
        /// </summary>
        bool _RenderingVisibilityRequested = true;
        string _LastRenderingFailure;
        /// <summary>
        /// Nesting depth of Begin/EndDockLayoutTransition; while it is above zero, or a completion
        /// is still queued, _UpdateRenderingState treats the dock layout as in transition.
        /// </summary>
        int _DockLayoutTransitionDepth;
        DispatcherOperation _CompleteDockLayoutTransition;

        /// <summary>
        /// Walks the logical tree of the overlay content recursively; the first ViewportGridInfo on
        /// each branch is bound and its own subtree is not searched. The binding's source is
        /// ViewportPanel with path DataContext.ViewportController, so it follows later changes to
        /// the panel's data context.
        /// </summary>
        void _BindGridInfoOwner(DependencyObject root)
        {
            if (root is null)
                return;

            if (root is ViewportGridInfo info)
            {
                info.SetBinding(
                    ViewportGridInfo.ControllerProperty,
                    new Binding("DataContext.ViewportController")
                    {
                        Source = ViewportPanel,
                        Mode = BindingMode.OneWay,
                    });
                return;
            }

            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is DependencyObject dependency)
                    _BindGridInfoOwner(dependency);
            }
        }
        public ViewportViewModel Model => DataContext as ViewportViewModel;

        public Thickness ClippingBorder
        {
            get => ViewportPanel.ClippingBorder;
            set => ViewportPanel.ClippingBorder = value;
        }

        internal ViewportPanel GetViewportPanel() => ViewportPanel;

        internal void SetGlobalProcessingBarInset(double height)
        {
            if (GlobalProcessingBarSpacer is null)
                return;

            // NaN, infinity, zero and negative heights all become 0. A change under 0.1 is
            // skipped, so 24.05 replaced by 24.0 leaves the spacer as it is and starts no layout
            // pass.
            double inset = double.IsFinite(height) && height > 0
                ? height
                : 0;
            if (Math.Abs(GlobalProcessingBarSpacer.Height - inset) > 0.1)
                GlobalProcessingBarSpacer.Height = inset;
        }

        public void RefreshViewportController()
        {
            ViewportPanel?.RefreshViewportController();
        }

        internal void BeginDockLayoutTransition()
        {
            // A completion queued by an earlier End must not run in the middle of a new
            // transition.
            _CompleteDockLayoutTransition?.Abort();
            _CompleteDockLayoutTransition = null;
            _DockLayoutTransitionDepth++;
            // Splitter drags are pure layout. Avoid expensively suspending and rebuilding the
            // AIS viewer until the host is stable again.
            _Controller?.PauseRedrawForWindowTransition();
        }

        internal void EndDockLayoutTransition()
        {
            // Only the End call that brings the depth to zero schedules completion, and Ends at
            // depth zero are ignored. Begin, Begin, End, End schedules once, on the second End.
            // Loaded priority runs it after the dispatcher's layout work.
            if (_DockLayoutTransitionDepth > 0 && --_DockLayoutTransitionDepth == 0)
            {
                _CompleteDockLayoutTransition
                    = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    // Cleared first, so the _UpdateRenderingState call below no longer sees a
                    // transition in progress.
                    _CompleteDockLayoutTransition = null;
                    if (_IsDisposed)
                        return;
                    _UpdateRenderingState();
                    // These are the same conditions _UpdateRenderingState uses for a visible view,
                    // plus a renderer that is not suspended.
                    if (_RenderingVisibilityRequested
                        && _IsLoadedForRendering
                        && IsVisible
                        && _Controller?.IsRenderingSuspended == false)
                    {
                        ViewportPanel.RefreshNativeViewportLayout(false);
                        if (ViewportPanel.Child is ViewportHwndHost settled
                            && settled.Handle != IntPtr.Zero)
                        {
                            // The host window may have been hidden with SW_HIDE while detached
                            // during the transition; it is shown again without taking activation.
                            Win32Api.ShowWindow(settled.Handle,
                                (int)Win32Api.ShowWindowCommand.SW_SHOWNOACTIVATE);
                        }
                        _Controller.ResumeRedrawTimerIfReady();
                        // The rebuild may intentionally suppress its redraw until the host is
                        // safe. Once layout has settled, synchronously flush that deferred frame.
                        _Controller.Invalidate(false, true);
                    }
                }));
            }
        }

        internal string LastRenderingFailure => _LastRenderingFailure;
        /// <summary>
        /// True only when the controller is locked to a plane and both rulers are visible and have
        /// drawn content.
        /// </summary>
        internal bool HasVisibleRulerContent =>
            (_RulerController?.LockedToPlane ?? false)
            && HorizontalRuler.Visibility == Visibility.Visible
            && VerticalRuler.Visibility == Visibility.Visible
            && HorizontalRuler.HasRenderedContent
            && VerticalRuler.HasRenderedContent;

        /// <summary>
        /// Null values concatenate as empty text, so a view without a ruler controller yields
        /// "controller=False; locked2D=; ...".
        /// </summary>
        internal string RulerContentDiagnostic =>
            "controller=" + (_RulerController is not null)
            + "; locked2D=" + _RulerController?.LockedToPlane
            + "; active=" + ReferenceEquals(_RulerController,
                InteractiveContext.Current?.ViewportController)
            + "; renderRequested=" + _RenderingVisibilityRequested
            + "; loadedForRendering=" + _IsLoadedForRendering
            + "; visible=" + IsVisible
            + "; suspended=" + _Controller?.IsRenderingSuspended
            + "; horizontal=[" + HorizontalRuler.RenderDiagnostic + "]"
            + "; vertical=[" + VerticalRuler.RenderDiagnostic + "]";

        public ViewportView()
        {
            // The view model is set before InitializeComponent, so the XAML bindings find it when
            // they are created.
            DataContext = new ViewportViewModel();
            InitializeComponent();
            // ViewportPanel exists only after InitializeComponent, so the grid-info binding comes
            // here.
            _BindGridInfoOwner(ViewportPanel.OverlayContent as DependencyObject);
            // The 3D height ruler draws in the overlay over the view, below the HUD.
            var heightRuler = new ThreeDHeightMeasureOverlay();
            heightRuler.SetBinding(ThreeDHeightMeasureOverlay.ControllerProperty,
                new Binding("DataContext.ViewportController") { Source = ViewportPanel, Mode = BindingMode.OneWay });
            ((Panel)ViewportPanel.OverlayContent).Children.Insert(0, heightRuler);
            // The panel starts with no controller connected; SetController and
            // _UpdateRenderingState connect one later.
            ViewportPanel.Model?.Connect(null);
            ViewportPanel.SetOverlayActive(false); // Prevent overlay from drawing before controller is bound
            HorizontalRuler.ViewportHost = ViewportPanel;
            VerticalRuler.ViewportHost = ViewportPanel;

            Loaded += ViewportView_Loaded;
            Unloaded += ViewportView_Unloaded;
            IsVisibleChanged += ViewportView_IsVisibleChanged;
        }

        void ViewportView_Loaded(object sender, RoutedEventArgs e)
        {
            if (_IsDisposed)
                return;

            // Loaded comes first, so the ruler visibility computed by the calls below already
            // counts the view as loaded.
            _IsLoadedForRendering = true;
            _UpdateRenderingState();
            _AttachRulerEvents();
            _AttachModeOwner();
            _SetRulerController(ViewportPanel.Model?.ViewportController);
            _StartInitialRenderPolling();
        }

        void _StartInitialRenderPolling()
        {
            // Polling starts only for an unsuspended controller. The timer is created once and
            // reused on later loads and controllers.
            if (_Controller is not null && !_Controller.IsRenderingSuspended)
            {
                if (_InitialRenderTimer is null)
                {
                    // Polls every 100 ms until _InitialRenderTimer_Tick finds a render window.
                    _InitialRenderTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(100),
                    };
                    _InitialRenderTimer.Tick += _InitialRenderTimer_Tick;
                }
                _InitialRenderTimer.Start();
            }
        }

        void ViewportView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unloaded reverses Loaded; clearing the loaded flag then lets _UpdateRenderingState
            // detach and suspend the renderer.
            _InitialRenderTimer?.Stop();
            _DetachModeOwner();
            _DetachRulerEvents();
            _SetRulerController(null);
            _IsLoadedForRendering = false;
            _UpdateRenderingState();
        }

        void ViewportView_IsVisibleChanged(
            object sender,
            DependencyPropertyChangedEventArgs e)
        {
            if (_IsDisposed)
                return;

            // Hiding stops the first-paint polling. Becoming visible again does not restart it;
            // only Loaded and a controller handed to the loaded view do.
            if (e.NewValue is bool visible && !visible)
                _InitialRenderTimer?.Stop();
            _UpdateRenderingState();
            _UpdateRulerVisibility();
        }

        void _InitialRenderTimer_Tick(object sender, EventArgs e)
        {
            // Stops for good once the view is disposed, unloaded, has no controller or is
            // suspended; the next Loaded or SetController starts it again.
            if (_IsDisposed || !IsLoaded || _Controller is null
                || _Controller.IsRenderingSuspended)
            {
                _InitialRenderTimer?.Stop();
                return;
            }

            // The viewer is attached only after Loaded, so the first invalidations
            // happen before V3dView has a native window. Retry briefly until the
            // viewport exists, then flush the accumulated state once.
            ViewportController active = _Controller.ActiveViewControlller;
            // With no active viewport controller or no render window yet, the timer keeps running
            // and tries again at the next tick.
            if (!active?.HasRenderWindow ?? true)
                return;

            // Stopping before the flush means a flush that throws is not retried every 100 ms; it
            // is recorded once instead.
            _InitialRenderTimer.Stop();
            try
            {
                _Controller.VisualObjects.UpdateInvalidatedEntities();
                // Apply initial Twist AFTER objects are drawn, so selection uses updated coordinates
                active.EnsureViewportParametersApplied();
                // Any content that armed redraw before this first paint must become
                // visible before the splash is closed.
                active.V3dView.Redraw();
            }
            catch (Exception exception)
            {
                // ??= keeps an earlier failure, such as one recorded by _UpdateRenderingState,
                // instead of overwriting it.
                _LastRenderingFailure ??= exception.ToString();
            }
        }

        void _AttachRulerEvents()
        {
            if (_RulerEventsAttached)
                return;

            _RulerEventsAttached = true;
            // Events on the panel model and the interactive context feed ruler updates; Rendering
            // fires once per frame to track the cursor.
            if (ViewportPanel.Model is not null)
                ViewportPanel.Model.PropertyChanged += _ViewportPanelModel_PropertyChanged;
            if (InteractiveContext.Current is not null)
                InteractiveContext.Current.PropertyChanged += _InteractiveContext_PropertyChanged;
            System.Windows.Media.CompositionTarget.Rendering += _OnRulerRendering;
        }

        void _DetachRulerEvents()
        {
            if (!_RulerEventsAttached)
                return;

            _RulerEventsAttached = false;
            if (ViewportPanel.Model is not null)
                ViewportPanel.Model.PropertyChanged -= _ViewportPanelModel_PropertyChanged;
            if (InteractiveContext.Current is not null)
                InteractiveContext.Current.PropertyChanged -= _InteractiveContext_PropertyChanged;
            System.Windows.Media.CompositionTarget.Rendering -= _OnRulerRendering;
        }

        void _AttachModeOwner()
        {
            // Detached AvalonDock contents have no logical MainWindow parent.
            // Their effective owner is the constructed MainWindow instance.
            MainWindow owner = MainWindow.Current
                ?? System.Windows.Window.GetWindow(this) as MainWindow;
            // The same owner needs no change; otherwise the old subscription is removed before the
            // new one is added.
            if (ReferenceEquals(_ModeOwner, owner))
                return;

            _DetachModeOwner();
            _ModeOwner = owner;
            if (_ModeOwner is not null)
            {
                _ExtensionAxis25DActiveDescriptor?.AddValueChanged(
                    _ModeOwner,
                    _ModeOwner_ExtensionAxis25DActiveChanged);
            }
            _UpdateRulerVisibility();
        }

        void _DetachModeOwner()
        {
            if (_ModeOwner is not null)
            {
                _ExtensionAxis25DActiveDescriptor?.RemoveValueChanged(
                    _ModeOwner,
                    _ModeOwner_ExtensionAxis25DActiveChanged);
            }
            _ModeOwner = null;
        }

        void _ModeOwner_ExtensionAxis25DActiveChanged(object sender, EventArgs e)
        {
            _UpdateRulerVisibility();
        }

        void _ViewportPanelModel_PropertyChanged(
            object sender,
            PropertyChangedEventArgs e)
        {
            // A new viewport controller on the panel model moves the ruler subscriptions to it.
            if (e.PropertyName == nameof(ViewportPanelModel.ViewportController))
                _SetRulerController(ViewportPanel.Model?.ViewportController);
        }

        void _InteractiveContext_PropertyChanged(
            object sender,
            PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InteractiveContext.ViewportController))
                _UpdateRulerVisibility();
        }

        void _RulerController_PropertyChanged(
            object sender,
            PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewportController.LockedToPlane))
                _UpdateRulerVisibility();
        }

        void MachineDirectionLegend_Loaded(object sender, RoutedEventArgs e)
        {
            // The legend can load after the rulers last computed visibility, so it takes its own
            // value as soon as it loads.
            _MachineDirectionLegend = sender as FrameworkElement;
            if (_MachineDirectionLegend is not null)
            {
                _MachineDirectionLegend.Visibility = _MachineDirectionLegendVisibility(
                    _RulerController?.LockedToPlane,
                    _ModeOwner?.IsExtensionAxis25DActive == true);
            }
        }

        void _SetRulerController(ViewportController controller)
        {
            // The same controller only recomputes visibility; a full swap would unsubscribe and
            // resubscribe the same handlers.
            if (ReferenceEquals(_RulerController, controller))
            {
                _UpdateRulerVisibility();
                return;
            }

            if (_RulerController is not null)
            {
                // Unsubscribes from the old controller and its workspace before the field is
                // replaced, so stale notifications stop.
                _RulerController.PropertyChanged -= _RulerController_PropertyChanged;
                _RulerController.WorkspaceController.Workspace
                    .PropertyChanged -= _RulerWorkspace_PropertyChanged;
            }

            _RulerController = controller;
            // The rulers get the new controller even when it is null, which clears theirs.
            HorizontalRuler.Controller = controller;
            VerticalRuler.Controller = controller;

            if (_RulerController is not null)
            {
                _RulerController.PropertyChanged += _RulerController_PropertyChanged;
                _RulerController.WorkspaceController.Workspace
                    .PropertyChanged += _RulerWorkspace_PropertyChanged;
            }

            _UpdateRulerVisibility();
        }

        void _RulerWorkspace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Workspace.RulersVisible))
                _UpdateRulerVisibility();
        }

        void _UpdateRulerVisibility()
        {
            // Every condition must hold. For example, rulers enabled on a locked controller but a
            // view parked with SetRenderingVisible(false) gives Collapsed.
            bool visible = _RulerController?.LockedToPlane == true
                && _RulerController.WorkspaceController.Workspace.RulersVisible
                && _RenderingVisibilityRequested
                && _IsLoadedForRendering && IsVisible
                && _Controller?.IsRenderingSuspended == false;
            Visibility visibility
                = visible ? Visibility.Visible : Visibility.Collapsed;

            if (_MachineDirectionLegend is not null)
            {
                _MachineDirectionLegend.Visibility = _MachineDirectionLegendVisibility(
                    _RulerController?.LockedToPlane,
                    _ModeOwner?.IsExtensionAxis25DActive == true);
            }

            // Compared before the assignments below, so only a real change reruns the layout.
            bool changed = RulerCorner.Visibility != visibility
                || HorizontalRuler.Visibility != visibility
                || VerticalRuler.Visibility != visibility;
            RulerCorner.Visibility = visibility;
            HorizontalRuler.Visibility = visibility;
            VerticalRuler.Visibility = visibility;

            if (!visible)
            {
                // Hidden rulers must not keep a stale cursor marker for when they reappear.
                HorizontalRuler.CursorPosition = null;
                VerticalRuler.CursorPosition = null;
            }

            // Hiding the 2D rulers changes the window-edge insets attached to the native viewport.
            // A bridge data transaction alone does not rerun the host layout pass.
            if (changed && IsLoaded)
                RefreshViewportLayout(true);
        }

        internal static Visibility _MachineDirectionLegendVisibility(
            bool? lockedToPlane,
            bool isExtensionAxis25DActive)
        {
            // Visible only in 2.5D extension mode on a controller that exists and is not locked.
            // With no controller, lockedToPlane is null, null == false is false, and the legend
            // collapses.
            return isExtensionAxis25DActive && lockedToPlane == false
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        void _OnRulerRendering(object sender, EventArgs e)
        {
            // One check is enough, since _UpdateRulerVisibility gives both rulers and the corner
            // the same visibility.
            if (HorizontalRuler.Visibility != Visibility.Visible)
                return;

            Point position = Mouse.GetPosition(ViewportPanel);
            // Edges count as inside; a cursor outside the panel clears both markers.
            bool inside = position.X >= 0 && position.Y >= 0
                && position.X <= ViewportPanel.ActualWidth
                && position.Y <= ViewportPanel.ActualHeight;

            HorizontalRuler.CursorPosition = inside ? (double?)position.X : null;
            VerticalRuler.CursorPosition = inside ? (double?)position.Y : null;
        }

        public void SetWindowEnabled(bool bIsEnabled)
        {
            ViewportPanel.SetWindowEnabled(bIsEnabled);
        }
        public void SetController(WorkspaceController controller)
        {
            // A disposed view ignores controllers, and passing the current controller again does
            // nothing.
            if (_IsDisposed || ReferenceEquals(_Controller, controller))
                return;

            WorkspaceController previous = _Controller;
            // Redraw is paused before the disconnect. If the disconnect throws, redraw resumes,
            // the exception propagates and _Controller keeps its old value.
            previous?.PauseRedrawForWindowTransition();
            try
            {
                if (ViewportPanel.Model?.WorkspaceController is not null)
                    ViewportPanel.Model.Connect(null);
            }
            catch
            {
                previous?.ResumeRedrawTimerIfReady();
                throw;
            }
            // The previous renderer is suspended only after the panel no longer holds it;
            // _UpdateRenderingState then resumes and connects the new one if the view is visible.
            previous?.SuspendRendering();
            _Controller = controller;
            _UpdateRenderingState();
            RefreshViewportController();
            _SetRulerController(ViewportPanel.Model?.ViewportController);
            // A loaded view raises no Loaded for the new controller (an opened document): its
            // bodies are shown at its first paint all the same.
            if (IsLoaded)
                _StartInitialRenderPolling();
        }

        internal void SetRenderingVisible(bool visible)
        {
            if (_IsDisposed)
                return;
            // The rulers follow the request as well, since their visibility includes it.
            _RenderingVisibilityRequested = visible;
            _UpdateRenderingState();
            _UpdateRulerVisibility();
        }

        internal bool IsRenderingRequested => _RenderingVisibilityRequested;

        void _UpdateRenderingState()
        {
            if (_IsDisposed)
                return;

            // With no controller there is nothing to render, so only the overlay is switched off.
            if (_Controller is null)
            {
                ViewportPanel?.SetOverlayActive(false);
                return;
            }

            bool visible = _RenderingVisibilityRequested && _IsLoadedForRendering && IsVisible;

            // AvalonDock represents intermediate pane moves, such as dropping one tab onto
            // another, by detaching and re-parenting the View. Presentation visibility must
            // ignore that short-lived lifecycle state while the window transaction is open;
            // tearing down and rebuilding the 3D overlay here visibly resets the pane
            // contents during a purely logical tab operation.
            if (_DockLayoutTransitionDepth > 0 || _CompleteDockLayoutTransition is not null)
            {
                // During a transition a visible view changes nothing. A hidden one turns the
                // overlay off and hides its host window but stays connected and unsuspended, so
                // the renderer is not rebuilt.
                if (!visible)
                {
                    ViewportPanel.SetOverlayActive(false);
                    if (ViewportPanel.Child is ViewportHwndHost hostWhileDetached
                        && hostWhileDetached.Handle != IntPtr.Zero)
                    {
                        Win32Api.ShowWindow(
                            hostWhileDetached.Handle,
                            (int)Win32Api.ShowWindowCommand.SW_HIDE);
                    }
                }

                return;
            }

            if (visible)
            {
                try
                {
                    _Controller.ResumeRendering();
                    // ResumeRendering can leave the renderer suspended; the overlay then stays as
                    // it was.
                    if (_Controller.IsRenderingSuspended)
                        return;

                    // A completely parked viewport must not own or mutate the mode context,
                    // even if the user activates it while it is still D/scrolled out of view.
                    // The first deliberate canvas interaction will make it authoritative.
                    if (ReferenceEquals(InteractiveContext.Current?.WorkspaceController, _Controller))
                        InteractiveContext.Current.SetWorkspaceController(_Controller);

                    // Connecting only when the panel holds another controller avoids reconnecting
                    // the one already attached.
                    if (!ReferenceEquals(
                        ViewportPanel.Model?.WorkspaceController,
                        _Controller))
                    {
                        ViewportPanel.Model?.Connect(_Controller);
                    }

                    ViewportPanel.SetOverlayActive(true);
                    // A successful activation clears any earlier failure text.
                    _LastRenderingFailure = null;
                }
                catch (Exception exception)
                {
                    _LastRenderingFailure = exception.ToString();
                    ViewportPanel.SetOverlayActive(false);
                    bool detached = false;
                    try
                    {
                        // The pane is disconnected before suspending; if that disconnect itself
                        // fails, the renderer is left running.
                        if (ViewportPanel.Model?.WorkspaceController is not null)
                            ViewportPanel.Model.Connect(null);
                        detached = true;
                    }
                    catch (Exception)
                    {
                        // Leaving a shared controller attached to an invisible pane is more
                        // dangerous than preserving the previous visible pane exactly.
                    }
                    if (detached)
                    {
                        try
                        {
                            _Controller.SuspendRendering();
                        }
                        catch
                        {
                            // Suspension merely releases renderer resources; the failed pane
                            // has already been returned to its stable detached state.
                        }
                    }
                }
            }
            else
            {
                // An active-looking tab of the floating view's dock manager follows
                // the floating top-level's activation even when the View is parked.
                // Detach automatic mouse redirection before HWND ownership changes,
                // otherwise the former main viewport can still receive wheel input.
                _Controller.PauseRedrawForWindowTransition();
                // The overlay goes off before the disconnect so it does not draw for a controller
                // being removed.
                ViewportPanel.SetOverlayActive(false);
                try
                {
                    // Detach before clearing renderer resources so an orphaned
                    // WPF host cannot redraw its last attached viewer.
                    if (ReferenceEquals(
                        ViewportPanel.Model?.WorkspaceController,
                        _Controller))
                    {
                        ViewportPanel.Model?.Connect(null);
                    }
                }
                catch (Exception)
                {
                    // A failed disconnect resumes redraw and returns without suspending, and the
                    // exception is not passed on.
                    _Controller.ResumeRedrawTimerIfReady();
                    return;
                }
                _Controller.SuspendRendering();
            }
        }

        public WorkspaceController GetController() => _Controller;

        internal void RefreshViewportLayout(
            bool rebuildEditor,
            [CallerMemberName] string reason = null)
        {
            if (_IsDisposed)
                return;

            // Calls before the callback runs are OR-ed and collapse into one callback.
            // RefreshViewportLayout(false) then RefreshViewportLayout(true) gives a single
            // callback with redefineEditor true.
            _ViewportEditorRefreshPending |= rebuildEditor;
            if (_ViewportLayoutRefreshPending)
                return;

            _ViewportLayoutRefreshPending = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Cleared at the start of the callback, so a request made during it queues a new
                // callback.
                _ViewportLayoutRefreshPending = false;
                if (_IsDisposed)
                {
                    _ViewportEditorRefreshPending = false;
                    return;
                }

                bool redefineEditor = _ViewportEditorRefreshPending;
                _ViewportEditorRefreshPending = false;

                // Forces measure and arrange so the native layout reads the current panel size.
                ViewportPanel.UpdateLayout();
                bool activeWorkspaceViewport = ReferenceEquals(
                    _Controller,
                    InteractiveContext.Current?.WorkspaceController);
                // Native drag follows the measured window-edge point at transaction commit.
                // Do not reposition locators continuously here: permanent MDI/AIS icons share
                // the native window and would turn the same mouse input into a prototype drag.
                ViewportPanel.RefreshNativeViewportLayout(
                    redefineEditor && activeWorkspaceViewport);
            }), DispatcherPriority.Normal);
        }

        public void Dispose()
        {
            // Dispose is idempotent; a second call does nothing.
            if (_IsDisposed)
                return;
            _IsDisposed = true;
            // A queued dock completion must not run after disposal; its own _IsDisposed check
            // covers a completion that has already started.
            _CompleteDockLayoutTransition?.Abort();
            _CompleteDockLayoutTransition = null;

            Loaded -= ViewportView_Loaded;
            Unloaded -= ViewportView_Unloaded;
            IsVisibleChanged -= ViewportView_IsVisibleChanged;
            _InitialRenderTimer?.Stop();
            if (_InitialRenderTimer is not null)
                _InitialRenderTimer.Tick -= _InitialRenderTimer_Tick;
            _InitialRenderTimer = null;
            _DetachRulerEvents();
            _DetachModeOwner();
            _SetRulerController(null);

            // Release the shared renderer before its DataContext is detached.
            // Some visual object disconnects synchronously redraw, and empty
            // DataContext can otherwise null the bridge during that redraw.
            WorkspaceController controller = _Controller;
            controller?.PauseRedrawForWindowTransition();
            // finally runs the suspend and clears the controller even when disposing the panel
            // throws; that exception still propagates.
            try
            {
                ViewportPanel?.Dispose();
            }
            finally
            {
                try
                {
                    controller?.SuspendRendering();
                }
                catch
                {
                    // Disposal must release every other contained pane and re-dock
                    // the floating Workspace host even when a shared renderer faults.
                }
                _Controller = null;
            }
            GC.SuppressFinalize(this);
        }
    }
}
