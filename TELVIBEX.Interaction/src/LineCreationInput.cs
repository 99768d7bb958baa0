/*
 * Turns the pointer position during line drawing into a point on a given plane, and shows a
 * marker, a hint label and a dashed projection line as feedback. The point comes from endpoint
 * candidates, from entity snapping on picked AIS objects, or from a PrimitiveGridSnap. Callers
 * pass mouse events to TryGetPoint, which caches the view, the screen position and the modifiers,
 * or re-run that cached position with TryRefresh, then may call SetEffectivePoint to draw
 * feedback. Each Reset bumps a pointer version, and together with identity checks on the owner and
 * context this lets a resolve in progress give up once state has changed. Changes to snapping
 * settings, the active viewport or pointer availability trigger a refresh or a reset.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction;

/// <summary>
/// Owns the object marker, hint label and projection line it adds to the AIS context and HUD, plus
/// the grid snap; these are released through _RemoveObjectFeedback, Reset and Dispose.
/// </summary>
sealed class LineCreationInput : IDisposable
{
	readonly WorkspaceController _Owner; readonly InteractiveContext _Context;
	readonly Workspace _Workspace;
	readonly Model _Model;readonly Snap3D _ObjectSnap;
	readonly Func<IReadOnlyList<Pnt>> _EndpointCandidates;
	readonly PrimitiveGridSnap _Grid;
	Action<ModifierKeys> _Refresh; Action _Unavailable;
	ViewportController _LastView; Point _LastScreen; ModifierKeys _LastModifiers;
	/// <summary>
	/// _Resolving and _Refreshing block re-entry: a refresh asked for during a resolve is dropped,
	/// and a refresh callback cannot start another refresh. _PointerVersion grows on every Reset so
	/// stale resolves can notice.
	/// </summary>
	bool _HasPointer; bool _Disposed; bool _Resolving; bool _Refreshing; int _PointerVersion;
	/// <summary>
	/// _ObjectSource is the snap location on the object before projection onto the plane; when it
	/// differs from the plane point, a dashed line joins the two.
	/// </summary>
	Pnt _ObjectSource; AIS_Point _ObjectMarker; AIS_Line _ProjectionLine;
	DrawingSnapKind _ObjectKind;
	LabelHudElement _ObjectHint;

	/// <summary>
	/// While an object or endpoint candidate exists, the marker reported is this class's own;
	/// otherwise it is the grid snap's marker.
	/// </summary>
	internal AIS_Point Marker => HasObjectCandidate ? _ObjectMarker : _Grid.Marker;
	internal AIS_Line ProjectionLine => _ProjectionLine;
	internal bool HasObjectCandidate { get; private set; }
	internal bool HasEndpointCandidate { get; private set; }
	internal bool HasGridCandidate => _Grid.HasGridCandidate;
	internal bool HasDrawingCandidate => _Grid.HasDrawingPointCandidate;
	internal Pnt InputPoint { get; private set; }
	internal Pnt EffectivePoint { get; private set; }

	internal LineCreationInput(WorkspaceController owner, InteractiveContext context,
		Snap3D objectSnap,
		Action<ModifierKeys> refresh, Action unavailable,
		Func<IReadOnlyList<Pnt>> endpointCandidates = null)
	{
		_Owner = owner;
		_Context = context;
		_Workspace = owner.Workspace;
		_Model = _Workspace.Model;
		_ObjectSnap = objectSnap;
		_EndpointCandidates = endpointCandidates;
		_Refresh = refresh;
		_Unavailable = unavailable;
		_Grid = new PrimitiveGridSnap(owner, context, _RequestRefresh);
		_Context.EditorState.PropertyChanged += _EditorStateChanged;
		_Owner.PropertyChanged += _OwnerChanged;
		_Owner.PrimitivePointerUnavailable += _PointerUnavailable;
	}

	/// <summary>
	/// True only while this instance and its owner are alive and the current context still refers
	/// to the controller, document and workspace captured in the constructor; any switch makes
	/// later steps bail out.
	/// </summary>
	bool _IsOwnerCurrent()
		=> !_Disposed && !_Owner.IsDisposed &&
		   ReferenceEquals(InteractiveContext.Current, _Context) &&
		   ReferenceEquals(_Context.WorkspaceController, _Owner) &&
		   ReferenceEquals(_Context.Document, _Model) &&
		   ReferenceEquals(_Context.Workspace, _Workspace) &&
		   ReferenceEquals(_Workspace.Model, _Model);

	/// <summary>
	/// An event from a viewport of another controller resets all pointer state, so a later
	/// TryRefresh cannot resolve stale data. On success the screen position and modifiers are
	/// cached.
	/// </summary>
	internal bool TryGetPoint(MouseEventData data, Pln plane, out Pnt point)
	{
		point = default;
		if (!_IsOwnerCurrent() || data?.ViewportController is null ||
		    !ReferenceEquals(data.ViewportController.WorkspaceController, _Owner))
		{
			Reset();
			return false;
		}

		_LastView = data.ViewportController;
		_LastScreen = data.ScreenPoint;
		_LastModifiers = data.ModifierKeys;
		_HasPointer = true;
		return _Resolve(plane, out point, data.PlaneProjection);
	}

	/// <summary>
	/// Re-resolves the cached screen position with new modifiers, e.g. after a key press without
	/// mouse movement; fails when no pointer was recorded since the last Reset.
	/// </summary>
	internal bool TryRefresh(Pln plane, ModifierKeys modifiers, out Pnt point)
	{
		_LastModifiers = modifiers;
		return _Resolve(plane, out point);
	}

	/// <summary>
	/// Sources are tried in order: endpoint candidates, then entity snapping if no endpoint hit,
	/// then the grid. A grid drawing-point candidate overrides entity snapping but not an endpoint;
	/// the plain grid point is only a fallback.
	/// </summary>
	bool _Resolve(Pln plane, out Pnt point, PointerPlaneProjection projection = null)
	{
		point = default;
		ViewportController view = _LastView;
		// Bounds example: for a screen size of 800x600, X must lie in [0,800) and Y in [0,600);
		// NaN or negative coordinates clear feedback instead.
		if (_Resolving || !_IsOwnerCurrent() || !_HasPointer || view is null ||
		    !view.HasRenderWindow || view.IsPointerNavigationActive ||
		    view.V3dView is null || view.V3dView.IsDisposed() ||
		    !double.IsFinite(_LastScreen.X) || !double.IsFinite(_LastScreen.Y) ||
		    _LastScreen.X < 0 || _LastScreen.Y < 0 ||
		    _LastScreen.X >= view.ScreenSize.Item1 || _LastScreen.Y >= view.ScreenSize.Item2)
		{
			ClearFeedback();
			return false;
		}

		_Resolving = true;
		int version = _PointerVersion;
		try
		{
			// Flags from the previous resolve are cleared first so an early return leaves no stale
			// candidate.
			HasEndpointCandidate = HasObjectCandidate = false;
			EndpointIndex = -1;
			_ObjectSnap.Reset();
			if (!_IsInputCurrent(version)) return false;
			MouseEventData data = new();
			data.Set(in view, in _LastScreen, Pnt.Origin, in _LastModifiers);
			data.BeginPlaneProjection(projection);

			// 以鼠标附近拾取的 AIS 交互对象作为输入点的一等来源。
			//
			// 源点吸附置于网格之前：顶点与图纸点 (0,0) 重合时网格会抢吸，截面图
			// 中间的端点就无法连接。图纸截面已内嵌在视口中，端点应优先于网格。
			if (_Context.EditorState.SnappingEnabled && _Context.EditorState.SnapToVertexSelected &&
			    _TryEndpoint(view, plane, out point))
			{
				_ObjectSource = point;
				HasObjectCandidate = HasEndpointCandidate = true;
			}

			// 只执行常规实体吸附。
			if (_Context.EditorState.SnappingEnabled && !HasEndpointCandidate)
			{
				// As after every outside call below, the version is rechecked so work stops once
				// the pointer was reset meanwhile.
				_Owner.Selection.Update();
				if (!_IsInputCurrent(version)) return false;
				AIS_InteractiveObject detected = null; TopoDS_Shape shape = null;
				try
				{
					// Convert.ToInt32 rounds half to even, e.g. 10.5 gives 10 and 11.5 gives 12.
					int pickX = Convert.ToInt32(_LastScreen.X);
					int pickY = Convert.ToInt32(_LastScreen.Y);
					if (AisHelper.PickFromContext(_Owner.AisContext, pickX, pickY, view.V3dView,
					                              out detected, out shape))
					{
						data.SetDetectedElement(detected,
							_Owner.VisualObjects.GetEntity(detected), shape);
						SnapInfo3D target = _ObjectSnap.SnapWithPickAxis(data,
							view.ScreenToViewAxis(pickX, pickY));
						if (!_IsInputCurrent(version)) return false;
						if (target.Mode != SnapModes.None && target.Point.Finite())
						{
							// The snap point is projected onto the plane by evaluating its own
							// plane parameters; the unprojected point is kept for the projection
							// line.
							Pnt snapped = plane.Value(plane.Parameters(target.Point));
							if (snapped.Finite())
							{
								point = snapped;
								_ObjectSource = target.Point;
								// Only vertex mode maps to ObjectVertex; every other snap mode
								// uses the curve feedback kind.
								_ObjectKind = target.Mode == SnapModes.Vertex
									? DrawingSnapKind.ObjectVertex
									: DrawingSnapKind.Curve;
								HasObjectCandidate = true;
							}
						}
					}
				}
				finally
				{
					// Detached from the event data and disposed whether or not picking or snapping
					// succeeded.
					data.DetectedElements.Clear();
					shape?.Dispose();
					detected?.Dispose();
				}
			}

			bool gridHit = _Grid.TryGetPoint(data, plane, out Pnt gridPoint);
			if (!_IsInputCurrent(version)) return false;
			if (!HasEndpointCandidate && _Grid.HasDrawingPointCandidate)
			{
				// 图纸点候选优先于实体吸附，端点吸附除外。
				HasObjectCandidate = false;
				_ObjectSnap.Reset();
				_RemoveObjectFeedback();
				point = gridPoint;
			}
			else if (HasObjectCandidate)
			{
				// The object candidate wins here, so grid feedback is hidden to avoid two markers.
				_Grid.ClearFeedback();
			}
			else
			{
				_ObjectSnap.Reset();
				_RemoveObjectFeedback();
				// No snap and no grid hit: resolving fails and neither InputPoint nor
				// EffectivePoint is updated.
				if (!gridHit) return false;
				point = gridPoint;
			}
			if (!_IsInputCurrent(version)) return false;
			// Both start equal; SetEffectivePoint may later move EffectivePoint away from
			// InputPoint.
			InputPoint = EffectivePoint = point;
			return true;
		}
		finally { _Resolving = false; }
	}

	/// <summary>命中的端点候选下标，-1 表示非端点吸附。</summary>
	internal int EndpointIndex { get; private set; } = -1;

	/// <summary>
	/// 在端点吸附候选中寻找鼠标附近的点。
	/// </summary>
	bool _TryEndpoint(ViewportController view, Pln plane, out Pnt point)
	{
		point = default;
		IReadOnlyList<Pnt> candidates = _EndpointCandidates?.Invoke();
		if (candidates is null) return false;
		ViewportParameterSet pixels = _Context.Parameters.Get<ViewportParameterSet>();
		// Example: a tolerance of 4 px at DpiScale 1.25 gives 7.5 px, compared as 56.25 against
		// squared pixel distances.
		double threshold = pixels.SelectionPixelTolerance * view.DpiScale * 1.5;
		if (!double.IsFinite(threshold) || threshold < 0) return false;
		double best = threshold * threshold;
		bool chosen = false;
		for (int i = 0; i < candidates.Count; i++)
		{
			Pnt candidate = candidates[i];
			if (!candidate.Finite() ||
			    !view.PointToScreen(candidate, out int sx, out int sy)) continue;
			double dx = sx - _LastScreen.X, dy = sy - _LastScreen.Y;
			double distance = dx * dx + dy * dy;
			// Equal distances pass, so a later candidate at the same distance replaces an earlier
			// one and EndpointIndex ends at the last such index.
			if (distance > best) continue;
			Pnt projected = plane.Value(plane.Parameters(candidate));
			if (!projected.Finite()) continue;
			best = distance; point = projected; EndpointIndex = i; chosen = true;
		}
		return chosen;
	}

	bool _IsInputCurrent(int version)
		=> _IsOwnerCurrent() && _HasPointer && version == _PointerVersion;

	internal void SetEffectivePoint(Pnt point)
	{
		EffectivePoint = point;
		// EffectivePoint is stored even here, but feedback stays only when it matches InputPoint
		// within Precision.Confusion; a moved or non-finite point clears all feedback.
		if (!_IsOwnerCurrent() || !point.Finite() || point.Distance(InputPoint) > Precision.Confusion())
		{
			ClearFeedback();
			return;
		}
		if (!HasObjectCandidate)
		{
			_RemoveObjectFeedback();
			_Grid.SetEffectivePoint(point);
			return;
		}

		_Grid.ClearFeedback();
		AIS_InteractiveContext ctx = _Owner.AisContext;
		if (ctx is null || ctx.IsDisposed() ||
		    _LastView?.HasRenderWindow != true) return;
		if (_ObjectMarker is null)
		{
			_ObjectMarker = new AIS_Point(new Geom_CartesianPoint(point));
			// Endpoint hits get an O marker in the filtered-subshape colour; other object snaps
			// start as black OPlus and get their kind-specific aspect below.
			_ObjectMarker.Attributes()!.SetPointAspect(new Prs3d_PointAspect(
				HasEndpointCandidate ? Aspect_TypeOfMarker.O : Aspect_TypeOfMarker.OPlus,
				(HasEndpointCandidate ? Colors.FilteredSubshapes : Color.Black).ToQuantityColor(), 2));
			_ObjectMarker.SetZLayer(-4);
			ctx.Display(_ObjectMarker, false);
			// Deactivated so later picks cannot detect the feedback marker itself.
			ctx.Deactivate(_ObjectMarker);
		}
		else
		{
			_ObjectMarker.Attributes()!.SetPointAspect(new Prs3d_PointAspect(
				HasEndpointCandidate ? Aspect_TypeOfMarker.O : Aspect_TypeOfMarker.OPlus,
				(HasEndpointCandidate ? Colors.FilteredSubshapes : Color.Black).ToQuantityColor(), 2));
			_ObjectMarker.SetComponent(new Geom_CartesianPoint(point));
			ctx.Redisplay(_ObjectMarker, false);
		}
		if (HasEndpointCandidate)
		{
			// Endpoint snaps show no hint label, so one left from an earlier entity snap is
			// removed.
			if (_ObjectHint is not null)
			{
				_Owner.HudManager?.RemoveElement(_ObjectHint);
				_ObjectHint.Dispose();
				_ObjectHint = null;
			}
		}
		else
		{
			_ObjectMarker.Attributes()!.SetPointAspect(
				DrawingSnapFeedback.Aspect(_ObjectKind, _LastView.DpiScale));
			if (_ObjectHint is null)
			{
				_ObjectHint = new LabelHudElement
				{
					IsHitTestVisible = false,
					Focusable = false
				};
				_Owner.HudManager?.AddElement(_ObjectHint);
			}
			_ObjectHint.Text = Tr.T(DrawingSnapFeedback.HintKey(_ObjectKind));
		}
		ctx.Redisplay(_ObjectMarker, false);
		// The dashed line is only kept while the object point and its plane projection differ by
		// more than Precision.Confusion.
		if (_ObjectSource.Distance(point) > Precision.Confusion())
		{
			Geom_CartesianPoint source = new(_ObjectSource), target = new(point);
			if (_ProjectionLine is null)
			{
				_ProjectionLine = new AIS_Line(source, target);
				_ProjectionLine.Attributes()!.SetLineAspect(new Prs3d_LineAspect(
					Color.Black.ToQuantityColor(), Aspect_TypeOfLine.Dash, 1));
				ctx.Display(_ProjectionLine, false);
				ctx.Deactivate(_ProjectionLine);
			}
			else
			{
				_ProjectionLine.SetPoints(source, target);
				ctx.Redisplay(_ProjectionLine, false);
			}
		}
		else
		{
			_RemoveProjectionLine();
		}

		_Owner.Invalidate();
	}

	/// <summary>
	/// Drops candidates and all feedback but keeps the cached pointer, so TryRefresh still works
	/// afterwards.
	/// </summary>
	internal void ClearFeedback()
	{
		HasObjectCandidate = HasEndpointCandidate = false;
		EndpointIndex = -1;
		_ObjectSnap.Reset();
		_Grid.ClearFeedback();
		_RemoveObjectFeedback();
	}

	internal void Reset()
	{
		// Marks any resolve currently inside outside code as stale before the pointer is
		// forgotten.
		_PointerVersion++;
		_HasPointer = false;
		_LastView = null;
		_Grid.Reset();
		EffectivePoint = InputPoint = default;
		ClearFeedback();
	}

	void _RemoveObjectFeedback()
	{
		if (_ObjectHint is not null)
		{
			_Owner.HudManager?.RemoveElement(_ObjectHint);
			_ObjectHint.Dispose();
			_ObjectHint = null;
		}
		// The field is cleared before removal and disposal happens in finally, so a throwing
		// Remove leaves no reference to a disposed marker.
		AIS_Point marker = _ObjectMarker;
		_ObjectMarker = null;
		if (marker is not null)
		{
			try
			{
				AIS_InteractiveContext ctx = _Owner.AisContext;
				if (ctx is not null && !ctx.IsDisposed()) ctx.Remove(marker, false);
			}
			finally { marker.Dispose(); }
		}
		_RemoveProjectionLine();
		// A redraw is requested only when a marker was removed; the projection line helper
		// requests its own.
		if (marker is not null) _Owner.Invalidate();
	}

	void _RemoveProjectionLine()
	{
		AIS_Line line = _ProjectionLine;
		_ProjectionLine = null;
		if (line is null) return;
		try
		{
			AIS_InteractiveContext ctx = _Owner.AisContext;
			if (ctx is not null && !ctx.IsDisposed()) ctx.Remove(line, false);
		}
		finally { line.Dispose(); }
		_Owner.Invalidate();
	}

	/// <summary>
	/// Given to the grid snap as its refresh callback; ignored during a resolve or refresh, without
	/// a pointer, or after the owner changed.
	/// </summary>
	void _RequestRefresh(ModifierKeys modifiers)
	{
		if (_Refreshing || _Resolving || !_HasPointer || !_IsOwnerCurrent()) return;
		_Refreshing = true;
		try { _Refresh?.Invoke(modifiers); }
		finally { _Refreshing = false; }
	}

	void _EditorStateChanged(object sender, PropertyChangedEventArgs e)
	{
		// Only snapping-related properties matter: the selection is invalidated for the new modes,
		// then the last position is re-resolved with the last modifiers.
		if (!ReferenceEquals(sender, _Context.EditorState)) return;
		if (e.PropertyName != nameof(EditorState.SnappingEnabled) &&
		    e.PropertyName != nameof(EditorState.SnapToVertexSelected) &&
		    e.PropertyName != nameof(EditorState.SnapToMidpointSelected) &&
		    e.PropertyName != nameof(EditorState.SnapToCenterSelected) &&
		    e.PropertyName != nameof(EditorState.SnapToEdgeSelected)) return;
		_Owner.Selection.Invalidate();
		_RequestRefresh(_LastModifiers);
	}

	void _PointerUnavailable(ViewportController view)
	{
		// Only the viewport that supplied the last pointer position triggers a reset.
		if (_Disposed || !ReferenceEquals(view, _LastView)) return;
		Reset();
		_Unavailable?.Invoke();
	}

	void _OwnerChanged(object sender, PropertyChangedEventArgs e)
	{
		// Any change of the active viewport drops the pointer and tells the caller through the
		// unavailable callback.
		if (_Disposed || !ReferenceEquals(sender, _Owner) ||
		    e.PropertyName != nameof(WorkspaceController.ActiveViewport)) return;
		Reset();
		_Unavailable?.Invoke();
	}

	public void Dispose()
	{
		// A second call returns at once; callbacks and handlers are dropped before Reset so no
		// refresh or unavailable notice reaches the caller afterwards.
		if (_Disposed) return;
		_Disposed = true;
		_Refresh = null;
		_Unavailable = null;
		_Owner.PrimitivePointerUnavailable -= _PointerUnavailable;
		_Owner.PropertyChanged -= _OwnerChanged;
		_Context.EditorState.PropertyChanged -= _EditorStateChanged;
		Reset();
		_Grid.Dispose();
	}
}
