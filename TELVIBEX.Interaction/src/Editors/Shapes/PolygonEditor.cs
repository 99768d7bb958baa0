using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using static System.Math;
using XY = TELVIBEX.Occt.XY;

namespace TELVIBEX.Interaction.Editors.Shapes
{
	/// <summary>
	/// Editor for a Polygon entity. One BoxScaleLiveAction drives scale, move, rotate and skew.
	/// Previews touch only hint lines and preview fields; points or body pose are written in the
	/// finish handlers, then committed when the drag moved.
	/// </summary>
	public sealed class PolygonEditor : Editor<Polygon>
	{
		// ================= State Fields =================

		// Live Actions
		BoxScaleLiveAction _ScaleAction;
		
		// HUD
		readonly LabelHudElement[] _HudElements = new LabelHudElement[2];

		// Re-entrancy guard: prevents infinite recursion when actions are re-synced during preview/commit
		bool _UpdatingActions;

		// Interaction State
		// Start state for coordinate-system-aware scaling
		Pnt2d[] _StartPoints;
		Pnt2d[] _StartObbPoints;
		Trsf _StartLocalTrsf;
		Pnt[] _StartWorldPoints;
		Bnd_Box _StartWorldBox;

		// Start state for AABB/generic scaling
		Pnt _StartAabbMin;
		Pnt _StartAabbMax;
		double _StartAabbW;
		double _StartAabbH;
		Pnt _StartP0World;
		Pnt _StartP1World;
		Pnt _StartP2World;
		Pnt _StartP3World;

		// Start state for Moving
		Pnt _StartPosition;

		// Start state for Rotating
		Quaternion _StartRotation;

		// Drag flags
		bool _IsScaling;
		bool _IsMoving;
		bool _IsRotating;
		bool _IsSkewing;
		bool _IsDragInitialized;
		bool _IsDragInvertedX;
		bool _IsDragInvertedY;
		double _CurrentSkewAngle;
		/// <summary>
		/// -1 means no skew handle yet.
		/// </summary>
		int _CurrentSkewHandle = -1;

		// Skew start state
		Bnd_Box _StartSkewBox;
		Pnt[] _StartSkewCorners;
		Pnt[] _StartSkewP03Corners;
		Trsf _StartSkewBodyTrsfInv;

		// Midpoint skew polygon visual
		HintLine[] _SkewObbLines;

		// Preview geometry for polygon mode (OBB sides)
		Pnt[] _PreviewCorners;
		HintLine[] _PreviewObbLines;

		// Preview geometry for body mode (transform-only)
		Pnt? _PreviewBodyPosition;
		Quaternion? _PreviewBodyRotation;

		// Reusable OBB preview visual

		#region OBB Preview Helpers

		/// <summary>Lazily creates the 4 <see cref="HintLine"/> preview lines and registers them as children.</summary>
		void _EnsurePreviewLines()
		{
			if (_PreviewObbLines == null)
			{
				_PreviewObbLines = new HintLine[4];
				for (int i = 0; i < 4; i++)
				{
					_PreviewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
					{
						Color = Colors.ActionBlue,
					};
					Add(_PreviewObbLines[i]);
				}
			}
		}

		/// <summary>Moves the 4 preview lines to their new world-space positions (no allocation).</summary>
		void _UpdatePreviewLines(Pnt[] corners)
		{
			// Wraps the last corner to the first to close the outline; expects at least four
			// corners.
			if (_PreviewObbLines == null || corners == null) return;
			for (int i = 0; i < 4; i++)
				_PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
		}

		/// <summary>Removes the preview lines from the scene and nulls all preview state.</summary>
		void _RemovePreviewLines()
		{
			if (_PreviewObbLines != null)
			{
				foreach (var l in _PreviewObbLines)
					if (l != null) Remove(l);
				_PreviewObbLines = null;
			}
			_PreviewCorners = null;
		}

		#endregion OBB Preview Helpers

		#region Lifecycle

		protected override void OnStart()
		{
			CreatePanel<PolygonPropertyPanel>(Entity, Panels.PropertyPanelSortingKey.Shapes);
		}

		protected override void OnToolsStart()
		{
			Shape.ShapeChanged += _Shape_ShapeChanged;
			_ShowActions();
		}

		protected override void OnToolsStop()
		{
			Shape.ShapeChanged -= _Shape_ShapeChanged;
			// The field is cleared before teardown so _OwnsActions rejects the old action in any
			// handler that still runs. Stop comes after unsubscribing, so no handler runs during
			// Stop.
			var old = _ScaleAction;
			_ScaleAction = null;
			RemoveHudElements();
			_HudElements.Fill(null);
			_RemovePreviewLines();
			_IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
			if (_SkewObbLines != null)
			{
				foreach (var l in _SkewObbLines)
					if (l != null) Remove(l);
				_SkewObbLines = null;
			}

			if (old is not null)
			{
				old.Preview -= _ScaleAction_Preview;
				old.MovePreview -= _ScaleAction_MovePreview;
				old.RotatePreview -= _ScaleAction_RotatePreview;
				old.SkewPreview -= _ScaleAction_SkewPreview;

				old.Finished -= _ScaleAction_Finished;
				old.MoveFinished -= _ScaleAction_MoveFinished;
				old.RotateFinished -= _ScaleAction_RotateFinished;
				old.SkewFinished -= _ScaleAction_SkewFinished;

				old.ModeChanged -= _ScaleAction_ModeChanged;
				old.BoxTypeChanged -= _ScaleAction_BoxTypeChanged;
				old.Stop();
			}
		}
		#endregion Lifecycle

		#region ActionActions
		void _Shape_ShapeChanged(Shape shape)
		{
			// Changes to other shapes are ignored.
			if (!Active || !ToolsActive || shape != Entity)
				return;
			_UpdateActions();
		}

		#region ActionVariables
		void _ShowActions()
		{
			if (!Active || !ToolsActive) return;

			// Without a body there is nothing to edit, so all actions stop.
			if (Entity?.Body == null)
			{
				StopAllActions();
				_ScaleAction = null;
				return;
			}

			if (_ScaleAction == null)
			{
				_ScaleAction = new(true, Entity.Body);
				_ScaleAction.Preview += _ScaleAction_Preview;
				_ScaleAction.MovePreview += _ScaleAction_MovePreview;
				_ScaleAction.RotatePreview += _ScaleAction_RotatePreview;
				_ScaleAction.SkewPreview += _ScaleAction_SkewPreview;

				_ScaleAction.Finished += _ScaleAction_Finished;
				_ScaleAction.MoveFinished += _ScaleAction_MoveFinished;
				_ScaleAction.RotateFinished += _ScaleAction_RotateFinished;
				_ScaleAction.SkewFinished += _ScaleAction_SkewFinished;

				_ScaleAction.ModeChanged += _ScaleAction_ModeChanged;
				_ScaleAction.BoxTypeChanged += _ScaleAction_BoxTypeChanged;
				StartAction(_ScaleAction);
			}

			_UpdateActions();
		}

		/// <summary>
		/// Returns true if the given live action still belongs to this editor's live shape and workspace.
		/// Actions typically re-sync during preview/commit paths, so guard against disposed controllers
		/// and disposed scene models before touching Box/Transformation.
		/// </summary>
		bool _OwnsActions(BoxScaleLiveAction action, Polygon polygon, Body body)
		{
			// This is checked again after each geometry call, so a replaced action or disposed
			// workspace stops an update before Box or Transformation is written.
			return Active && ToolsActive && !CleanedUp &&
				action != null && action == _ScaleAction &&
				polygon != null && polygon == Entity &&
				body != null && body == polygon.Body &&
				WorkspaceController != null &&
				!WorkspaceController.IsDisposed &&
				body.Model == WorkspaceController.Workspace?.Model;
		}

		/// <summary>
		/// Updates the slider handles based on the current body state.
		/// </summary>
		void _UpdateActions()
		{
			var action = _ScaleAction;
			var polygon = Entity;
			var body = polygon?.Body;

			// If anything called from the core re-enters, it returns at once instead of recursing.
			if (_UpdatingActions || !_OwnsActions(action, polygon, body))
				return;

			_UpdatingActions = true;
			try
			{
				_UpdateActionsCore(action, polygon, body);
			}
			finally
			{
				_UpdatingActions = false;
			}
		}

		void _UpdateActionsCore(BoxScaleLiveAction action, Polygon polygon, Body body)
		{
			// If actively manipulating, do not overwrite with setup logic
			if (_IsScaling || _IsMoving || _IsRotating || _IsSkewing) return;

			// Initialize start points for consistent diff calculation
			// To support flipping/sign changes, we must normalize the base points first.
			// Otherwise "Left" handle -> 0, "Right" handle -> 1.
			// If user drags Right handle to negative, matching start base must also be negative.
			_StartPoints = _GetNormalizedRectanglePointOrder(
				new[] { polygon.Point0, polygon.Point1, polygon.Point2, polygon.Point3 });
			// The corner calculation returns null once ownership is lost, hence the recheck before
			// writing start state.
			_StartObbPoints = _CalcPolygonObbCorners(action, polygon, body);
			if (!_OwnsActions(action, polygon, body))
				return;

			// Also capture start body state
			_StartPosition = body.Position;
			_StartRotation = body.Rotation;
			_IsDragInitialized = false;

		// Capture start world points and world box (untransformed local points + current body pose)
		var startBody = body.GetTransformation();
		var obbForStart = _StartObbPoints ?? _StartPoints;
		_StartWorldPoints = new Pnt[4];
		_StartWorldBox = new Bnd_Box();

			for (int i = 0; i < 4; i++)
			{
				var p = new Pnt(obbForStart[i].X, obbForStart[i].Y, 0);
				_StartWorldPoints[i] = p.Transformed(startBody);
				_StartWorldBox.Add(_StartWorldPoints[i]);
			}

			if (action.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
			{
				// Simple box for rotation handles (Pure rotation without skew sliders)
				action.Box = _StartWorldBox;
				action.Transformation = default;
				action.SkewX = 0;
				action.SkewY = 0;
				
				var bMin = _StartWorldBox.CornerMin();
				var bMax = _StartWorldBox.CornerMax();
				// Rotation pivots on the centre of the world box at z = 0.
				action.RotationCenter = new Pnt((bMin.X + bMax.X) / 2, (bMin.Y + bMax.Y) / 2, 0);
				SetHintMessage(Strings.Hint_Rotate_Black_Tilt);
				return;
			}
			else if (action.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
			{
				_UpdateActionsForAABB(action, polygon, body);
				if (!_OwnsActions(action, polygon, body))
					return;

				// Green/black handles should rotate AND skew strictly on the AABB!
				SetHintMessage(Strings.Hint_AABB_Scale_Green);
			}
			else
			{
				_UpdateActionsForOBB(action, polygon, body);
				if (!_OwnsActions(action, polygon, body))
					return;

				// Orange/cyan handles should rotate AND skew on the local OBB.
				SetHintMessage(Strings.Hint_OBB_Scale_LocalAxes);
			}
		}

		void _UpdateActionsForOBB(BoxScaleLiveAction action, Polygon polygon, Body body)
		{
			if (!_OwnsActions(action, polygon, body))
				return;

			// Handle flips and normalized order uniformly for World-Mapped OBB logic
			var localPoints = _StartObbPoints ?? _StartPoints;
			if (localPoints == null || localPoints.Length != 4) return;

			var p0 = new Pnt(localPoints[0].X, localPoints[0].Y, 0);
			var p1 = new Pnt(localPoints[1].X, localPoints[1].Y, 0);
			var p3 = new Pnt(localPoints[3].X, localPoints[3].Y, 0);

			// 1. Determine reconstruction coordinate system
			var edgeVec = new Vec(p0, p1);
			var diagVec = new Vec(p0, p3);

			// Compute angle to X axis from the EDGE (not the diagonal),
			// so that the X-skew error goes on the Y axis.
			double rotAngle = Atan2(edgeVec.Y, edgeVec.X);

			// 2. Measure in local space
			var edgeLocal = edgeVec.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -rotAngle);
			var diagLocal = diagVec.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -rotAngle);

			double baseW = edgeLocal.X; // effectively projected edgeVec length
			double rawH = diagLocal.Y;
			double skewXLocal = diagLocal.X;

			// A negative height means P3 lies clockwise of the P0->P1 edge. The height is kept
			// positive and a mirror through the ZOX plane (y -> -y) is folded into the transform
			// instead.
			bool invertedY = rawH < 0;
			if (invertedY) rawH = -rawH;

			// 3. Setup OBB action
			var reconBase = Pnt.Origin;
			// Widths and heights are clamped to at least 0.001. The box is never empty and the
			// skew division stays finite. A negative baseW also clamps to 0.001.
			double reconW = Max(baseW, 0.001);
			double reconH = Max(rawH, 0.001);

			action.Box = new Bnd_Box(reconBase, new Pnt(reconW, reconH, 0));
			// Skew calculation: angle = atan(shift_x / height)
			double tanX = skewXLocal / reconH;
			// Skew is the horizontal shift of P3 over the height. Example: shift 2, height 4 gives
			// atan(0.5) ≈ 0.464 rad (26.6°).
			action.SkewX = Atan(tanX);
			action.SkewY = 0;

			// 4. Match Box Rendering Transformation
			var dragTrsf = default(Trsf);
			if (invertedY) dragTrsf.SetMirror(Ax2.ZOX);
			var rotTrsf = default(Trsf);
			rotTrsf.SetRotation(Ax1.OZ, rotAngle);
			// gp_Trsf.Multiplied(T) applies T first. The chain therefore runs mirror, then
			// rotation, then translation to P0. Reordering it changes where the handles land.
			dragTrsf = rotTrsf.Multiplied(dragTrsf);
			var transTrsf = default(Trsf);
			transTrsf.SetTranslation(p0.ToVec());
			dragTrsf = transTrsf.Multiplied(dragTrsf);

			_StartLocalTrsf = dragTrsf;
			action.Transformation = body.GetTransformation().Multiplied(_StartLocalTrsf);
		}

		void _UpdateActionsForAABB(BoxScaleLiveAction action, Polygon polygon, Body body)
		{
			if (!_OwnsActions(action, polygon, body))
				return;

			// The AABB comes from the transformed BRep so curved or star outlines are enclosed. It
			// falls back to the world box of the start OBB corners.
			var shapeTrsf = body.GetTransformedBRep(false);
			if (!_OwnsActions(action, polygon, body))
				return;

			var bb = new Bnd_Box();
			if (shapeTrsf is not null && !shapeTrsf.IsNull())
				BRepBndLib.Add(shapeTrsf, bb);
			else
				bb = _StartWorldBox;

			// An empty box leaves the handles as they were.
			if (bb.IsVoid()) return;

			// 1. Get World AABB bounds
			double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
			bb.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);

			_StartAabbMin = new Pnt(xmin, ymin, zmin);
			_StartAabbMax = new Pnt(xmax, ymax, zmax);
			_StartAabbW = xmax - xmin;
			_StartAabbH = ymax - ymin;

			// 2. Compute World Coordinates of Local Points
			// Find where P0, P1, P2, P3 are currently located in World Space
			var bodyTrsf = body.GetTransformation();
			_StartP0World = new Pnt(polygon.Point0.X, polygon.Point0.Y, 0).Transformed(bodyTrsf);
			_StartP1World = new Pnt(polygon.Point1.X, polygon.Point1.Y, 0).Transformed(bodyTrsf);
			_StartP2World = new Pnt(polygon.Point2.X, polygon.Point2.Y, 0).Transformed(bodyTrsf);
			_StartP3World = new Pnt(polygon.Point3.X, polygon.Point3.Y, 0).Transformed(bodyTrsf);

			// 3. Setup Handles to show Axis-Aligned Box
			action.Box = new Bnd_Box(Pnt.Origin, new Pnt(_StartAabbW, _StartAabbH, 0));
			// A box at the origin sized W×H, translated to the min corner, keeps the handles
			// axis-aligned.
			action.Transformation = new Trsf(_StartAabbMin.ToVec());
			action.SkewX = 0;
			action.SkewY = 0;
		}
		
		/// <summary>
		/// Normalizes the order of 4 points to be Counter-Clockwise (CCW) starting from Bottom-Left.
		/// Indices remain fixed roles:
		/// 0: Bottom-Left (Origin)
		/// 1: Bottom-Right (Local X+)
		/// 2: Top-Right
		/// 3: Top-Left (Local Y+)
		/// </summary>
		Pnt2d[] _GetNormalizedRectanglePointOrder(Pnt2d[] pts)
		{
			// 1. Compute Centroid
			double cx = 0, cy = 0;
			for (int i = 0; i < 4; i++)
			{
				cx += pts[i].X;
				cy += pts[i].Y;
			}
			cx *= 0.25;
			cy *= 0.25;

			// 2. Compute Angles and Sort (CCW)
			var sorted = pts.Select(p => (P: p, Angle: Atan2(p.Y - cy, p.X - cx)))
				.OrderBy(t => t.Angle)
				.Select(t => t.P)
				.ToArray();

			// 3. Find "Bottom-Left" as the LOWEST POINT (Minimum Y). 
			// This is crucial for allowing negative widths (dragging handles past each other) 
			// without causing the indices to wrap around and corrupt the X-axis direction.
			int bottomLeftIdx = 0;
			for (int i = 1; i < 4; i++)
			{
				// Ties within 1e-9 in Y pick the leftmost point.
				if (sorted[i].Y < sorted[bottomLeftIdx].Y - 1e-9 ||
				   (Math.Abs(sorted[i].Y - sorted[bottomLeftIdx].Y) < 1e-9 && sorted[i].X < sorted[bottomLeftIdx].X))
				{
					bottomLeftIdx = i;
				}
			}

			// 4. Reorder array to start with Bottom-Left
			var reordered = new Pnt2d[4];
			for (int i = 0; i < 4; i++)
			{
				// Rotating the order to start at the lowest point preserves the CCW sort.
				reordered[i] = sorted[(bottomLeftIdx + i) % 4];
			}

			// reordered[1] should have a smaller Y than reordered[3] (or the larger X if level);
			// otherwise swap 1 and 3.
			var b1 = reordered[1];
			var b3 = reordered[3];
			// After rotating to start at the lowest point, [1] and [3] are its two neighbours. The
			// one that is lower, or further right when both are level, becomes index 1. Example:
			// (0,-1),(1,0),(0,1),(-1,0) puts (1,0) at index 1. A swap reverses the winding, so the
			// result is counter-clockwise only when no swap happens.
			bool isWrongOrder = !(b1.Y < b3.Y - 1e-9 || (Math.Abs(b1.Y - b3.Y) < 1e-9 && b1.X > b3.X));
			
			if (isWrongOrder)
			{
				reordered = new[] { reordered[0], reordered[3], reordered[2], reordered[1] };
			}

			return reordered;
		}

		/// <summary>
		/// Calculates the OBB for a polygon with dynamic point arrays.
		/// </summary>
		Pnt2d[] _CalcPolygonObbCorners(BoxScaleLiveAction action, Polygon polygon, Body body)
		{
			// 1. Determine Local Coordinate System from the FIRST EDGE
			// We use P0->P1 as the ground truth for Width direction to avoid
			// the "Long Diagonal" issue during interactive dragging.
			var xDir = new Vec2d(polygon.Point0, polygon.Point1);
			var yDir = new Vec2d(polygon.Point0, polygon.Point3);

			double minLocalX = double.MaxValue;
			double maxLocalX = double.MinValue;
			double minLocalY = double.MaxValue;
			double maxLocalY = double.MinValue;
			bool foundCurvePoint = false;

			var shapeForDiscretize = polygon.GetBRep();
			if (!_OwnsActions(action, polygon, body))
				return null;
			if (shapeForDiscretize is not null && !shapeForDiscretize.IsNull())
			{
				// 2. Use Projected Discretization (same logic as geometry rendering).
				// For degenerate axes (e.g. collapse to a line), fallback to analytic OBB below.
				double det = xDir.X * yDir.Y - xDir.Y * yDir.X;
				// A near-zero determinant means P1 and P3 are collinear with P0, and the frame
				// cannot be inverted.
				if (Abs(det) > 1e-12)
				{
					try
					{
						var discretizedContours = ClipperHatchAlgorithm.DiscretizeShapeCached(shapeForDiscretize, 0.01, 0.1);
						double invDet = 1.0 / det;
						foreach (var contour in discretizedContours)
						{
							foreach (var p in contour)
							{
								double dx = p.X - polygon.Point0.X;
								double dy = p.Y - polygon.Point0.Y;
								double localX = (dx * yDir.Y - dy * yDir.X) * invDet;
								double localY = (xDir.X * dy - xDir.Y * dx) * invDet;

								if (localX < minLocalX) minLocalX = localX;
								if (localX > maxLocalX) maxLocalX = localX;
								if (localY < minLocalY) minLocalY = localY;
								if (localY > maxLocalY) maxLocalY = localY;
								foundCurvePoint = true;
							}
						}
					}
					catch
					{
						foundCurvePoint = false;
					}
				}
			}

			if (!foundCurvePoint)
			{
				// 3. Fallback to analytic sampling if discretization fails
				int n = Max(polygon.Sides, 3);

				// Analytically sample the perimeter of the Unit Polygon in local space:
				// the "Outer" and "Inner" points of each vertex.

				double ang = polygon.RotationAngle;
				double ratio = polygon.OuterRadiusRatio;
				minLocalX = double.MaxValue; maxLocalX = double.MinValue;
				minLocalY = double.MaxValue; maxLocalY = double.MinValue;

				for (int i = 0; i < n; i++)
				{
					double innerOffset = polygon.GetEffectiveInnerOffset(i);
					double innerRatio = polygon.GetEffectiveInnerRatio(i);

					// Vertex Outer
					double angOuter = PI / 2 + ang + (i * 2 * PI / n);
					// Vertex Inner
					double angInner = PI / 2 + ang + innerOffset + (i * 2 * PI / n);

					// The unit polygon lies in [0,1]² around (0.5,0.5) with its first vertex at
					// the top. Example: n=4, ratio 1, angle 0 gives outer vertices (0.5,1),
					// (0,0.5), (0.5,0) and (1,0.5).
					double uxOuter = 0.5 + 0.5 * ratio * Cos(angOuter);
					double uyOuter = 0.5 + 0.5 * ratio * Sin(angOuter);
					double uxInner = 0.5 + 0.5 * innerRatio * Cos(angInner);
					double uyInner = 0.5 + 0.5 * innerRatio * Sin(angInner);

					// Update min/max for this segment's vertices
					if (uxOuter < minLocalX) minLocalX = uxOuter;
					if (uxOuter > maxLocalX) maxLocalX = uxOuter;
					if (uyOuter < minLocalY) minLocalY = uyOuter;
					if (uyOuter > maxLocalY) maxLocalY = uyOuter;

					if (uxInner < minLocalX) minLocalX = uxInner;
					if (uxInner > maxLocalX) maxLocalX = uxInner;
					if (uyInner < minLocalY) minLocalY = uyInner;
					if (uyInner > maxLocalY) maxLocalY = uyInner;
				}
			}

			// 3. Reconstruct OBB corners in World Space
			var c0 = polygon.Point0.Translated(xDir.Multiplied(minLocalX)).Translated(yDir.Multiplied(minLocalY));
			var c1 = polygon.Point0.Translated(xDir.Multiplied(maxLocalX)).Translated(yDir.Multiplied(minLocalY));
			var c2 = polygon.Point0.Translated(xDir.Multiplied(maxLocalX)).Translated(yDir.Multiplied(maxLocalY));
			var c3 = polygon.Point0.Translated(xDir.Multiplied(minLocalX)).Translated(yDir.Multiplied(maxLocalY));

			// Normalizing gives indices 0, 1 and 3 the same roles as in _StartPoints, which the
			// scale and skew code rely on.
			return _GetNormalizedRectanglePointOrder(new[] { c0, c1, c2, c3 });
		}
		
		/// <summary>
		/// Normalizes the point order so it starts at Bottom-Left and goes CCW.
		/// Useful after mutations to avoid values corruption.
		/// </summary>
		void _NormalizeRectanglePointOrder()
		{
			var normalized = _GetNormalizedRectanglePointOrder(new[] { Entity.Point0, Entity.Point1, Entity.Point2, Entity.Point3 });
			if (Entity.Point0.Distance(normalized[0]) > 1e-9) Entity.Point0 = normalized[0];
			if (Entity.Point1.Distance(normalized[1]) > 1e-9) Entity.Point1 = normalized[1];
			if (Entity.Point2.Distance(normalized[2]) > 1e-9) Entity.Point2 = normalized[2];
			if (Entity.Point3.Distance(normalized[3]) > 1e-9) Entity.Point3 = normalized[3];
		}
		#endregion ActionVariables

		#region ScaleAction
		void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
		{
			_IsScaling = true;
			if (_ScaleAction.BoxType is BoxScaleLiveAction.BoundingBoxType.AABB)
				_ProcessAABBScale(args);
			else
				_ProcessOBBScale(args);
		}

		void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
		{
			SetHintMessage(Strings.Hint_OBB_Mode_Snap);
			
			if (_StartPoints is null) return;

			var startLocalPoints = new[] {
				new Pnt(_StartPoints[0].X, _StartPoints[0].Y, 0),
				new Pnt(_StartPoints[1].X, _StartPoints[1].Y, 0),
				new Pnt(_StartPoints[2].X, _StartPoints[2].Y, 0),
				new Pnt(_StartPoints[3].X, _StartPoints[3].Y, 0)
			};

			var obbStart = _StartObbPoints ?? _StartPoints;
			var p0 = new Pnt(obbStart[0].X, obbStart[0].Y, 0);
			var pW = new Pnt(obbStart[1].X, obbStart[1].Y, 0);
			var pH = new Pnt(obbStart[3].X, obbStart[3].Y, 0);

			var startW = Max(new Vec(p0, pW).Magnitude(), 0.001);
			var startH = Max(new Vec(p0, pH).Magnitude(), 0.001);

			if (!_IsDragInitialized)
			{
				// Handle direction signs are captured only on the first event of a drag, and reset
				// in _UpdateActionsCore. A negative direction is multiplied by -1, so the size
				// change follows the sign of DeltaSum alone, even after the handle crosses the
				// opposite side.
				_IsDragInvertedX = args.Direction.X < 0;
				_IsDragInvertedY = args.Direction.Y < 0;
				_IsDragInitialized = true;
			}

			var localDeltaSum = new XY(
				args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
				args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1)
			);

			// SYMMETRIC MODE
			bool isSym = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
			// Both sides move symmetrically, so the delta is doubled and the anchor becomes the
			// centre below.
			if (isSym) localDeltaSum.Multiply(2.0);

			// SNAP TO GRID
			if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
			{
				// Snapping rounds the resulting size, not the delta. Example: startW 10.3, delta
				// 2.0, grid 1 gives targetW 12.3 -> 12, so the delta becomes 1.7. An axis with
				// zero delta is left alone, so a side handle does not snap the other dimension.
				if (localDeltaSum.X != 0)
				{
					double targetW = startW + localDeltaSum.X;
					targetW = Maths.RoundToNearest(targetW, WorkspaceController.Workspace.GridStep);
					localDeltaSum.X = targetW - startW;
				}
				if (localDeltaSum.Y != 0)
				{
					double targetH = startH + localDeltaSum.Y;
					targetH = Maths.RoundToNearest(targetH, WorkspaceController.Workspace.GridStep);
					localDeltaSum.Y = targetH - startH;
				}
			}

			double newW = startW + localDeltaSum.X;
			double newH = startH + localDeltaSum.Y;

			// The size keeps its sign (a negative size is a flip) but is held at least 0.001 away
			// from zero. Example: -0.0004 becomes -0.001. Sign(0) is 0, so an exact zero is caught
			// on the next lines.
			if (Abs(newW) < 0.001) newW = 0.001 * Sign(newW);
			if (Abs(newH) < 0.001) newH = 0.001 * Sign(newH);
			if (newW == 0) newW = 0.001;
			if (newH == 0) newH = 0.001;

			// Scale factors may be negative, which mirrors the points about the anchor.
			double localScaleX = newW / startW;
			double localScaleY = newH / startH;

			// Compute local uvMin/uvMax from polygon contour (analytical or discretized).
			var u = new Vec2d(_StartPoints[0], _StartPoints[1]);
			var v = new Vec2d(_StartPoints[0], _StartPoints[3]);
			double det = u.X * v.Y - u.Y * v.X;

			double uvMinX, uvMaxX, uvMinY, uvMaxY;
			var contourForLocalBounds = _StartObbPoints ?? _StartPoints;
			if (Abs(det) > 1e-12 && contourForLocalBounds != null && contourForLocalBounds.Length == 4)
			{
				double invDet = 1.0 / det;
				uvMinX = double.MaxValue;
				uvMaxX = double.MinValue;
				uvMinY = double.MaxValue;
				uvMaxY = double.MinValue;
				for (int i = 0; i < 4; i++)
				{
					double dx = contourForLocalBounds[i].X - _StartPoints[0].X;
					double dy = contourForLocalBounds[i].Y - _StartPoints[0].Y;
					double localX = (dx * v.Y - dy * v.X) * invDet;
					double localY = (u.X * dy - u.Y * dx) * invDet;
					if (localX < uvMinX) uvMinX = localX;
					if (localX > uvMaxX) uvMaxX = localX;
					if (localY < uvMinY) uvMinY = localY;
					if (localY > uvMaxY) uvMaxY = localY;
				}
			}
			else
			{
				// When the frame is degenerate, bounds come from a plain regular n-gon, ignoring
				// rotation and radius ratios.
				int n = Max(Entity.Sides, 3);
				uvMinX = double.MaxValue;
				uvMaxX = double.MinValue;
				uvMinY = double.MaxValue;
				uvMaxY = double.MinValue;
				for (int i = 0; i < n; i++)
				{
					double ang = Math.PI / 2 + i * 2 * Math.PI / n;
					double ux = 0.5 + 0.5 * Math.Cos(ang);
					double uy = 0.5 + 0.5 * Math.Sin(ang);
					if (ux < uvMinX) uvMinX = ux;
					if (ux > uvMaxX) uvMaxX = ux;
					if (uy < uvMinY) uvMinY = uy;
					if (uy > uvMaxY) uvMaxY = uy;
				}
			}

			// Resolve the visual anchor point based on 9-grid policy.
			double anchorLX, anchorLY;
			if (isSym)
			{
				anchorLX = (uvMinX + uvMaxX) * 0.5;
				anchorLY = (uvMinY + uvMaxY) * 0.5;
			}
			else
			{
				// The anchor sits on the side opposite the dragged handle. A zero direction
				// component means the handle does not act on that axis, so the anchor is centred
				// there.
				if (args.Direction.X > 0) anchorLX = uvMinX;
				else if (args.Direction.X < 0) anchorLX = uvMaxX;
				else anchorLX = (uvMinX + uvMaxX) * 0.5;
				if (args.Direction.Y > 0) anchorLY = uvMinY;
				else if (args.Direction.Y < 0) anchorLY = uvMaxY;
				else anchorLY = (uvMinY + uvMaxY) * 0.5;
			}

			// Local X/Y axes of the start polygon points (P0->P1, P0->P3).
			// For a rotated rectangle these axes are NOT aligned with the world X/Y axes.
			var axisX = new Vec(startLocalPoints[0], startLocalPoints[1]);
			var axisY = new Vec(startLocalPoints[0], startLocalPoints[3]);
			double axisDet = axisX.X * axisY.Y - axisX.Y * axisY.X;

			// Anchor = P0 moved to the visual anchor position in local space.
			var anchor = startLocalPoints[0].Translated(axisX.Multiplied(anchorLX).Added(axisY.Multiplied(anchorLY)));

			// Transform each local corner by scaling along the local X/Y axes.
			// The matrix M = [axisX | axisY] maps local UV -> parent world.
			// M^-1 * (corner - anchor) gives UV offset; multiply by scale factors;
			// M * scaled_offset + anchor gives constrained corner.
			//
			// w = corner - anchor (world offset)
			// u_orig = (w.X * axisY.Y - w.Y * axisY.X) / det
			// v_orig = (axisX.X * w.Y - axisX.Y * w.X) / det
			// u_new  = u_orig * localScaleX
			// v_new  = v_orig * localScaleY
			// corner_new = anchor + axisX * u_new + axisY * v_new

			var modifiedLocalPoints = new Pnt[4];
			
			// Handle zero-area edge cases or degenerate navigation axes
			if (Abs(axisDet) < 1e-10)
			{
				// With collinear axes the oblique frame cannot be inverted. Scaling then uses an
				// orthonormal frame built from axisX, or world X if axisX is zero length.
				var uDir = axisX.Magnitude() > 1e-10 ? axisX.Normalized() : new Vec(1, 0, 0);
				var vDir = new Vec(-uDir.Y, uDir.X, 0);
				
				for (int i = 0; i < 4; i++)
				{
					var w = new Vec(anchor, startLocalPoints[i]);
					double scaledU = w.Dot(uDir) * localScaleX;
					double scaledV = w.Dot(vDir) * localScaleY;
					modifiedLocalPoints[i] = anchor.Translated(uDir.Multiplied(scaledU).Added(vDir.Multiplied(scaledV)));
				}
			}
			else
			{
				for (int i = 0; i < 4; i++)
				{
					var w = new Vec(anchor, startLocalPoints[i]);
					double uOrig = (w.X * axisY.Y - w.Y * axisY.X) / axisDet;
					double vOrig = (axisX.X * w.Y - axisX.Y * w.X) / axisDet;
					var offset = axisX.Multiplied(uOrig * localScaleX).Added(axisY.Multiplied(vOrig * localScaleY));
					modifiedLocalPoints[i] = anchor.Translated(offset);
				}
			}

			var bodyTrsf = Entity.Body.GetTransformation();
			var previewWorldCorners = new Pnt[4];
			var previewLocalCorners = new Pnt2d[4];
			for (int i = 0; i < 4; i++)
			{
				previewWorldCorners[i] = modifiedLocalPoints[i].Transformed(bodyTrsf);
				previewLocalCorners[i] = new Pnt2d(modifiedLocalPoints[i].X, modifiedLocalPoints[i].Y);
			}
			// These world corners are what the finish handler converts back into polygon points.
			// The body is not changed during a scale preview, so its inverse still matches at
			// finish.
			_PreviewCorners = previewWorldCorners;

			var ePreview = new Vec2d(previewLocalCorners[0], previewLocalCorners[1]);
			var aPreview = new Vec2d(previewLocalCorners[0], previewLocalCorners[3]);
			var outlineLocalWorld = new Pnt2d[4];
			// The outline is the start OBB bounds re-expressed on the scaled frame, so it follows
			// curved or star contours rather than the raw points.
			outlineLocalWorld[0] = previewLocalCorners[0].Translated(ePreview.Multiplied(uvMinX)).Translated(aPreview.Multiplied(uvMinY));
			outlineLocalWorld[1] = previewLocalCorners[0].Translated(ePreview.Multiplied(uvMaxX)).Translated(aPreview.Multiplied(uvMinY));
			outlineLocalWorld[2] = previewLocalCorners[0].Translated(ePreview.Multiplied(uvMaxX)).Translated(aPreview.Multiplied(uvMaxY));
			outlineLocalWorld[3] = previewLocalCorners[0].Translated(ePreview.Multiplied(uvMinX)).Translated(aPreview.Multiplied(uvMaxY));

			var outlinePreview = new Pnt[4];
			for (int i = 0; i < 4; i++)
				outlinePreview[i] = new Pnt(outlineLocalWorld[i].X, outlineLocalWorld[i].Y, 0).Transformed(bodyTrsf);

			_EnsurePreviewLines();
			_UpdatePreviewLines(outlinePreview);

			_UpdateObbActionFromLocalPoints(outlineLocalWorld);

			if (_HudElements[0] == null)
			{
				_HudElements[0] = new LabelHudElement();
				Add(_HudElements[0]);
			}
			_HudElements[0].SetValue($"W: {Abs(newW):F2}, H: {Abs(newH):F2}");
		}

		void _UpdateObbActionFromLocalPoints(Pnt2d[] localPoints)
		{
			if (localPoints == null || localPoints.Length != 4) return;

			var p0 = new Pnt(localPoints[0].X, localPoints[0].Y, 0);
			var p1 = new Pnt(localPoints[1].X, localPoints[1].Y, 0);
			var p3 = new Pnt(localPoints[3].X, localPoints[3].Y, 0);

		var edgeVec = new Vec(p0, p1);
		var diagVec = new Vec(p0, p3);

		// Rotation angle from the P0-P1 edge direction.
		double rotAngle = Atan2(edgeVec.Y, edgeVec.X);

		var edgeLocal = edgeVec.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -rotAngle);
		var diagLocal = diagVec.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -rotAngle);

		double baseW = edgeLocal.X;
		double rawH = diagLocal.Y;
		double skewXLocal = diagLocal.X;

			bool invertedY = rawH < 0;
			if (invertedY) rawH = -rawH;

			double recW = Max(baseW, 0.001);
			double recH = Max(rawH, 0.001);

			_ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(recW, recH, 0));
			_ScaleAction.SkewX = Atan(skewXLocal / recH);
			_ScaleAction.SkewY = 0;

			var dragTrsf = default(Trsf);
			if (invertedY) dragTrsf.SetMirror(Ax2.ZOX);
			var rotTrsf = default(Trsf);
			rotTrsf.SetRotation(Ax1.OZ, rotAngle);
			dragTrsf = rotTrsf.Multiplied(dragTrsf);
			var transTrsf = default(Trsf);
			transTrsf.SetTranslation(p0.ToVec());
			dragTrsf = transTrsf.Multiplied(dragTrsf);

			_ScaleAction.Transformation = Entity.Body.GetTransformation().Multiplied(dragTrsf);
		}

		void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
		{
			// The flag must be cleared before _UpdateActions at the end, or the core returns early
			// and the start state is not rebuilt.
			_IsScaling = false;

			// _PreviewCorners must be read before _RemovePreviewLines, which clears them.
			if (_PreviewCorners != null)
			{
				var inv = Entity.Body.GetTransformation().Inverted();
				var cLocal = new Pnt2d[]{
					new Pnt2d(_PreviewCorners[0].Transformed(inv).X, _PreviewCorners[0].Transformed(inv).Y),
					new Pnt2d(_PreviewCorners[1].Transformed(inv).X, _PreviewCorners[1].Transformed(inv).Y),
					new Pnt2d(_PreviewCorners[2].Transformed(inv).X, _PreviewCorners[2].Transformed(inv).Y),
					new Pnt2d(_PreviewCorners[3].Transformed(inv).X, _PreviewCorners[3].Transformed(inv).Y),
				};
				// Normalizing after a flip keeps bottom-left at index 0 for the next drag's start
				// state.
				var norm = _GetNormalizedRectanglePointOrder(cLocal);
				Entity.Point0 = norm[0]; Entity.Point1 = norm[1]; Entity.Point2 = norm[2]; Entity.Point3 = norm[3];
			}

			_RemovePreviewLines();

			// A tolerance of double.Epsilon means only an exactly zero DeltaSum skips the commit.
			if(!args.DeltaSum.IsEqual(0.0, double.Epsilon))
				CommitChanges();

			_StartPoints = null;
			_StartWorldPoints = null;
			_StartWorldBox = null;

			_HudElements.ForEach(Remove);
			_HudElements.Fill(null);
			RemoveHintMessage();
			_UpdateActions();
		}

		void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
		{
			SetHintMessage(Strings.Hint_AABB_Mode_FlipNoSwitch);
			if (!_IsDragInitialized)
			{
				_IsDragInvertedX = args.Direction.X < 0;
				_IsDragInvertedY = args.Direction.Y < 0;
				_IsDragInitialized = true;
			}

			var aspectDelta = new XY(
				args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1),
				args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1)
			);

			// SYMMETRIC MODE for AABB (centered uniform scale around AABB center)
			bool isSym = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
			if (isSym) aspectDelta.Multiply(2.0);

			// --- 1) New AABB dimensions ---
			double startW = Abs(_StartAabbW) < 1e-9 ? 1e-9 : _StartAabbW;
			double startH = Abs(_StartAabbH) < 1e-9 ? 1e-9 : _StartAabbH;

			double newW = _StartAabbW + aspectDelta.X;
			double newH = _StartAabbH + aspectDelta.Y;

			double scaleX_aabb = newW / startW;
			double scaleY_aabb = newH / startH;

			// --- 2) Anchor point for AABB ---
			double anchorX = _IsDragInvertedX ? _StartAabbMax.X : _StartAabbMin.X;
			double anchorY = _IsDragInvertedY ? _StartAabbMax.Y : _StartAabbMin.Y;

			if (isSym)
			{
				anchorX = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
				anchorY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
			}

			// --- 3) Transform Local Points using AABB Logic ---
			// Polygon points are scaled around the AABB anchor so they stay aligned with the AABB handles
			var previewCorners = new Pnt[4];
			var startPts = new Pnt[] { _StartP0World, _StartP1World, _StartP2World, _StartP3World };

			for (int i = 0; i < 4; i++)
			{
				var pOrig = startPts[i];
				double nx = anchorX + (pOrig.X - anchorX) * scaleX_aabb;
				double ny = anchorY + (pOrig.Y - anchorY) * scaleY_aabb;
				previewCorners[i] = new Pnt(nx, ny, pOrig.Z);
			}

			// The outline is the start OBB world corners scaled the same way.
			var outlineCorners = new Pnt[4];
			for (int i = 0; i < 4; i++)
			{
				var pOrig = _StartWorldPoints[i];
				double nx = anchorX + (pOrig.X - anchorX) * scaleX_aabb;
				double ny = anchorY + (pOrig.Y - anchorY) * scaleY_aabb;
				outlineCorners[i] = new Pnt(nx, ny, pOrig.Z);
			}

			_PreviewCorners = previewCorners;
			_EnsurePreviewLines();
			_UpdatePreviewLines(outlineCorners);

			// --- 4) Update Handles ---
			bool invX = newW < 0;
			bool invY = newH < 0;

			var translationDelta = default(Vec);
			// When the min side moves, or in symmetric mode, the box origin shifts opposite to the
			// growth. In symmetric mode the doubled delta is halved. Example: raw delta 2 gives
			// width +4 and origin -2.
			if (aspectDelta.X != 0 && (_IsDragInvertedX || isSym)) translationDelta.X -= aspectDelta.X;
			if (aspectDelta.Y != 0 && (_IsDragInvertedY || isSym)) translationDelta.Y -= aspectDelta.Y;
			if (isSym) translationDelta.Scale(0.5);

			double visW = Max(Abs(newW), 0.001);
			double visH = Max(Abs(newH), 0.001);

			var trans = _StartAabbMin.Translated(translationDelta);
			// A negative size moves the origin to the new minimum, so the drawn box keeps a
			// positive extent of |newW| by |newH|.
			if (newW < 0) trans.X += newW;
			if (newH < 0) trans.Y += newH;

			_ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(visW, visH, 0));
			_ScaleAction.Transformation = new Trsf(trans.ToVec());
			_ScaleAction.SkewX = 0;
			_ScaleAction.SkewY = 0;

			string flipStr = "";
			if (invX && invY) flipStr = " " + Tr.T("Common_FlipXY");
			else if (invX) flipStr = " " + Tr.T("Common_FlipX");
			else if (invY) flipStr = " " + Tr.T("Common_FlipY");

			if (_HudElements[0] == null)
			{
				_HudElements[0] = new LabelHudElement();
				Add(_HudElements[0]);
			}
			_HudElements[0].SetValue($"AABB: {visW:F2} x {visH:F2}{flipStr}");
		}
		#endregion ScaleAction

		#region MoveAction
		void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
		{
			_IsMoving = true;
			SetHintMessage(Strings.Hint_DragInsideBBox_Move);

			if (_StartPoints is null)
				_StartPoints = _GetNormalizedRectanglePointOrder(new[] { Entity.Point0, Entity.Point1, Entity.Point2, Entity.Point3 });

			var worldDelta = args.DeltaSum;
			// Grid Snap
			if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
			{
				// The snapped target position is rounded to GridStep and the delta recomputed from
				// it. Z is dropped to 0.
				double sx = Maths.RoundToNearest(_StartPosition.X + worldDelta.X, WorkspaceController.Workspace.GridStep);
				double sy = Maths.RoundToNearest(_StartPosition.Y + worldDelta.Y, WorkspaceController.Workspace.GridStep);
				worldDelta = new Vec(sx - _StartPosition.X, sy - _StartPosition.Y, 0);
			}

			// The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
			var moveVisualDelta = worldDelta;

			// Only the preview position changes here; the body is written in MoveFinished.
			_PreviewBodyPosition = _StartPosition.Translated(moveVisualDelta);

			var localPts = _StartObbPoints ?? _StartPoints;
			var outlineCorners = new Pnt[4];
			for (int i = 0; i < 4; i++)
			{
				var pLocal = new Pnt(localPts[i].X, localPts[i].Y, 0);
				var moveVisTrsf = new Trsf(_StartRotation, _PreviewBodyPosition.Value.ToVec());
				outlineCorners[i] = pLocal.Transformed(moveVisTrsf);
			}
			_EnsurePreviewLines();
			_UpdatePreviewLines(outlineCorners);

			// Update Action visual to match the moved body
			if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
			{
				var minPt = _StartAabbMin.Translated(moveVisualDelta);
				_ScaleAction.Transformation = new Trsf(minPt.ToVec());
			}
			else
			{
				// For OBB dragging: Body Move first, then the local OBB transformation
				var bodyMoveTrsf = new Trsf(_StartRotation, _PreviewBodyPosition.Value.ToVec());
				// The local OBB transform is applied first, then the moved body pose.
				_ScaleAction.Transformation = bodyMoveTrsf.Multiplied(_StartLocalTrsf);
			}
		}

		void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
		{
			_IsMoving = false;
			// Apply Move: not calculate it from Action which might be flipped due to visual constraints!
			if (_PreviewBodyPosition.HasValue)
			{
				Entity.Body.Position = _PreviewBodyPosition.Value;
			}
			// This also clears _PreviewCorners.
			_RemovePreviewLines();
			_PreviewBodyPosition = null;
			if (!args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
				CommitChanges();
			
			_HudElements.ForEach(Remove);
			_HudElements.Fill(null);
			RemoveHintMessage();
			_UpdateActions();
		}
		#endregion MoveAction

		#region RotateAction
		void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
		{
			// Start pose is captured once per drag. _IsRotating is set here, not in the core, so
			// only the first event records it.
			if (!_IsRotating)
			{
				_IsRotating = true;
				// Capture INITIAL state of Body (Polygon is untouched during rotate)
				_StartPosition = Entity.Body.Position;
				_StartRotation = Entity.Body.Rotation;

				if (_StartPoints == null)
				{
					_StartPoints = _GetNormalizedRectanglePointOrder(new[] { Entity.Point0, Entity.Point1, Entity.Point2, Entity.Point3 });
				}
			}

			double angle = args.DeltaSum; // Radians

			// Snap
			if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
			{
				double step = Math.PI / 12.0; // 15 degrees
				angle = Math.Round(angle / step) * step;
			}

			// Compute New State
			var center = args.RotationCenter;
			_ScaleAction.RotationCenter = center;

			// Body Position Rotation
			var axis = new Ax1(center, Dir.DZ);
			var trsf = default(Trsf);
			trsf.SetRotation(axis, angle);

			var newPos = _StartPosition.Transformed(trsf);

			// Body Quaternion Rotation
			var rotQ = new Quaternion(Dir.DZ.ToVec(), angle);
			// The Z rotation by the snapped angle is combined with the start rotation; the
			// position is rotated about the centre separately above.
			var newRot = rotQ.Multiplied(_StartRotation);

			// Store state for Finish (Transform-based rendering)
			_PreviewBodyPosition = newPos;
			_PreviewBodyRotation = newRot;

			// Compute Preview Outline using transform-based approach
			// Apply body transform + rotation delta to start outline points
			var bodyTrsf = Entity.Body.GetTransformation();
			var rotationDelta = trsf;
			var outlineCorners = new Pnt[4];
			var rotatedBox = new Bnd_Box();
			for (int i = 0; i < 4; i++)
			{
				// Apply body transform first, then rotation delta
				var pLocal = new Pnt(_StartPoints[i].X, _StartPoints[i].Y, 0);
				var pWorld = pLocal.Transformed(bodyTrsf);
				var pWorldRot = pWorld.Transformed(rotationDelta);
				outlineCorners[i] = pWorldRot;
				rotatedBox.Add(pWorldRot);
			}
			_PreviewCorners = outlineCorners;

			_EnsurePreviewLines();
			_UpdatePreviewLines(outlineCorners);

			// Update the box display to match the rotated shape
			_ScaleAction.Box = rotatedBox;
			// The outline is already in world space, so the box is its world bounds with an
			// identity transform.
			_ScaleAction.Transformation = default(Trsf);  // Reset transform since rotation is done via outline

			if (_HudElements[0] == null)
			{
				_HudElements[0] = new LabelHudElement();
				Add(_HudElements[0]);
			}
			_HudElements[0].SetValue($"Rotation: {angle * 180 / Math.PI:F1}°");
		}

		void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
		{
			_IsRotating = false;
			// Apply rotation from preview state - does NOT modify polygon
			if (_PreviewBodyPosition.HasValue)
			{
				Entity.Body.Position = _PreviewBodyPosition.Value;
			}
			if (_PreviewBodyRotation.HasValue)
			{
				Entity.Body.Rotation = _PreviewBodyRotation.Value;
			}

			_RemovePreviewLines();
			_PreviewBodyPosition = null;
			_PreviewBodyRotation = null;

			if (!args.DeltaSum.IsEqual(0.0, 1e-10))
				CommitChanges();

			_StartPoints = null;

			_HudElements.ForEach(Remove);
			_HudElements.Fill(null);
			RemoveHintMessage();
			_UpdateActions();
		}
		#endregion RotateAction

		#region SkewAction
		void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
		{
			if (!_IsSkewing)
			{
				_IsSkewing = true;

				var startBody = Entity.Body.GetTransformation();
				_StartSkewCorners = new Pnt[4];
				_StartSkewBox = new Bnd_Box();
				_StartSkewBodyTrsfInv = startBody.Inverted();

			// Use _StartObbPoints (discretized contour) instead of _StartPoints (raw polygon coords).
			// _StartPoints are the base point coordinates which for symmetric star polygons
			// may place corners inside the star body (indentation/overlap).
			// _StartPoints is still needed for the P03 conversion below — keep it as fallback source.
				var skewBase = _StartObbPoints ?? _StartPoints;
				if (skewBase is null)
					skewBase = _GetNormalizedRectanglePointOrder(new[] {
					Entity.Point0, Entity.Point1, Entity.Point2, Entity.Point3 });
				for (int i = 0; i < 4; i++)
				{
					var p = new Pnt(skewBase[i].X, skewBase[i].Y, 0);
					_StartSkewCorners[i] = p.Transformed(startBody);
					_StartSkewBox.Add(_StartSkewCorners[i]);
				}

			if (_StartPoints is null)
				_StartPoints = _GetNormalizedRectanglePointOrder(new[] {
					Entity.Point0, Entity.Point1, Entity.Point2, Entity.Point3 });

			// Precompute unskewed corners for _ApplySkewTransform - also in world space.
				_StartSkewP03Corners = new Pnt[4];
				for (int i = 0; i < 4; i++)
				{
					var p = new Pnt(_StartPoints[i].X, _StartPoints[i].Y, 0);
					_StartSkewP03Corners[i] = p.Transformed(startBody);
				}

				_SkewObbLines = new HintLine[4];
				for (int i = 0; i < 4; i++)
				{
					_SkewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
					{
						Color = Colors.ActionBlue,
					};
					Add(_SkewObbLines[i]);
				}
			}

			SetHintMessage(Strings.Hint_DragMidpoints_Skew);

			double angle = args.DeltaSum;
			if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
			{
				double step = 5.0 * Math.PI / 180.0;
				angle = Math.Round(angle / step) * step;
			}

			// Flip sign for reverse-direction handles (5, 6) - their geometric
			// effect is opposite to handles 4, 7.
			if (args.HandleIndex == 5 || args.HandleIndex == 6)
				angle = -angle;

			_CurrentSkewAngle = angle;
			_CurrentSkewHandle = args.HandleIndex;

			var minPt = _StartSkewBox.CornerMin();
			var maxPt = _StartSkewBox.CornerMax();
			double tanA = Tan(angle);

			var skewed = new Pnt[4];
			for (int i = 0; i < 4; i++)
			{
				var p = _StartSkewCorners[i];
				double x = p.X, y = p.Y;
				switch (args.HandleIndex)
				{
					// Example: maxY 10, a point at y 0, 45° shifts x by 10 while points on the top
					// edge stay put. Near ±90° tan grows without bound.
					case 4: x = p.X + (maxPt.Y - p.Y) * tanA; break;
					case 5: y = p.Y + (maxPt.X - p.X) * tanA; break;
					case 6: x = p.X + (p.Y - minPt.Y) * tanA; break;
					case 7: y = p.Y + (p.X - minPt.X) * tanA; break;
				}
				skewed[i] = new Pnt(x, y, p.Z);
			}

			// Update visual polygon outlines
			for (int i = 0; i < 4; i++)
				_SkewObbLines[i].Set(skewed[i], skewed[(i + 1) % 4]);

			// Compute enclosed box of skewed points for editor state
			var enclosedBox = new Bnd_Box();
			foreach (var p in skewed)
				enclosedBox.Add(p);

			_ScaleAction.Box = enclosedBox;
			// The skewed points are already in world space, so no transform is applied.
			_ScaleAction.Transformation = default(Trsf);  // Reset to default, no additional transform needed
			_ScaleAction.SkewX = 0;  // Reset skewX - actual skewing done via polygon vertices
			_ScaleAction.SkewY = 0;  // Reset skewY

			if (_HudElements[0] == null)
			{
				_HudElements[0] = new LabelHudElement();
				Add(_HudElements[0]);
			}
			_HudElements[0].SetValue($"Skew: {angle * 180 / Math.PI:F1}°");

			_ApplySkewTransform(skewed, true);
		}

		void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
		{
			_IsSkewing = false;

			// Apply skew permanently if there was an actual change
			if (!args.DeltaSum.IsEqual(0.0, 1e-10) && _StartSkewCorners != null)
			{
				// Use the angle recorded during live preview (_CurrentSkewAngle)
				// so the finish is identical to what was shown - no recompute from args.DeltaSum
				double angle = _CurrentSkewAngle;
				var minPt = _StartSkewBox.CornerMin();
				var maxPt = _StartSkewBox.CornerMax();
				double tanA = Tan(angle);

				var skewed = new Pnt[4];
				for (int i = 0; i < 4; i++)
				{
					var p = _StartSkewCorners[i];
					double x = p.X, y = p.Y;
					switch (args.HandleIndex)
					{
						case 4: x = p.X + (maxPt.Y - p.Y) * tanA; break;
						case 5: y = p.Y + (maxPt.X - p.X) * tanA; break;
						case 6: x = p.X + (p.Y - minPt.Y) * tanA; break;
						case 7: y = p.Y + (p.X - minPt.X) * tanA; break;
					}
					skewed[i] = new Pnt(x, y, p.Z);
				}

				_ApplySkewTransform(skewed, isPreview: false);

				// Commit the change
				CommitChanges();
			}

			_StartSkewCorners = null;

			if (_SkewObbLines != null)
			{
				foreach (var l in _SkewObbLines)
					if (l != null) Remove(l);
				_SkewObbLines = null;
			}

			_HudElements.ForEach(Remove);
			_HudElements.Fill(null);
			RemoveHintMessage();
			_UpdateActions();
		}

		void _ApplySkewTransform(Pnt[] skewedCorners, bool isPreview)
		{
			// The preview only shows the skewed outline; polygon points are written on finish.
			if (isPreview)
				return;

			// On finish, skew the unskewed world-space polygon corners (_StartSkewP03Corners)
			// and convert them back to body-local space via the inverted start body transformation.

			if (_StartSkewP03Corners == null || _CurrentSkewHandle < 0) return;

			// The same start box and pinned edge as the preview outline are used, so the raw
			// points shear exactly as shown. Results return to point space through the start body
			// inverse; the body is not changed during skew.
			Pnt minPtSkew = _StartSkewBox.CornerMin();
			Pnt maxPtSkew = _StartSkewBox.CornerMax();
			double tanA = Tan(_CurrentSkewAngle);

			for (int i = 0; i < 4; i++)
			{
				var pUnskewed = _StartSkewP03Corners[i];
				double skewedX = pUnskewed.X;
				double skewedY = pUnskewed.Y;

				switch (_CurrentSkewHandle)
				{
					case 4: skewedX = pUnskewed.X + (maxPtSkew.Y - pUnskewed.Y) * tanA; break;
					case 5: skewedY = pUnskewed.Y + (maxPtSkew.X - pUnskewed.X) * tanA; break;
					case 6: skewedX = pUnskewed.X + (pUnskewed.Y - minPtSkew.Y) * tanA; break;
					case 7: skewedY = pUnskewed.Y + (pUnskewed.X - minPtSkew.X) * tanA; break;
				}

				var pSkewedWorld = new Pnt(skewedX, skewedY, pUnskewed.Z);
				var pLocal = pSkewedWorld.Transformed(_StartSkewBodyTrsfInv);
				if (i == 0) Entity.Point0 = new Pnt2d(pLocal.X, pLocal.Y);
				else if (i == 1) Entity.Point1 = new Pnt2d(pLocal.X, pLocal.Y);
				else if (i == 2) Entity.Point2 = new Pnt2d(pLocal.X, pLocal.Y);
				else if (i == 3) Entity.Point3 = new Pnt2d(pLocal.X, pLocal.Y);
			}
		}
		#endregion SkewAction

		#region DynamicOperation

		void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode)
		{
			_UpdateActions();
		}

		void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType boxType)
		{
			_UpdateActions();
		}
		#endregion DynamicOperation
		#endregion ActionActions

		// ================= Registration =================

		[AutoRegister]
		internal static void Register()
		{
			RegisterEditor<PolygonEditor>();
		}
	}
}
