/*
 * Collects a single point from the user in a viewport. On each mouse move, and on each Shift or
 * Ctrl press or release, a LineCreationInput resolves a snapped point, the Preview event is
 * raised, and a marker is drawn. A left press followed by a release raises Finished once with that
 * point. OnStart must run first, because it captures the context, model and workspace and creates
 * the input. Property changes on the context or workspace reset or stop the action, and a
 * generation counter detects state that was invalidated while a callback ran.
 */
using TELVIBEX.Common;
using TELVIBEX.Occt;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace TELVIBEX.Interaction
{
	/// <summary>
	/// Action which asks for a point
	/// </summary>
	public class PointAction : ToolAction
	{
		/// <summary>
		/// Event handler for points
		///  </summary>
		public delegate void EventHandler(PointAction sender, PointAction.EventArgs args);
		
		/// <summary>
		/// Event arguments for events
		/// </summary>
		public class EventArgs
		{
			/// <summary>
			/// The point.
			/// </summary>
			public Pnt Point
			{
				get;
				init;
			}

			/// <summary>
			/// Whether an object has been snapped
			/// </summary>
			public bool IsObjectSnap
			{
				get;
				init;
			}

			/// <summary>
			/// The position as on the current plane.
			/// </summary>
			public Pnt2d PointOnPlane
			{
				get;
				init;
			}

			/// <summary>
			/// The mouse event data
			/// </summary>
			public MouseEventData MouseEventData
			{
				get;
				init;
			}

			/// <summary>
			/// The position of the marker.
			/// </summary>
			public Pnt MarkerPosition
			{
				// Unlike the other members this one is settable, so a Preview handler can move the
				// marker away from Point; _UpdateFeedback reads only this value.
				get;
				set;
			}
		}

		/// <summary>
		/// Called when a PointAction
		/// needs another point
		/// </summary>
		public event EventHandler Preview;

		/// <summary>
		/// Called when a PointAction
		/// has finished
		/// </summary>
		public event EventHandler Finished;
		
		private Visual.Marker				_Marker;
		private LineCreationInput			_Input;
		private ViewportController			_LastView;
		private System.Windows.Point		_LastScreen;
		private InteractiveContext			_Context;
		private TELVIBEX.Core.Topology.Model	_Model;
		private Workspace					_Workspace;
		/// <summary>
		/// Incremented on every reset, cleanup or loss of input. Methods copy it before calling out
		/// and compare it afterwards to detect that the state was invalidated meanwhile.
		/// </summary>
		private int							_InputGeneration;
		/// <summary>
		/// Set only by OnMouseDown while the action is live. OnMouseUp requires it, so a release
		/// without a matching press in this action does not finish it.
		/// </summary>
		private bool						_LeftDown;
		
		protected override bool OnStart()
		{
			// These references are compared again in _IsOwnerCurrent, and any divergence makes the
			// action treat itself as stale.
			_Context = InteractiveContext.Current;
			_Model = _Context.Document;
			_Workspace = WorkspaceController.Workspace;

			Snap3D snap = SetSnapHandler(new Snap3D
			{
				SupportedModes = SnapModes.Vertex | SnapModes.Edge
			});
			OpenSelectionContext(SelectionContext.Options.None);
			// _Refresh and _InputUnavailable are handed to the input as callbacks, so the input
			// can request a refresh or report that it is no longer available.
			_Input = new LineCreationInput(WorkspaceController, InteractiveContext.Current, snap, _Refresh, _InputUnavailable);

			_Context.PropertyChanged += _ContextChanged;
			_Workspace.PropertyChanged += _WorkspaceChanged;
			
			return true;
		}

		protected override void Cleanup()
		{
			// Bumping the generation first makes any callback still on the stack fail its
			// generation check once it returns.
			_InputGeneration++;
			if (_Context != null) {
				_Context.PropertyChanged -= _ContextChanged;
			}
			if (_Workspace != null) {
				_Workspace.PropertyChanged -= _WorkspaceChanged;
			}
			_Input?.Dispose();
			_Input = null;
			_PointerUnavailable();
			// Dropping all subscribers means neither event can be raised after cleanup.
			Preview = null;
			Finished = null;

			base.Cleanup();
		}

		public override void Reset()
		{
			_InputGeneration++;
			_Input?.Reset();
			_PointerUnavailable();
			base.Reset();
		}
		
		private void _RemoveMarker()
		{
			if (_Marker == null) {
				return;
			}
			
			Remove(_Marker);
			_Marker = null;
		}

		private void _InputUnavailable()
		{
			_InputGeneration++;
			_PointerUnavailable();
			// Calls base.Reset rather than this Reset, which skips the _Input.Reset call while
			// this runs as the input's own callback.
			base.Reset();
		}

		private void _PointerUnavailable()
		{
			_LeftDown = false;
			_LastView = null;
			_RemoveMarker();
		}

		private bool _IsOwnerCurrent()
		{
			// True only while the action is not cleaned up, the controller is not disposed, and
			// the context, document, core document, workspace and workspace model are still the
			// ones captured in OnStart.
			return !CleanedUp
				&& !WorkspaceController.IsDisposed
				&& ReferenceEquals(InteractiveContext.Current, _Context)
				&& ReferenceEquals(_Context.WorkspaceController, WorkspaceController)
				&& ReferenceEquals(_Context.Document, _Model)
				&& ReferenceEquals(TELVIBEX.Core.CoreContext.Current?.Document, _Model)
				&& ReferenceEquals(_Context.Workspace, _Workspace)
				&& ReferenceEquals(WorkspaceController.Workspace.Model, _Model);
		}

		private void _ContextChanged(object sender, PropertyChangedEventArgs args)
		{
			// Ignores events from other senders and changes that leave ownership intact; only a
			// change that breaks ownership goes on to stop the action.
			if (CleanedUp || !ReferenceEquals(sender, _Context) || _IsOwnerCurrent()) {
				return;
			}
			_InputGeneration++;
			_Input?.Reset();
			_PointerUnavailable();
			Tool tool = WorkspaceController.CurrentTool;
			// If this is the tool's current action, the whole tool is stopped; otherwise only this
			// action is stopped.
			if (ReferenceEquals(tool?.CurrentAction, this)) {
				tool.Stop();
			} else {
				Stop();
			}
		}

		private void _WorkspaceChanged(object sender, PropertyChangedEventArgs args)
		{
			// Only a working-plane change resets, because the projected PointOnPlane and the input
			// state refer to the plane.
			if (!CleanedUp && ReferenceEquals(sender, _Workspace) && args.PropertyName == "WorkingPlane") {
				Reset();
			}
		}

		/// <summary>
		/// Updates the feedback.
		/// </summary>
		/// <param name="args">The new feedback event arguments</param>
		private void _UpdateFeedback(EventArgs args)
		{
			if (!_IsOwnerCurrent() || IsFinished || _Input == null) {
				return;
			}

			// A non-finite marker position, for example one set by a Preview handler, clears all
			// feedback instead of placing a marker.
			if (!WorkspaceGridMath.Finite(args.MarkerPosition)) {
				_Input.ClearFeedback();
				_RemoveMarker();
				return;
			}
			
			_Input.SetEffectivePoint(args.MarkerPosition);
			
			// When the input shows its own marker, the plus marker is removed so that only one
			// marker is drawn.
			if (_Input.Marker != null)
			{
				_RemoveMarker();
			}
			else
			{
				// create the marker, if it does not exist...
				if (_Marker == null) {
					_Marker = new Visual.Marker(WorkspaceController, Marker.Styles.Bitmap, Marker.PlusImage)
					{
						Color = Colors.Auxillary
					};
					Add(_Marker);
				}
				
				_Marker.Set(args.MarkerPosition);
			}
			
			WorkspaceController.Invalidate(false, false);
		}
		
		private EventArgs _Args(MouseEventData data, Pnt point)
		{
			EventArgs args = new()
			{
				Point				= point,
				IsObjectSnap		= _Input is { } input
					&& (input.HasDrawingCandidate || input.HasObjectCandidate || input.HasEndpointCandidate),
				PointOnPlane		= ProjLib.Project(WorkspaceController.Workspace.WorkingPlane, point),
				MarkerPosition		= point,
				MouseEventData		= data,
			};
			return args;
		}
		
		private bool _PreviewPoint(MouseEventData data, out EventArgs args)
		{
			args = null;
			LineCreationInput input = _Input;
			// Both TryGetPoint and the Preview handlers can reset or clean up the action, so the
			// input and generation are copied and rechecked after each call.
			int generation = _InputGeneration;
			if (!_IsOwnerCurrent() || IsFinished || input == null
				|| !input.TryGetPoint(data, WorkspaceController.Workspace.WorkingPlane, out Pnt point))
			{
				_PointerUnavailable();
				return false;
			}
			if (!_IsOwnerCurrent() || IsFinished || !ReferenceEquals(input, _Input) || generation != _InputGeneration) {
				return false;
			}

			// Kept so that _Refresh can rebuild MouseEventData when a modifier key changes without
			// the mouse moving.
			_LastView = data.ViewportController;
			_LastScreen = data.ScreenPoint;
			args = _Args(data, point);
			Preview?.Invoke(this, args);
			if (!_IsOwnerCurrent() || IsFinished || !ReferenceEquals(input, _Input) || generation != _InputGeneration) {
				return false;
			}
			_UpdateFeedback(args);
			return true;
		}

		private void _Refresh(ModifierKeys modifiers)
		{
			LineCreationInput input = _Input;
			int generation = _InputGeneration;
			// A null _LastView means no point has been previewed since the pointer became
			// unavailable, so there is nothing to refresh.
			if (!_IsOwnerCurrent() || IsFinished || _LastView == null || input == null) {
				return;
			}

			if (!input.TryRefresh(WorkspaceController.Workspace.WorkingPlane, modifiers, out Pnt point)) {
				_PointerUnavailable();
				return;
			}

			if (!_IsOwnerCurrent() || IsFinished || !ReferenceEquals(input, _Input) || generation != _InputGeneration || _LastView == null) {
				return;
			}
			MouseEventData data = new();
			// Reuses the last viewport and screen position together with the refreshed point and
			// the current modifiers.
			data.Set(in _LastView, in _LastScreen, in point, in modifiers);
			EventArgs args = _Args(data, point);
			Preview?.Invoke(this, args);
			if (!_IsOwnerCurrent() || IsFinished || !ReferenceEquals(input, _Input) || generation != _InputGeneration) {
				return;
			}
			_UpdateFeedback(args);
		}
		
		public override bool OnMouseMove(MouseEventData data)
		{
			if (!_PreviewPoint(data, out EventArgs _))
			{
				return false;
			}

			return base.OnMouseMove(data);
		}

		public override bool OnMouseUp(MouseEventData data)
		{
			// A release with no press in this action is consumed but ignored.
			if (!_LeftDown)
			{
				return true;
			}
			_LeftDown = false;
			if (!_PreviewPoint(data, out EventArgs args))
			{
				return true;
			}

			LineCreationInput input = _Input;
			int generation = _InputGeneration;
			// Set before the input reset and pointer cleanup so that reentrant calls see the
			// action as finished. The check below skips Finished if anything replaced the input,
			// bumped the generation or cleared IsFinished meanwhile.
			IsFinished = true;
			input.Reset();
			_PointerUnavailable();
			if (!_IsOwnerCurrent() || !ReferenceEquals(input, _Input) || generation != _InputGeneration || !IsFinished) {
				return true;
			}
			// The args come from the final preview at the release position, including any
			// MarkerPosition change made by a Preview handler.
			Finished?.Invoke(this, args);
			
			return true;
		}

		public override bool OnMouseDown(MouseEventData data)
		{
			if (_IsOwnerCurrent() && !IsFinished) {
				_LeftDown = true;
			}
			return true;
		}
		
		public override bool OnKeyPressed(Key key, ModifierKeys modifierKeys)
		{
			// Only Shift and Ctrl trigger a refresh, so the preview follows the new modifier state
			// without any mouse movement.
			if (key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl) {
				_Refresh(modifierKeys);
			}
			return base.OnKeyPressed(key, modifierKeys);
		}

		public override bool OnKeyReleased(Key key, ModifierKeys modifierKeys)
		{
			if (key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl) {
				_Refresh(modifierKeys);
			}
			return base.OnKeyReleased(key, modifierKeys);
		}
	}
}
