/*
 * Turns change notifications from a viewport controller, its viewport and, if asked, its workspace
 * into overlay refresh requests that run through the workspace controller's UI update queue.
 * Connect moves every subscription from the previous controller to the new one and asks for an
 * initial refresh. Each handler passes on only the property names that affect the overlay. Request
 * checks the dispatcher captured at construction: calls from another thread go to a
 * CoalescedDispatcherAction built around Request at Render priority, and calls on the dispatcher
 * thread hand the single _Apply delegate to ScheduleUiUpdate.
 */
using System;
using System.Windows.Threading;
using TELVIBEX.Core;
using TELVIBEX.Interaction;
using TELVIBEX.Presentation;

namespace TELVIBEX.Window;

/// <summary>
/// Overlay invalidation coalescing is a UI concern: controller bursts may arrive
/// wherever mutation occurs, but the Dispatcher receives one coalesced refresh.
/// </summary>
internal sealed class ViewportOverlayRefresh
{
    private readonly Action _Refresh;
    /// <summary>
    /// One fixed delegate instance, so CancelUiUpdate in Connect names exactly the delegate that
    /// ScheduleUiUpdate was given.
    /// </summary>
    private readonly Action _Apply;
    private readonly CoalescedDispatcherAction _Marshaled;
    /// <summary>
    /// Captured by the field initializer, so it is the dispatcher of the thread that constructs
    /// this object.
    /// </summary>
    private readonly Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Both flags are readonly, so Connect always unsubscribes the same workspace events it
    /// subscribed.
    /// </summary>
    private readonly bool _WatchGuides;
    private readonly bool _WatchField;
    private ViewportController _Controller;

    internal ViewportOverlayRefresh(Action refresh, bool watchGuides = false, bool watchField = false)
    {
        _Refresh = refresh;
        _Apply = () => _Refresh();
        _Marshaled = new(Request, DispatcherPriority.Render);
        _WatchGuides = watchGuides;
        _WatchField = watchField;
    }

    internal void Connect(ViewportController controller)
    {
        // Connecting the same controller again, including null to null, is a no-op and never
        // subscribes twice.
        if (ReferenceEquals(_Controller, controller))
            return;

        // Drops a cross-thread request queued for the old controller; the new one gets its own
        // Request at the end.
        _Marshaled.Cancel();

        if (_Controller is not null)
        {
            // A refresh still queued on the old workspace controller would otherwise run after the
            // switch.
            _Controller.WorkspaceController.CancelUiUpdate(_Apply);
            _Controller.PropertyChanged -= OnControllerChanged;
            _Controller.Viewport.PropertyChanged -= OnViewportChanged;
            Workspace oldWorkspace = _Controller.WorkspaceController.Workspace;
            if (_WatchGuides)
                oldWorkspace.GuidesChanged -= OnGuidesChanged;
            if (_WatchField)
                oldWorkspace.PropertyChanged -= OnWorkspaceChanged;
        }

        _Controller = controller;
        // Passing null leaves the object fully disconnected.
        if (controller is null)
            return;

        controller.PropertyChanged += OnControllerChanged;
        controller.Viewport.PropertyChanged += OnViewportChanged;
        Workspace workspace = controller.WorkspaceController.Workspace;
        if (_WatchGuides)
            workspace.GuidesChanged += OnGuidesChanged;
        if (_WatchField)
            workspace.PropertyChanged += OnWorkspaceChanged;
        // The overlay reflects the new controller at once instead of waiting for its first change.
        Request();
    }

    private void Request()
    {
        if (!_Dispatcher.CheckAccess()) { _Marshaled.Request(); return; }

        _Controller?.WorkspaceController.ScheduleUiUpdate(_Apply, false);
    }
    private void OnControllerChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // A null or empty name means any property may have changed, so it refreshes too; names not
        // listed are ignored.
        switch (args.PropertyName)
        {
            case "LockedToPlane":
            case "ScreenSize":
            case "PixelSize":
            case "DpiScale":
            case null:
            case "":
                Request();
                break;
        }
    }

    private void OnViewportChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        switch (args.PropertyName)
        {
            case "EyePoint":
            case "TargetPoint":
            case "Scale":
            case "Twist":
            case "Size":
            case null:
            case "":
                Request();
                break;
        }
    }

    private void OnWorkspaceChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        switch (args.PropertyName)
        {
            case "LimitRectOriginX":
            case "LimitRectOriginY":
            case "LimitRectWidth":
            case "LimitRectHeight":
            case null:
            case "":
                Request();
                break;
        }
    }

    /// <summary>
    /// Guide changes carry no property name, so every one of them asks for a refresh.
    /// </summary>
    private void OnGuidesChanged(Workspace workspace) => Request();
}
