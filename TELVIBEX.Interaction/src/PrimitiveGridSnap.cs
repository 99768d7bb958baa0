/*
 * Resolves the pointer onto a construction plane for primitive creation. A drawing-point snap
 * (vertex, midpoint, center, edge) is preferred, then a grid node within a pixel tolerance,
 * otherwise the plain plane point is used. A marker and a hint label show snapped candidates.
 * TryGetPoint records the last viewport, screen point and modifiers, and _Resolve turns them into
 * InputPoint and EffectivePoint. SetEffectivePoint then places or removes the marker. Change
 * events from the workspace, owner, editor state, parameters and current view go through
 * _RequestRefresh, which replays the stored pointer through the refresh callback.
 */
using System;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using System.Windows;
using System.Windows.Input;

namespace TELVIBEX.Interaction
{
	/// <summary>
    /// Owns primitive-workbench grid candidates and their optional feedback marker.
	/// </summary>
    internal sealed class PrimitiveGridSnap : IDisposable
	{
		private readonly WorkspaceController _Owner;
		            private readonly InteractiveContext _Context;
		            private readonly Workspace _Workspace;
		            private readonly Model _Model;
		            private readonly EditorState _EditorState;
		            private readonly ViewportParameterSet _Parameters;
		/// <summary>
		/// Called with the last modifiers to rerun the caller's pointer handling. It is set to null
		/// in Dispose so late events invoke nothing.
		/// </summary>
		private Action<ModifierKeys> _Refresh;
		private ViewportController _LastView;
		private Point _LastScreen;
		private ModifierKeys _LastModifiers;
		private bool _HasPointer;
		private bool _Disposed;
		private bool _Refreshing;
		private bool _RefreshPending;
		/// <summary>
		/// Every accepted refresh request increments this. TryGetPoint compares the value before
		/// and after resolving to see whether a request was raised during resolution.
		/// </summary>
		private long _RefreshRequestVersion;
        private AIS_Point _Marker;
		private readonly IHudManager _PointHud;
		private LabelHudElement _PointHint;

		internal AIS_Point Marker => _Marker;
		internal bool HasGridCandidate { get; private set; }
		internal Pnt InputPoint { get; private set; }
		internal Pnt EffectivePoint { get; private set; }

        internal PrimitiveGridSnap(WorkspaceController owner, InteractiveContext context,
            Action<ModifierKeys> refresh)
        {
            _Owner = owner;
            _Context = context;
            _Workspace = owner.Workspace;
            _Model = _Workspace.Model;
            _EditorState = context.EditorState;
            _Parameters = context.Parameters.Get<ViewportParameterSet>();
            _Refresh = refresh;
            _PointHud = owner.HudManager;
            _Workspace.GridChanged += _GridChanged;
            _Workspace.GuidesChanged += _GridChanged;
            _Owner.PropertyChanged += _OwnerChanged;
            _Owner.PrimitivePointerUnavailable += _PointerUnavailable;
            _EditorState.PropertyChanged += _EditorStateChanged;
            _Parameters.ParameterChanged += _ParameterChanged;
        }

		/// <summary>
		/// True only while neither this instance nor the owner is disposed, and the global
		/// interactive and core contexts still refer to the controller, workspace and model
		/// captured at construction. Entry points check it so an instance left over from another
		/// document clears its feedback instead of drawing.
		/// </summary>
		private bool _IsOwnerCurrent()
			=> !_Disposed && !_Owner.IsDisposed && _Model is not null && InteractiveContext.Current == _Context
				&& _Context.WorkspaceController == _Owner && _Context.Workspace == _Workspace
				&& _Context.Document == _Model && CoreContext.Current?.Document == _Model
				&& _Workspace.Model == _Model;

		internal bool TryGetPoint(MouseEventData data, Pln plane, out Pnt point)
		{
			point = default;
			// Events from a viewport of another controller, or arriving while the owner is not
			// current, clear feedback and yield no point.
			if (!_IsOwnerCurrent() || data?.ViewportController?.WorkspaceController != _Owner) { ClearFeedback(); return false; }
			// When the pointer enters another viewport, the view handlers move with it. View
			// changes and refresh completions then come only from the view that owns _LastScreen,
			// and a pending refresh for the old view is dropped.
			if (!ReferenceEquals(_LastView, data.ViewportController))
			{
				if (_LastView is not null)
				{
					_LastView.PropertyChanged -= _ViewChanged;
					_LastView.PrimitivePointerRefreshCompleted -= _PointerRefreshCompleted;
				}
				_RefreshPending = false;
				_LastView = data.ViewportController;
				_LastView.PropertyChanged += _ViewChanged;
				_LastView.PrimitivePointerRefreshCompleted += _PointerRefreshCompleted;
			}
			_LastScreen = data.ScreenPoint;
			_LastModifiers = data.ModifierKeys;
			_HasPointer = true;
			var singleDispatchVersion = _RefreshRequestVersion;
			var resolved = _Resolve(plane, out point, data.PlaneProjection);
			// If no refresh was requested while resolving, this result already reflects the
			// current state, so a deferred pending refresh is cancelled. A request raised inside
			// _Resolve keeps it pending.
			if (singleDispatchVersion == _RefreshRequestVersion) _RefreshPending = false;
			return resolved;
		}

		/// <summary>
		/// Re-resolves the stored view and screen point without a supplied projection. The
		/// modifiers are only stored for later refresh callbacks; _Resolve does not read them.
		/// </summary>
		internal bool TryRefresh(Pln plane, ModifierKeys modifiers, out Pnt point)
		{ _LastModifiers = modifiers; return _Resolve(plane, out point); }

		private bool _Resolve(Pln plane, out Pnt point, PointerPlaneProjection projection = null)
		{
			point = default;
			// Candidate state is cleared first so that every early return leaves no stale grid or
			// drawing-point candidate.
			HasGridCandidate = false;
			DrawingPoint = default;
			var view = _LastView;
			// The stored screen point must be finite and lie in [0, width) x [0, height); in an
			// 800x600 view, X = 800 is rejected. Active navigation or a missing or disposed V3d
			// view also yields no point.
			if (!_IsOwnerCurrent() || !_HasPointer || view is null || !view.HasRenderWindow
				|| view.IsPointerNavigationActive || view.V3dView is null || view.V3dView.IsDisposed()
				|| !double.IsFinite(_LastScreen.X) || !double.IsFinite(_LastScreen.Y)
				|| _LastScreen.X < 0 || _LastScreen.Y < 0
				|| _LastScreen.X >= view.ScreenSize.Item1 || _LastScreen.Y >= view.ScreenSize.Item2)
			{ ClearFeedback(); return false; }
			projection = PointerPlaneProjection.For(view, _LastScreen, projection);
			// A ray that misses the plane, or an intersection that is not finite, gives no point
			// and clears feedback.
			if (!projection.TryGetPoint(plane, out point) || !WorkspaceGridMath.Finite(point)) { ClearFeedback(); return false; }
			InputPoint = EffectivePoint = point;
			// Drawing-point snapping beats the grid: a hit replaces the plane point and returns at
			// once. The tolerance is the pixel tolerance times the DPI scale times 1.5, so 4 px at
			// scale 1.25 gives 7.5 px.
			if (_EditorState.SnappingEnabled && DrawingPointSnap.TryFind(
				_Owner, view, plane, _LastScreen, _Parameters.SelectionPixelTolerance * view.DpiScale * 1.5,
					_EditorState.SnapToVertexSelected, _EditorState.SnapToMidpointSelected,
					_EditorState.SnapToCenterSelected, _EditorState.SnapToEdgeSelected, out var drawingPoint, projection))
			{
				DrawingPoint = drawingPoint;
				point = InputPoint = EffectivePoint = drawingPoint.Point;
				return true;
			}
			// The plane point is converted to plane (u, v) parameters, moved to a grid point,
			// mapped back to world space and projected to the screen. The grid point is kept only
			// if it lies within the same pixel tolerance of the cursor, so a distant node cannot
			// capture it.
			if (_EditorState.SnappingEnabled && _Owner.GridSnapEnabled)
			{
				var provisional = plane.Parameters(point);
				if (_Owner.TryComputeGridPoint(provisional, out var gridPoint, true))
				{
					var world = plane.Value(gridPoint);
					var tolerance = _Parameters.SelectionPixelTolerance * view.DpiScale * 1.5;
					if (WorkspaceGridMath.Finite(world) && double.IsFinite(tolerance) && tolerance >= 0
						&& view.PointToScreen(world, out var sx, out var sy))
					{
						var dx = sx - _LastScreen.X;
						var dy = sy - _LastScreen.Y;
						// A node projected 3 px right and 4 px down is 5 px away, so it is
						// accepted with a 7.5 px tolerance.
						if (Math.Sqrt(dx * dx + dy * dy) <= tolerance)
						{ HasGridCandidate = true; point = world; InputPoint = EffectivePoint = point; }
					}
				}
			}
			// Without a grid candidate the marker and hint are removed, but the unsnapped plane
			// point still counts as a valid result.
			if (!HasGridCandidate) _RemoveMarker();
			return true;
		}

		/// <summary>
		/// Stores the point the caller finally uses. The marker is shown only while a grid or
		/// drawing-point candidate exists and this point equals InputPoint within
		/// Precision.Confusion; any other point removes it.
		/// </summary>
		internal void SetEffectivePoint(Pnt point)
		{
			EffectivePoint = point;
			if (!_IsOwnerCurrent() || (!HasGridCandidate && !HasDrawingPointCandidate)
				|| !WorkspaceGridMath.Finite(point) || point.Distance(InputPoint) > Precision.Confusion()) { _RemoveMarker(); return; }
			var context = _Owner.AisContext;
			// Without a live AIS context or render window, the marker is left untouched.
			if (context is null || context.IsDisposed() || _LastView?.HasRenderWindow != true) return;
			// The marker is created once, displayed in Z layer -4 and deactivated so selection
			// ignores it. Later calls only move its geometry.
			if (_Marker is null)
			{
				_Marker = new AIS_Point(new Geom_CartesianPoint(point));
				_Marker.SetZLayer(-4);
				context.Display(_Marker, false);
				context.Deactivate(_Marker);
			}
			else _Marker.SetComponent(new Geom_CartesianPoint(point));
			// The aspect is set before Redisplay so that a change between drawing-point styles and
			// the plain grid style appears in the same redraw.
			_UpdateDrawingPointFeedback();
			context.Redisplay(_Marker, false);
			_Owner.Invalidate(false, false);
		}

		internal void ClearFeedback()
		{
			HasGridCandidate = false; DrawingPoint = default; _RemoveMarker();
		}

		/// <summary>
		/// Forgets the pointer and detaches from the last view. It runs when the owner reports the
		/// pointer unavailable and from Dispose.
		/// </summary>
		internal void Reset()
		{
			_HasPointer = false;
			_RefreshPending = false;
			if (_LastView is not null)
			{
				_LastView.PropertyChanged -= _ViewChanged;
				_LastView.PrimitivePointerRefreshCompleted -= _PointerRefreshCompleted;
			}
			_LastView = null; EffectivePoint = default; InputPoint = default;
			ClearFeedback();
		}

        /// <summary>
        /// The field is cleared before removal, so a reentrant call finds no marker. The native
        /// marker is disposed even if removal from the context throws. The hint label is removed
        /// even when no marker exists, but the viewport is invalidated only if a marker existed.
        /// </summary>
        private void _RemoveMarker()
        {
			_RemovePointHint();
			var marker = _Marker; _Marker = null;
			if (marker is null) return;
			try
			{
				var context = _Owner.AisContext;
				if (context is not null && !context.IsDisposed()) context.Remove(marker, false);
			}
			finally { marker.Dispose(); }
            _Owner.Invalidate(false, false);
        }

		/// <summary>
		/// Outside pointer state or ownership, requests are ignored. While the view defers
		/// primitive pointer refreshes, a request only becomes pending and is replayed by
		/// _PointerRefreshCompleted. _Refreshing blocks re-entry when the callback itself raises
		/// change events.
		/// </summary>
		private void _RequestRefresh()
		{
			if (!_HasPointer || !_IsOwnerCurrent()) return;
			_RefreshRequestVersion++;
			if (_LastView?.IsPrimitivePointerRefreshDeferred == true) { _RefreshPending = true; return; }
			if (_Refreshing) return;
			_RefreshPending = false;
			_Refreshing = true;
			try { _Refresh?.Invoke(_LastModifiers); }
			finally { _Refreshing = false; }
		}

		/// <summary>
		/// Replays a pending refresh only for the view it was recorded for. If the owner is no
		/// longer current, the pending request is dropped.
		/// </summary>
		private void _PointerRefreshCompleted(ViewportController view)
		{
			if (!_RefreshPending || !ReferenceEquals(view, _LastView)) return;
			if (!_IsOwnerCurrent()) { _RefreshPending = false; return; }
			_RequestRefresh();
		}

		/// <summary>
		/// Grid and guide changes share this handler and are filtered to this workspace.
		/// </summary>
		private void _GridChanged(Workspace sender)
		{ if (ReferenceEquals(sender, _Workspace)) _RequestRefresh(); }
		private void _OwnerChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{ if (ReferenceEquals(sender, _Owner) && (e.PropertyName == nameof(WorkspaceController.GridSnapEnabled) || e.PropertyName == nameof(WorkspaceController.VisualGridMultiplier))) _RequestRefresh(); }
		/// <summary>
		/// Any change to the snap master switch or a snap-kind option re-resolves the last pointer.
		/// </summary>
		private void _EditorStateChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{ if (ReferenceEquals(sender, _EditorState) && (e.PropertyName == nameof(EditorState.SnappingEnabled)
			|| e.PropertyName == nameof(EditorState.SnapToGridSelected) || e.PropertyName == nameof(EditorState.SnapToVertexSelected)
			|| e.PropertyName == nameof(EditorState.SnapToMidpointSelected) || e.PropertyName == nameof(EditorState.SnapToCenterSelected)
			|| e.PropertyName == nameof(EditorState.SnapToEdgeSelected))) _RequestRefresh(); }
		/// <summary>
		/// Only the selection pixel tolerance matters here, because it sets both snap radii in
		/// _Resolve.
		/// </summary>
		private void _ParameterChanged(ParameterSet set, string key)
		{ if (ReferenceEquals(set, _Parameters) && key == "SelectionPixelTolerance") _RequestRefresh(); }
		/// <summary>
		/// DPI scale, screen size and pixel size feed the tolerance, the bounds check and the
		/// screen projection, so changes to them re-resolve the pointer.
		/// </summary>
		private void _ViewChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{ if (ReferenceEquals(sender, _LastView) && (e.PropertyName == nameof(ViewportController.DpiScale)
			|| e.PropertyName == nameof(ViewportController.ScreenSize) || e.PropertyName == nameof(ViewportController.PixelSize))) _RequestRefresh(); }
		private void _PointerUnavailable(ViewportController view)
		{ if (!_Disposed && ReferenceEquals(view, _LastView)) Reset(); }

        /// <summary>
        /// A second call does nothing. It unhooks every constructor subscription, then Reset
        /// detaches the view handlers and removes the marker and hint.
        /// </summary>
        public void Dispose()
        {
            if (_Disposed) return;
            _Disposed = true;
			_Refresh = null;
            _Workspace.GridChanged -= _GridChanged;
            _Workspace.GuidesChanged -= _GridChanged;
			_Owner.PropertyChanged -= _OwnerChanged;
            _Owner.PrimitivePointerUnavailable -= _PointerUnavailable;
			_EditorState.PropertyChanged -= _EditorStateChanged;
			_Parameters.ParameterChanged -= _ParameterChanged;
            Reset();
        }

		internal DrawingSnapPoint DrawingPoint { get; private set; }
		/// <summary>
		/// True when the last resolve kept a drawing-point snap; its Kind also selects the marker
		/// aspect and hint text.
		/// </summary>
		internal bool HasDrawingPointCandidate => DrawingPoint.Kind != DrawingSnapKind.None;
		internal LabelHudElement PointHint => _PointHint;

		/// <summary>
		/// A drawing-point candidate gets a kind-specific, DPI-scaled aspect and a localized hint
		/// label, which is created once and added to the HUD. A plain grid candidate gets a black
		/// O-plus marker of scale 2 and no hint.
		/// </summary>
		private void _UpdateDrawingPointFeedback()
		{
			_Marker.Attributes().SetPointAspect(HasDrawingPointCandidate
				? DrawingSnapFeedback.Aspect(DrawingPoint.Kind, _LastView.DpiScale)
				: new Prs3d_PointAspect(Aspect_TypeOfMarker.Aspect_TOM_O_PLUS, Color.Black.ToQuantityColor(), 2));
			if (!HasDrawingPointCandidate) { _RemovePointHint(); return; }
			var key = DrawingSnapFeedback.HintKey(DrawingPoint.Kind);
			if (_PointHint is null)
			{
				_PointHint = new LabelHudElement { IsHitTestVisible = false, Focusable = false };
				_PointHud?.AddElement(_PointHint);
			}
			// The text is set on every call because the snap kind can change while the same label
			// stays.
			_PointHint.Text = Tr.T(key);
		}

		private void _RemovePointHint()
		{
			var hint = _PointHint; _PointHint = null;
			if (hint is null) return; _PointHud?.RemoveElement(hint); hint.Dispose();
		}
	}
}
