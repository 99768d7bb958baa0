/*
 * Runs an update callback for a WPF element through the workspace's UI-update scheduling,
 * following the element's loaded and visible state. Off the UI thread, Request is posted again
 * through a dispatcher action at Render priority. On the UI thread it does one of three things. If
 * the element is visible, it schedules Apply on the current workspace. If there is no workspace or
 * the element has no presentation source, it updates at once. Otherwise it cancels. Dispose stops
 * further updates and detaches the event handlers.
 */
namespace TELVIBEX.Interaction;
internal sealed class WorkspaceUiUpdate : System.IDisposable
{
	private readonly System.Windows.FrameworkElement _Owner;
	private readonly System.Func<TELVIBEX.Interaction.WorkspaceController> _GetWorkspace;
	private readonly System.Action _Update;
	/// <summary>
	/// Stored once so the same delegate is passed to both ScheduleUiUpdate and CancelUiUpdate.
	/// </summary>
	private readonly System.Action _Apply;
	private readonly System.Func<bool> _IsNativeDisplay;
	private readonly TELVIBEX.Presentation.CoalescedDispatcherAction _MarshaledRequest;
	/// <summary>
	/// The workspace holding the scheduled Apply, or null when nothing is pending.
	/// </summary>
	private TELVIBEX.Interaction.WorkspaceController _PendingWorkspace;
	private bool _Disposed;
	internal WorkspaceUiUpdate(System.Windows.FrameworkElement owner, System.Func<TELVIBEX.Interaction.WorkspaceController> getWorkspace, System.Action update, System.Func<bool> isNativeDisplay = null)
	{
		_Owner = owner; _GetWorkspace = getWorkspace; _Update = update; _IsNativeDisplay = isNativeDisplay; _Apply = Apply; _MarshaledRequest = new TELVIBEX.Presentation.CoalescedDispatcherAction(Request, System.Windows.Threading.DispatcherPriority.Render);
		owner.Loaded += OnLoaded; owner.Unloaded += OnUnloaded; owner.IsVisibleChanged += OnVisibilityChanged;
	}
	internal void Request()
	{
		if (_Disposed) return;
		if (!_Owner.Dispatcher.CheckAccess())
		{
			_MarshaledRequest.Request();
			return;
		}
		TELVIBEX.Interaction.WorkspaceController workspace = _GetWorkspace();
		// A changed workspace cancels the request left on the previous one before scheduling
		// again.
		if (!ReferenceEquals(workspace, _PendingWorkspace)) Cancel();
		if (workspace == null || System.Windows.PresentationSource.FromVisual(_Owner) == null)
		{
			Cancel();
			_Update();
		}
		else if (_Owner.IsVisible) { _PendingWorkspace = workspace; workspace.ScheduleUiUpdate(_Apply, _IsNativeDisplay?.Invoke() ?? false); }
		else Cancel();
	}
	/// <summary>
	/// Clears the pending workspace before updating, so a Request made from within the update
	/// schedules anew.
	/// </summary>
	private void Apply() { _PendingWorkspace = null; if (!_Disposed) _Update(); }
	internal void Cancel()
	{
		_MarshaledRequest.Cancel();
		_PendingWorkspace?.CancelUiUpdate(_Apply);
		_PendingWorkspace = null;
	}
	private void OnLoaded(object sender, System.Windows.RoutedEventArgs args) => Request();
	private void OnUnloaded(object sender, System.Windows.RoutedEventArgs args) => Cancel();
	private void OnVisibilityChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs args) { if ((bool)args.NewValue) Request(); else Cancel(); }
	/// <summary>
	/// The flag is set first so any Apply or marshaled Request that still arrives does nothing.
	/// </summary>
	public void Dispose() { _Disposed = true; Cancel(); _Owner.Loaded -= OnLoaded; _Owner.Unloaded -= OnUnloaded; _Owner.IsVisibleChanged -= OnVisibilityChanged; }
}
