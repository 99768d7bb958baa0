/*
 * Lets the user reshape a star-style polygon by dragging its outer and inner vertex markers, with
 * a live preview. Positions are built in a normalized frame whose origin is the centre of the
 * corner points, with axes Point0→Point1 (u) and Point0→Point3 (v); they are then lifted to world
 * space through the body's transformation. Dragging an outer marker rotates and scales the four
 * corner points about that centre while every inner vertex stays where it was. Dragging an inner
 * marker rotates and scales all inner vertices together while the outer ones stay frozen. On
 * mouse-up the new inner positions become per-vertex offsets and radius ratios on the polygon, and
 * the change is committed.
 */
using System;

using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// 内部/外部ノードの変形
/// </summary>
public sealed class PolygonNodeEditTool : Tool
{
	/// <summary>
	/// The edited shape; it is non-null because the constructor rejects null.
	/// </summary>
	private readonly Polygon _Poly;

	internal Polygon TargetShape => _Poly;

	/// <summary>
	/// One marker per side, at least three, indexed by vertex; outer markers are blue and inner
	/// markers are green.
	/// </summary>
	private Marker[] _OuterMarkers;
	private Marker[] _InnerMarkers;
	/// <summary>
	/// While a drag is active this holds 2n lines: entry 2i joins outer i to inner i, and entry
	/// 2i+1 joins inner i to outer i+1, tracing the star outline.
	/// </summary>
	private HintLine[] _PreviewEdges; // 各ノードのinner-outer接続線

	/// <summary>
	/// -1 when idle; otherwise the hit outer index i, or n+i for inner vertex i. The preview
	/// methods test for &gt;= 0 to decide whether to freeze or use the pinned points.
	/// </summary>
	private int _Dragging = -1;
	private bool _IsInner;
	private int _NodeIndex;

	// 変形の起点
	private Pnt2d _Center0;
	private Pnt2d _InitialMouse;
	/// <summary>
	/// Angle and distance of the grabbed vertex from the frame centre at mouse-down. Mouse moves
	/// are measured against these to get the drag's rotation and scale.
	/// </summary>
	private double _InitialNodeAngle;
	private double _InitialNodeRho;

	// ドラッグ開始時点の形（inner-outer線影響評価用）
	private double _OuterRot0;
	private double _InnerOff0;
	private double _InnerRatio0;
	private double _InnerRho0;

	// ドラッグ開始時点の全頂点位置（不変）
	private Pnt2d[] _PinnedInnerLocal;
	private Pnt2d[] _PinnedOuterLocal;

	// プレビュー用の変形パラメータ
	private double _PreviewOuterAngle;
	private double _PreviewOuterScale;
	private double _PreviewInnerAngle;
	private double _PreviewInnerScale;

	private double _PreviewInnerOff;
	private double _PreviewInnerRatio;

	public PolygonNodeEditTool(Polygon poly)
	{
		_Poly = poly ?? throw new ArgumentNullException(nameof(poly));
	}

	protected override bool OnStart()
	{
		_RebuildMarkers();
		_ResetPreviewToShape();
		_UpdateMarkerPositions();
		_Poly.PropertyChanged += _OnPolyPropertyChanged;
		SetHintMessage(Strings.Hint_PolygonNodeEdit);
		SetCursor(Cursors.WorkingPlane);
		WorkspaceController.Invalidate(false, false);
		return true;
	}

	protected override void Cleanup()
	{
		_Poly.PropertyChanged -= _OnPolyPropertyChanged;
		_DisposePreviewEdges();
		_DisposeMarkers();
		base.Cleanup();
	}

	private void _OnPolyPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// A change in side count changes the array lengths, so any drag in progress is dropped and
		// the markers are recreated.
		if (e.PropertyName == nameof(Polygon.Sides))
		{
			_Dragging = -1;
			_RebuildMarkers();
			_ResetPreviewToShape();
			_UpdateMarkerPositions();
		}
		else if (e.PropertyName == nameof(Polygon.InnerRadiusRatio)
			|| e.PropertyName == nameof(Polygon.InnerRadiusRatios)
			|| e.PropertyName == nameof(Polygon.InnerRotationOffset)
			|| e.PropertyName == nameof(Polygon.InnerRotationOffsets))
		{
			_ResetPreviewToShape();
			_UpdateMarkerPositions();
		}
	}

	private void _RebuildMarkers()
	{
		_DisposeMarkers();
		// Sides below 3 are treated as 3 here and in every other loop, so the marker, pin and edge
		// arrays always agree in length.
		int n = Math.Max(3, _Poly.Sides);
		_OuterMarkers = new Marker[n];
		_InnerMarkers = new Marker[n];
		for (int i = 0; i < n; i++)
		{
			_OuterMarkers[i] = new Marker(WorkspaceController, Marker.Styles.Bitmap | Marker.Styles.Topmost, Marker.RectImage)
			{
				Color = Core.Colors.ActionBlue,
				IsSelectable = true,
			};
			Add(_OuterMarkers[i]);

			_InnerMarkers[i] = new Marker(WorkspaceController, Marker.Styles.Bitmap | Marker.Styles.Topmost, Marker.RectImage)
			{
				Color = Core.Colors.ActionGreen,
				IsSelectable = true,
			};
			Add(_InnerMarkers[i]);
		}
	}

	private void _DisposeMarkers()
	{
		if (_OuterMarkers != null)
		{
			foreach (Marker m in _OuterMarkers)
				if (m != null) Remove(m);
			_OuterMarkers = null;
		}
		if (_InnerMarkers != null)
		{
			foreach (Marker m in _InnerMarkers)
				if (m != null) Remove(m);
			_InnerMarkers = null;
		}
	}

	/// <summary>
	/// Clears the drag transform so the preview shows the polygon exactly as stored.
	/// </summary>
	private void _ResetPreviewToShape()
	{
		_PreviewOuterAngle = 0.0;
		_PreviewOuterScale = 1.0;
		_PreviewInnerAngle = 0.0;
		_PreviewInnerScale = 1.0;
		_PreviewInnerOff = _Poly.EffectiveInnerRotationOffset;
		_PreviewInnerRatio = _Poly.EffectiveInnerRadiusRatio;
	}

	private Pnt2d _UvToLocal(double u, double v)
	{
		// Maps (u, v) to origin + u·du + v·dv, where origin = Point0 + du/2 + dv/2. For example,
		// (0, 0) gives the frame centre and (-0.5, -0.5) gives Point0. Point2 is not used.
		Vec2d du = new(_Poly.Point0, _Poly.Point1);
		Vec2d dv = new(_Poly.Point0, _Poly.Point3);
		Pnt2d center = _Poly.Point0.Translated(du.Multiplied(0.5));
		Pnt2d origin = center.Translated(dv.Multiplied(0.5));
		Pnt2d pUv = origin.Translated(du.Multiplied(u));
		return pUv.Translated(dv.Multiplied(v));
	}

	private void _LocalToUv(Pnt2d p, out double u, out double v)
	{
		Vec2d du = new(_Poly.Point0, _Poly.Point1);
		Vec2d dv = new(_Poly.Point0, _Poly.Point3);
		Pnt2d center = _Poly.Point0.Translated(du.Multiplied(0.5));
		Pnt2d origin = center.Translated(dv.Multiplied(0.5));
		double px = p.X - origin.X;
		double py = p.Y - origin.Y;
		// This solves p − origin = u·du + v·dv by Cramer's rule, the inverse of _UvToLocal. When
		// du and dv are (nearly) parallel the determinant is about zero, and the result falls back
		// to (0, 0).
		double invD = du.X * dv.Y - du.Y * dv.X;
		if (Math.Abs(invD) < 1e-12) { u = 0.0; v = 0.0; return; }
		u = (px * dv.Y - py * dv.X) / invD;
		v = (-px * du.Y + py * du.X) / invD;
	}

	private Pnt _LocalToWorld(Pnt2d p)
	{
		var pnt = new Pnt(p.X, p.Y, 0.0);
		// The shape's local 2D points lie at z = 0. The body transformation is applied only when
		// it is not the identity, and _WorldToLocal applies its inverse the same way.
		if (_Poly.Body != null)
		{
			var trsf = _Poly.Body.GetTransformation();
			if (trsf.Form != TrsfForm.Identity)
				pnt = pnt.Transformed(trsf);
		}
		return pnt;
	}

	private Pnt2d _WorldToLocal(Pnt p)
	{
		Pnt p3 = p;
		if (_Poly.Body != null)
		{
			var trsf = _Poly.Body.GetTransformation();
			if (trsf.Form != TrsfForm.Identity)
				p3 = p3.Transformed(trsf.Inverted());
		}
		return new Pnt2d(p3.X, p3.Y);
	}

	private bool _ScreenToLocal(MouseEventData data, out Pnt2d local)
	{
		local = Pnt2d.Origin;
		Pln pln = WorkspaceController.Workspace.WorkingPlane;
		// Projects the cursor onto the workspace working plane. It returns false when the
		// projection fails, so callers either skip the event or fall back.
		if (!WorkspaceController.ActiveViewControlller.ScreenToPoint(
			pln, (int)data.ScreenPoint.X, (int)data.ScreenPoint.Y, out var pWorld))
			return false;
		local = _WorldToLocal(pWorld);
		return true;
	}

	private Pnt2d _PreviewOuterPoint(int i)
	{
		int n = Math.Max(3, _Poly.Sides);

		// 内側ドラッグ中：外側頂点は完全不変（フリーズ）
		if (_Dragging >= 0 && _IsInner && _PinnedOuterLocal != null && i < _PinnedOuterLocal.Length)
		{
			return _PinnedOuterLocal[i];
		}

		// Vertex i sits at angle π/2 + RotationAngle + i·2π/n, with radius 0.5·OuterRadiusRatio in
		// uv units. For example, with n = 4, no rotation and ratio 1, vertex 1 lands at (u, v) =
		// (-0.5, 0).
		double baseAngle = Math.PI / 2.0 + _Poly.RotationAngle + i * 2.0 * Math.PI / n;
		double rOuter = 0.5 * _Poly.OuterRadiusRatio;
		Pnt2d p = _UvToLocal(rOuter * Math.Cos(baseAngle), rOuter * Math.Sin(baseAngle));
		return _ApplyPreviewAffine(p);
	}

	private Pnt2d _PreviewInnerPoint(int i)
	{
		int n = Math.Max(3, _Poly.Sides);

		// 外側ドラッグ中：内側頂点は完全不変（フリーズ）
		if (_Dragging >= 0 && !_IsInner && _PinnedInnerLocal != null && i < _PinnedInnerLocal.Length)
		{
			return _PinnedInnerLocal[i];
		}

		// 内側ドラッグ中：固定点の個別アフィン変換プレビュー
		if (_Dragging >= 0 && _IsInner && _PinnedInnerLocal != null && i < _PinnedInnerLocal.Length)
		{
			// Rotating and scaling the pinned positions keeps the inner vertices' individual
			// offsets and ratios intact, so they all move as one rigid group.
			return _ApplyAffineAboutCenter(_PinnedInnerLocal[i], _PreviewInnerAngle, _PreviewInnerScale);
		}

		// When not dragging, each inner vertex uses its own effective offset and ratio, giving
		// radius 0.5·ratio at the outer angle plus that offset.
		double off = _Poly.GetEffectiveInnerOffset(i);
		double ratio = _Poly.GetEffectiveInnerRatio(i);
		double baseAngle = Math.PI / 2.0 + _Poly.RotationAngle + off + i * 2.0 * Math.PI / n;
		double rInner = 0.5 * ratio;
		return _UvToLocal(rInner * Math.Cos(baseAngle), rInner * Math.Sin(baseAngle));
	}

	/// <summary>浮動小数点誤差を避けるため、単一のアフィン変換をローカル原点中心で適用する関数</summary>
	private Pnt2d _ApplyAffineAboutCenter(Pnt2d p, double angle, double scale)
	{
		// Rotates p by angle and scales it by scale about the frame centre. The identity case
		// returns p unchanged, so unmoved points keep their exact coordinates.
		if (Math.Abs(angle) < 1e-12 && Math.Abs(scale - 1.0) < 1e-12)
			return p;
		Pnt2d c = _UvToLocal(0.0, 0.0);
		double dx = p.X - c.X;
		double dy = p.Y - c.Y;
		double cosA = Math.Cos(angle);
		double sinA = Math.Sin(angle);
		double rdx = (dx * cosA - dy * sinA) * scale;
		double rdy = (dx * sinA + dy * cosA) * scale;
		return new Pnt2d(c.X + rdx, c.Y + rdy);
	}

	private Pnt2d _ApplyPreviewAffine(Pnt2d p)
	{
		// This is the same rotate-and-scale about the centre, driven by the outer drag's preview
		// values.
		if (Math.Abs(_PreviewOuterAngle) < 1e-12 && Math.Abs(_PreviewOuterScale - 1.0) < 1e-12)
			return p;

		Pnt2d c = _UvToLocal(0.0, 0.0);
		double dx = p.X - c.X;
		double dy = p.Y - c.Y;
		double cosA = Math.Cos(_PreviewOuterAngle);
		double sinA = Math.Sin(_PreviewOuterAngle);
		double s = _PreviewOuterScale;
		double rdx = (dx * cosA - dy * sinA) * s;
		double rdy = (dx * sinA + dy * cosA) * s;
		return new Pnt2d(c.X + rdx, c.Y + rdy);
	}

	private void _UpdateMarkerPositions()
	{
		int n = Math.Max(3, _Poly.Sides);
		// Rebuilding here guards against the side count and the marker arrays falling out of step.
		if (_OuterMarkers == null || _OuterMarkers.Length != n
			|| _InnerMarkers == null || _InnerMarkers.Length != n)
		{
			_RebuildMarkers();
		}

		for (int i = 0; i < n; i++)
		{
			_OuterMarkers[i].Set(_LocalToWorld(_PreviewOuterPoint(i)));
			_InnerMarkers[i].Set(_LocalToWorld(_PreviewInnerPoint(i)));
		}

		// The connecting lines exist only during a drag and are removed as soon as it ends.
		if (_Dragging >= 0)
		{
			_EnsurePreviewEdges();
			for (int i = 0; i < n; i++)
			{
				Pnt2d po = _PreviewOuterPoint(i);
				Pnt2d pi = _PreviewInnerPoint(i);
				Pnt2d poNext = _PreviewOuterPoint((i + 1) % n);
				_PreviewEdges[i * 2].Set(_LocalToWorld(po), _LocalToWorld(pi));
				_PreviewEdges[i * 2 + 1].Set(_LocalToWorld(pi), _LocalToWorld(poNext));
			}
		}
		else
		{
			_DisposePreviewEdges();
		}

		WorkspaceController.Invalidate(false, false);
	}

	private void _EnsurePreviewEdges()
	{
		int n = Math.Max(3, _Poly.Sides);
		// The lines are reused while the count still matches; otherwise they are recreated.
		if (_PreviewEdges != null && _PreviewEdges.Length == n * 2)
			return;
		_DisposePreviewEdges();
		_PreviewEdges = new HintLine[n * 2];
		for (int i = 0; i < n * 2; i++)
		{
			var line = new HintLine(WorkspaceController, HintStyle.Solid)
			{
				Color = Core.Colors.ActionBlue,
			};
			_PreviewEdges[i] = line;
			Add(line);
		}
	}

	private void _DisposePreviewEdges()
	{
		if (_PreviewEdges == null)
			return;
		foreach (HintLine e in _PreviewEdges)
			if (e != null) Remove(e);
		_PreviewEdges = null;
	}

	public override bool OnMouseDown(MouseEventData data)
	{
		int n = Math.Max(3, _Poly.Sides);
		// When the marker arrays are stale, this click only resynchronizes them and is passed on
		// to the base tool without starting a drag.
		if (_OuterMarkers == null || _OuterMarkers.Length != n
			|| _InnerMarkers == null || _InnerMarkers.Length != n)
		{
			_RebuildMarkers();
			_UpdateMarkerPositions();
			return base.OnMouseDown(data);
		}

		int hit = -1;
		bool isInner = false;
		// Within each index the outer marker is checked before the inner one, so the first match
		// decides both the node and its kind.
		for (int i = 0; i < n; i++)
		{
			if (_OuterMarkers[i]?.AisObject != null && Equals(data.DetectedAisObject, _OuterMarkers[i].AisObject))
			{
				hit = i;
				isInner = false;
				break;
			}
			if (_InnerMarkers[i]?.AisObject != null && Equals(data.DetectedAisObject, _InnerMarkers[i].AisObject))
			{
				hit = i;
				isInner = true;
				break;
			}
		}

		if (hit < 0)
			return base.OnMouseDown(data);

		_ResetPreviewToShape();
		_IsInner = isInner;
		_NodeIndex = hit;
		_Center0 = _UvToLocal(0.0, 0.0);
		_InnerOff0 = _Poly.GetEffectiveInnerOffset(hit);
		_InnerRatio0 = _Poly.GetEffectiveInnerRatio(hit);
		_InnerRho0 = 0.5 * _InnerRatio0;

		// ドラッグ開始時のローカル座標をそれぞれピン止めする
		_PreviewInnerOff = _InnerOff0;
		_PreviewInnerRatio = _InnerRatio0;
		_PinnedInnerLocal = new Pnt2d[n];
		_PinnedOuterLocal = new Pnt2d[n];
		// The pins are captured before _Dragging is set. While it is still -1, the preview methods
		// compute from the shape instead of returning the pin arrays being filled.
		for (int i = 0; i < n; i++)
		{
			_PinnedInnerLocal[i] = _PreviewInnerPoint(i);
			_PinnedOuterLocal[i] = _PreviewOuterPoint(i);
		}

		_Dragging = isInner ? (n + hit) : hit;

		Pnt2d pe = isInner ? _PinnedInnerLocal[hit] : _PinnedOuterLocal[hit];
		Pnt2d c = _UvToLocal(0, 0);
		// The angle and radius of the grabbed vertex about the centre form the reference for the
		// rotation and scale derived in OnMouseMove.
		_InitialNodeAngle = Math.Atan2(pe.Y - c.Y, pe.X - c.X);
		_InitialNodeRho = Math.Sqrt(Math.Pow(pe.X - c.X, 2) + Math.Pow(pe.Y - c.Y, 2));

		if (!_ScreenToLocal(data, out _InitialMouse))
			_InitialMouse = pe;

		SetCursor(Cursors.Move);
		_UpdateMarkerPositions();
		return true;
	}

	internal override bool OwnsHandleAis(TELVIBEX.Occt.AIS_InteractiveObject ais)
	{
		// Reports ownership of any AIS object belonging to one of this tool's vertex markers. Any
		// other object is deferred to the base tool.
		if (ais != null)
		{
			if (_OuterMarkers != null)
				foreach (Marker mk in _OuterMarkers)
					if (mk?.AisObject != null && Equals(ais, mk.AisObject))
						return true;
			if (_InnerMarkers != null)
				foreach (Marker mk in _InnerMarkers)
					if (mk?.AisObject != null && Equals(ais, mk.AisObject))
						return true;
		}
		return base.OwnsHandleAis(ais);
	}

	public override bool OnMouseMove(MouseEventData data)
	{
		if (_Dragging < 0)
			return base.OnMouseMove(data);

		if (!_ScreenToLocal(data, out Pnt2d nowLocal))
			return true;

		Pnt2d c = _UvToLocal(0, 0);
		double dx = nowLocal.X - c.X;
		double dy = nowLocal.Y - c.Y;
		double currentAngle = Math.Atan2(dy, dx);
		double currentRho = Math.Sqrt(dx * dx + dy * dy);
		// Clamping the radius avoids a zero angle reference and a zero scale when the cursor is
		// exactly on the centre.
		if (currentRho < 1e-9) currentRho = 1e-9;

		// Rotation is the cursor's angle change normalized into [-π, π]. Scale is the distance
		// ratio: a vertex grabbed at distance 2 and dragged to distance 3 gives a scale of 1.5.
		// Scale is floored at 0.01 to keep it from collapsing.
		double dTheta = _NormAng(currentAngle - _InitialNodeAngle);
		double scale = currentRho / Math.Max(1e-9, _InitialNodeRho);

		if (_IsInner)
		{
			_PreviewOuterAngle = 0.0;
			_PreviewOuterScale = 1.0;
			_PreviewInnerAngle = dTheta;
			_PreviewInnerScale = Math.Max(0.01, scale);
		}
		else
		{
			_PreviewOuterAngle = dTheta;
			_PreviewOuterScale = Math.Max(0.01, scale);
		}

		_UpdateMarkerPositions();
		return true;
	}

	public override bool OnMouseUp(MouseEventData data)
	{
		if (_Dragging < 0)
			return base.OnMouseUp(data);

		// The drag is cleared first so the preview methods stop returning pinned points.
		_Dragging = -1;
		SetCursor(Cursors.WorkingPlane);

		bool updated = false;
		int n = Math.Max(3, _Poly.Sides);

		if (!_IsInner)
		{
			// 外側ノードのドラッグ終了：アフィン変換・内側各点のオフセット/比率をピン止め座標から再計算
			if (Math.Abs(_PreviewOuterAngle) > 1e-7 || Math.Abs(_PreviewOuterScale - 1.0) > 1e-7)
			{
				// Transforming the corner points moves the uv frame, and outer vertices follow
				// automatically because they are defined in uv. The unchanged pinned inner points
				// are then re-expressed in the new frame so they keep their local positions.
				_ApplyOuterAffine(_PreviewOuterAngle, _PreviewOuterScale);

				double[] offs = new double[n];
				double[] ratios = new double[n];
				double rot = _Poly.RotationAngle;
				for (int i = 0; i < n; i++)
				{
					// 変形後のピン止め内側点の現在のローカルUV座標を求める
					_LocalToUv(_PinnedInnerLocal[i], out double u, out double v);
					double nr = Math.Sqrt(u * u + v * v);
					// The offset is the point's uv angle minus the outer base angle for vertex i.
					// The ratio is twice the uv radius, since radius = 0.5·ratio. For example, (u,
					// v) = (0.3, 0.4) gives a radius of 0.5 and a ratio of 1.0, clamped to [0.01,
					// 10].
					double np = Math.Atan2(v, u) - (Math.PI / 2.0 + rot + i * 2.0 * Math.PI / n);
					offs[i] = _NormAng(np);
					ratios[i] = Math.Max(0.01, Math.Min(10.0, 2.0 * nr));
				}
				_Poly.InnerRotationOffsets = offs;
				_Poly.InnerRadiusRatios = ratios;
				updated = true;
			}
		}
		else
		{
			// 内側ノードのドラッグ終了：個別アフィン変換・内側各点のオフセット/比率をピン止め座標から再計算
			if (Math.Abs(_PreviewInnerAngle) > 1e-7 || Math.Abs(_PreviewInnerScale - 1.0) > 1e-7)
			{
				// The corner points are left alone here. Only the inner vertices' final
				// transformed positions are converted back into per-vertex offsets and ratios,
				// using the same formulas as the outer case.
				double[] offs = new double[n];
				double[] ratios = new double[n];
				double rot = _Poly.RotationAngle;
				for (int i = 0; i < n; i++)
				{
					Pnt2d pTransformed = _ApplyAffineAboutCenter(_PinnedInnerLocal[i], _PreviewInnerAngle, _PreviewInnerScale);
					_LocalToUv(pTransformed, out double u, out double v);
					double nr = Math.Sqrt(u * u + v * v);
					double np = Math.Atan2(v, u) - (Math.PI / 2.0 + rot + i * 2.0 * Math.PI / n);
					offs[i] = _NormAng(np);
					ratios[i] = Math.Max(0.01, Math.Min(10.0, 2.0 * nr));
				}
				_Poly.InnerRotationOffsets = offs;
				_Poly.InnerRadiusRatios = ratios;
				updated = true;
			}
		}

		if (updated)
			CommitChanges();

		// 変形フィードバック終了後（マーカー位置は新しい形状位置に更新）
		_ResetPreviewToShape();
		_UpdateMarkerPositions();
		return true;
	}

	private void _ApplyOuterAffine(double angle, double scale)
	{
		// The four corner points are rotated and scaled about the current frame centre. The centre
		// is computed once before any point moves, so every corner uses the same pivot.
		Pnt2d c = _UvToLocal(0.0, 0.0);
		_Poly.Point0 = _AffineAbout(c, _Poly.Point0, angle, scale);
		_Poly.Point1 = _AffineAbout(c, _Poly.Point1, angle, scale);
		_Poly.Point2 = _AffineAbout(c, _Poly.Point2, angle, scale);
		_Poly.Point3 = _AffineAbout(c, _Poly.Point3, angle, scale);
	}

	/// <summary>
	/// Standard 2D rotation by angle followed by uniform scaling by s, relative to c.
	/// </summary>
	private static Pnt2d _AffineAbout(Pnt2d c, Pnt2d p, double angle, double s)
	{
		double dx = p.X - c.X;
		double dy = p.Y - c.Y;
		double cosA = Math.Cos(angle);
		double sinA = Math.Sin(angle);
		double rdx = (dx * cosA - dy * sinA) * s;
		double rdy = (dx * sinA + dy * cosA) * s;
		return new Pnt2d(c.X + rdx, c.Y + rdy);
	}

	/// <summary>
	/// Wraps an angle into [-π, π] by whole turns. For example, 3π/2 becomes -π/2.
	/// </summary>
	private static double _NormAng(double a)
	{
		while (a > Math.PI) a -= 2.0 * Math.PI;
		while (a < -Math.PI) a += 2.0 * Math.PI;
		return a;
	}

	private void _NormalizePoint03()
	{
		int n = Math.Max(3, _Poly.Sides);
		double rot = _Poly.RotationAngle;
		double off = _Poly.EffectiveInnerRotationOffset;
		double inRatio = _Poly.EffectiveInnerRadiusRatio;
		double outRatio = _Poly.OuterRadiusRatio;

		double[] uVertices = new double[n * 2];
		double[] vVertices = new double[n * 2];

		double minU = double.MaxValue, maxU = double.MinValue;
		double minV = double.MaxValue, maxV = double.MinValue;

		for (int i = 0; i < n; i++)
		{
			double aOut = Math.PI / 2.0 + rot + i * 2.0 * Math.PI / n;
			double aIn = Math.PI / 2.0 + rot + off + i * 2.0 * Math.PI / n;

			double uOut = 0.5 * outRatio * Math.Cos(aOut);
			double vOut = 0.5 * outRatio * Math.Sin(aOut);
			double uIn = 0.5 * inRatio * Math.Cos(aIn);
			double vIn = 0.5 * inRatio * Math.Sin(aIn);

			uVertices[i * 2] = uOut;
			vVertices[i * 2] = vOut;
			uVertices[i * 2 + 1] = uIn;
			vVertices[i * 2 + 1] = vIn;

			if (uOut < minU) minU = uOut;
			if (uOut > maxU) maxU = uOut;
			if (vOut < minV) minV = vOut;
			if (vOut > maxV) maxV = vOut;

			if (uIn < minU) minU = uIn;
			if (uIn > maxU) maxU = uIn;
			if (vIn < minV) minV = vIn;
			if (vIn > maxV) maxV = vIn;
		}

		double wUv = maxU - minU;
		double hUv = maxV - minV;
		double midU = (minU + maxU) * 0.5;
		double midV = (minV + maxV) * 0.5;

		if (wUv < 1e-9 || hUv < 1e-9)
			return;

		// すでにUV外枠がぴったり合っている場合は補正不要
		// （早期リターンして浮動小数点誤差による微小な揺れ分裂を防ぎます）
		if (Math.Abs(wUv - 1.0) < 1e-6 && Math.Abs(hUv - 1.0) < 1e-6 && Math.Abs(midU) < 1e-6 && Math.Abs(midV) < 1e-6)
		{
			return;
		}

		Vec2d du = new(_Poly.Point0, _Poly.Point1);
		Vec2d dv = new(_Poly.Point0, _Poly.Point3);
		Pnt2d center = _UvToLocal(0.0, 0.0);

		// 中心補正
		Pnt2d newCenter = center.Translated(du.Multiplied(midU)).Translated(dv.Multiplied(midV));

		// 長さ補正
		Vec2d newDu = new(du.X * wUv, du.Y * wUv);
		Vec2d newDv = new(dv.X * hUv, dv.Y * hUv);

		Pnt2d p0 = newCenter.Translated(new Vec2d(-newDu.X * 0.5, -newDu.Y * 0.5)).Translated(new Vec2d(-newDv.X * 0.5, -newDv.Y * 0.5));
		Pnt2d p1 = p0.Translated(newDu);
		Pnt2d p3 = p0.Translated(newDv);
		Pnt2d p2 = p1.Translated(newDv);

		double geomScale = 0.5 * (wUv + hUv);
		double newOuterRatio = outRatio / geomScale;
		double newInnerRatio = inRatio / geomScale;

		_Poly.Point0 = p0;
		_Poly.Point1 = p1;
		_Poly.Point2 = p2;
		_Poly.Point3 = p3;

		_Poly.OuterRadiusRatio = Math.Max(0.01, Math.Min(10.0, newOuterRatio));
		_Poly.InnerRadiusRatio = Math.Max(0.01, Math.Min(10.0, newInnerRatio));
	}
}
