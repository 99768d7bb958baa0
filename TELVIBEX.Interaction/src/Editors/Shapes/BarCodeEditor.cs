namespace TELVIBEX.Interaction.Editors.Shapes;

using System;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

/// <summary>
/// Interactive BarCode editor with BoxScaleLiveAction-driven dynamic handles. Supports both AABB and OBB
/// bounding box modes with dynamic toggling between scale (green/red) and tilt (black) handles.
/// </summary>
public sealed class BarCodeEditor : Editor<TELVIBEX.Core.Shapes.Primitives.BarCode>
{
	/// <summary>
	/// The core interactive tool action driving scaling and tilting operations.
	/// </summary>
	private BoxScaleLiveAction? _ScaleAction;

	/// <summary>
	/// Intermediate HUD elements for showing text indicators during drag operations.
	/// </summary>
	private readonly LabelHudElement?[] _HudElements = new LabelHudElement[2];

	#region Scaling Support Fields

	/// <summary>
	/// Indicates whether a drag-to-scale action has initialized constant direction inversion state.
	/// </summary>
	private bool _IsDragInitialized;

	/// <summary>
	/// Indicates if the user dragged away from right-center while scaling.
	/// </summary>
	private bool _IsDragInvertedX;

	/// <summary>
	/// Indicates if the user dragged up from left-center while scaling.
	/// </summary>
	private bool _IsDragInvertedY;

	/// <summary>
	/// Dimensions of the shape at drag start.
	/// </summary>
	private double _StartDimX, _StartDimY;

	/// <summary>
	/// Skew angles of the shape at drag start.
	/// </summary>
	private double _StartSkewAngle, _StartSkewAngleY;

	/// <summary>
	/// Scales of the shape at drag start.
	/// </summary>
	private double _StartScaleX, _StartScaleY;

	/// <summary>
	/// Mirror and flip states of the shape at drag start.
	/// </summary>
	private bool _StartIsMirrored, _StartIsFlippedY;

	/// <summary>
	/// Body position of the shape at drag start.
	/// </summary>
	private Pnt _StartPosition;

	/// <summary>
	/// Body rotation of the shape at drag start.
	/// </summary>
	private Quaternion _StartRotation;

	/// <summary>
	/// Local bounding box of the shape at drag start.
	/// </summary>
	private Bnd_Box _StartBox;

	/// <summary>
	/// Local corners of the shape at drag start.
	/// </summary>
	private Pnt[] _StartCorners;

	/// <summary>
	/// Base dimensions of the AABB at drag start.
	/// </summary>
	private double _StartAabbW, _StartAabbH;

	/// <summary>
	/// Base minimum corner of the AABB at drag start.
	/// </summary>
	private Pnt _StartAabbMin, _StartAabbMax;

	#endregion

	#region Object State Tracking Fields

	/// <summary>
	/// Flags tracking active manipulation states.
	/// </summary>
	private bool _IsScaling, _IsMoving, _IsRotating, _IsSkewing;

	/// <summary>
	/// Indicates if a custom rotation center was set by user drag
	/// </summary>
	private bool _HasCustomRotationCenter = false;

	/// <summary>
	/// The custom rotation center position in world coordinates
	/// </summary>
	private Pnt _CustomRotationCenterWorld;

	/// <summary>
	/// Tracks the last active mode to know when to snapshot the rotation center
	/// </summary>
	private BoxScaleLiveAction.OperationMode _LastActionMode;

	/// <summary>
	/// The live dynamically updated skew angle during slanted drags.
	/// </summary>
	private double _CurrentSkewAngle;

	/// <summary>
	/// The point index of the skew handle being currently dragged (4, 5, 6, or 7).
	/// </summary>
	private int _SkewHandleIndex;

	/// <summary>
	/// Visual yellow lines representing the preview OBB while skewing.
	/// </summary>
	private HintLine?[]? _SkewObbLines;

	/// <summary>
	/// Stores the preview corner positions (4 world points) for OBB hover handles.
	/// Null when not in a tool operation.
	/// </summary>
	private Pnt[]? _PreviewCorners;

	/// <summary>
	/// 4 HintLine visuals for the live OBB preview during drag.
	/// Created on-demand, removed on finish.
	/// </summary>
	private HintLine?[]? _PreviewObbLines;

	/// <summary>
	/// Stores preview body position for scaling.
	/// </summary>
	private Pnt? _PreviewBodyPosition;

	/// <summary>
	/// Stores preview body rotation for rotation.
	/// </summary>
	private Quaternion? _PreviewBodyRotation;

	/// <summary>
	/// Intermediate local shape parameters computed during drag preview.
	/// </summary>
	private double _PreviewCodeWidth;
	/// <summary>
	/// Holds a CodeHeight already converted from the interactive height. The two angles below are
	/// in degrees, like SkewAngle.
	/// </summary>
	private double _PreviewCodeHeight;
	private double _PreviewSkewAngle;
	private double _PreviewSkewAngleY;

	#endregion

	#region Preview HintLine Management

	/// <summary>
	/// Lazy initializes preview HintLines to avoid duplicate creation.
	/// </summary>
	private void _EnsurePreviewLines()
	{
		// Created once per drag, so per-frame preview calls do not add duplicate lines.
		if (_PreviewObbLines == null)
		{
			_PreviewObbLines = new HintLine[4];
			for (int i = 0; i < 4; i++)
			{
				_PreviewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
				{
					Color = Colors.ActionBlue
				};
				Add(_PreviewObbLines[i]);
			}
		}
	}

	/// <summary>
	/// Updates the 4 preview edge positions from current corners.
	/// </summary>
	private void _UpdatePreviewLines(Pnt[] corners)
	{
		if (_PreviewObbLines == null || corners == null) return;
		// Edge i joins corner i to the next, and the wrap closes TL back to BL. This needs four
		// corners in BL, BR, TR, TL order.
		for (int i = 0; i < 4; i++)
			_PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
	}

	/// <summary>
	/// Cleans up preview HintLines on drag finish.
	/// </summary>
	private void _RemovePreviewLines()
	{
		if (_PreviewObbLines != null)
		{
			foreach (var line in _PreviewObbLines)
				if (line != null) Remove(line);
			// Cleared so the next drag creates fresh lines.
			_PreviewObbLines = null;
		}
		_PreviewCorners = null;
	}

	#endregion

	#region Editor Lifecycle Operations

	protected override void OnStart()
	{
		CreatePanel<BarCodePropertyPanel>(Entity, PropertyPanelSortingKey.Shapes);
	}

	protected override void OnToolsStart()
	{
		TELVIBEX.Core.Shapes.Shape.ShapeChanged += _Shape_ShapeChanged;
		_ShowActions();
	}

	protected override void OnToolsStop()
	{
		// Removed and then nulled, so the next HUD update creates a new element.
		_HudElements.ForEach(Remove);
		_HudElements.Fill(null);
		_RemovePreviewLines();
		_IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;

		// Cleanup skew OBB HintLines
		if (_SkewObbLines != null)
		{
			foreach (var line in _SkewObbLines)
				if (line != null) Remove(line);
			_SkewObbLines = null;
		}

		if (_ScaleAction != null)
		{
			// This must mirror every subscription in _ShowActions so the action stops calling into
			// this editor.
			_ScaleAction.Preview -= _ScaleAction_Preview;
			_ScaleAction.MovePreview -= _ScaleAction_MovePreview;
			_ScaleAction.RotatePreview -= _ScaleAction_RotatePreview;
			_ScaleAction.SkewPreview -= _ScaleAction_SkewPreview;
			_ScaleAction.Finished -= _ScaleAction_Finished;
			_ScaleAction.MoveFinished -= _ScaleAction_MoveFinished;
			_ScaleAction.RotateFinished -= _ScaleAction_RotateFinished;
			_ScaleAction.SkewFinished -= _ScaleAction_SkewFinished;
			_ScaleAction.ModeChanged -= _ScaleAction_ModeChanged;
			_ScaleAction.BoxTypeChanged -= _ScaleAction_BoxTypeChanged;
			_ScaleAction.Stop();
		}
		_ScaleAction = null;

		// ShapeChanged is static and would keep this editor referenced and called after the tools
		// stop.
		Shape.ShapeChanged -= _Shape_ShapeChanged;
	}

	private void _Shape_ShapeChanged(Shape shape)
	{
		// Changes to other shapes are ignored.
		if (shape == Entity) _UpdateActions();
	}

	private void _ShowActions()
	{
		// Without a body there are no handles and the action is dropped.
		if (Entity?.Body == null)
		{
			StopAllActions();
			_ScaleAction = null;
			return;
		}

		// The action is created once per tools session; later calls only refresh its box.
		if (_ScaleAction == null)
		{
			_ScaleAction = new BoxScaleLiveAction(true, Entity.Body);
			// Seeded so the first ModeChanged compares against the real starting mode.
			_LastActionMode = _ScaleAction.CurrentMode;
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
			_UpdateHintMessage();
			StartAction(_ScaleAction);
		}

		_UpdateActions();
	}

	/// <summary>
	/// Calculates the local 2D corners based on current shape scale, aspect ratio, and skew.
	/// </summary>
	private Pnt[] _GetLocalCorners() => _GetLocalCorners(Entity.CodeWidth, _GetInteractiveCodeHeight(), Entity.SkewAngle, Entity.SkewAngleY, Entity.ScaleX, Entity.ScaleY, Entity.IsMirrored, Entity.IsFlippedY);

	private double _GetInteractiveCodeHeight() => Entity?.GetInteractiveCodeHeight() ?? Entity.CodeHeight;

	/// <summary>
	/// Calculates the local 2D corners based on given shape properties.
	/// </summary>
	private Pnt[] _GetLocalCorners(double width, double height, double skewX, double skewY, double scaleX, double scaleY, bool isMirrored, bool isFlippedY)
	{
		// Corners come back as BL, BR, TR, TL. Scale, mirror and both skews pivot on BL, so BL
		// always stays at (-w,-h). Example: width 40, height 20, scale 1, skewX 45° put TR at (-20
		// + 40 + 20, -10 + 20) = (40,10). Mirroring sends BR to x = -60, not to the other side of
		// the center.
		double w = width / 2;
		double h = height / 2;

		double tanSkewX = Math.Tan(skewX.ToRad());
		double tanSkewY = Math.Tan(skewY.ToRad());

		double finalScaleX = scaleX * (isMirrored ? -1 : 1);
		double finalScaleY = scaleY * (isFlippedY ? -1 : 1);

		// 1. Initial Baseline 2D Coordinates
		Pnt2d p0 = new(-w, -h); // BL
		Pnt2d p1 = new(w, -h);  // BR
		Pnt2d p2 = new(w, h);   // TR
		Pnt2d p3 = new(-w, h);  // TL

		Pnt2d anchor = p0;

		// 2. Apply Scales and Skews Anchored at BL
		Pnt Transform(Pnt2d pt)
		{
			var dx = pt.X - anchor.X;
			var dy = pt.Y - anchor.Y;
			return new Pnt(anchor.X + finalScaleX * dx + tanSkewX * dy,
						    anchor.Y + tanSkewY * dx + finalScaleY * dy, 0);
		}

		Pnt c0 = Transform(p0);
		Pnt c1 = Transform(p1);
		Pnt c2 = Transform(p2);
		Pnt c3 = Transform(p3);

		// 5. Return corners
		return [c0, c1, c2, c3];
	}

	private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode args)
	{
		// Snapshot rotation center when leaving Rotate mode via toggle (R)
		if (_LastActionMode == BoxScaleLiveAction.OperationMode.Rotate &&
			args != BoxScaleLiveAction.OperationMode.Rotate)
		{
			_UpdateCustomRotationCenter();
		}
		_LastActionMode = args;

		_UpdateActions();
		_UpdateHintMessage();
		WorkspaceController.Invalidate();
	}

	private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType args)
	{
		_UpdateActions();
		_UpdateHintMessage();
		WorkspaceController.Invalidate();
	}

	/// <summary>
	/// Updates the box and geometric structure of the active tool action.
	/// Only re-computes if idle (not actively dragging).
	/// </summary>
	private void _UpdateActions()
	{
		if (_ScaleAction == null) return;

		// During any drag the start snapshots and handle box stay frozen. Without this,
		// ShapeChanged events fired mid-drag would reset the drag baseline.
		if (!_IsScaling && !_IsMoving && !_IsRotating && !_IsSkewing)
		{
			// Recompute transient drag variables on idle
			_StartDimX = Entity.CodeWidth;
			_StartDimY = _GetInteractiveCodeHeight();
			_StartSkewAngle = Entity.SkewAngle;
			_StartSkewAngleY = Entity.SkewAngleY;
			_StartScaleX = Entity.ScaleX;
			_StartScaleY = Entity.ScaleY;
			_StartIsMirrored = Entity.IsMirrored;
			_StartIsFlippedY = Entity.IsFlippedY;
			_StartPosition = Entity.Body.Position;
			_StartRotation = Entity.Body.Rotation;
			// Cleared so the next scale drag latches its own direction.
			_IsDragInitialized = false;

			// In Rotate mode the box is the world-axis box of the current corners, with an
			// identity transform and zero skew.
			if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
			{
				// Bake exact world geometry so corners stay snapped to baseline.
				Trsf currentTransform = Entity.Body.GetTransformation();
				Pnt[] localCorners = _GetLocalCorners();
				Bnd_Box worldBox = new ();
				foreach (var lc in localCorners)
				{
					Pnt wc = lc.Transformed(currentTransform);
					worldBox.Add(wc);
				}

				// If the box is void, the previous box and center are kept.
				if (!worldBox.IsVoid())
				{
					_ScaleAction.Box = worldBox;
					_ScaleAction.Transformation = default;
					_ScaleAction.SkewX = 0.0;
					_ScaleAction.SkewY = 0.0;
					// A custom center persists until _UpdateCustomRotationCenter finds the center
					// back at its default.
					_ScaleAction.RotationCenter = _HasCustomRotationCenter
						? _CustomRotationCenterWorld
						: _GetDefaultRotationCenterWorld(worldBox);
				}
			}
			else
			{
				// Match the visual bounding box mode toggle (F)
				if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
				{
					_UpdateActionsForAABB();
				}
				else
				{
					_UpdateActionsForOBB();
				}
			}
		}
	}

	/// <summary>
	/// Calculates the shape's local geometric center in world space.
	/// </summary>
	private Pnt _GetDefaultRotationCenterWorld(Bnd_Box worldBox)
	{
		if (worldBox.IsVoid())
			return Entity.Body.Position;

		Pnt minCorner = worldBox.CornerMin();
		Pnt maxCorner = worldBox.CornerMax();

		// Z is forced to 0. Example: a box from (0,0) to (40,20) gives (20,10,0).
		return new Pnt((minCorner.X + maxCorner.X) / 2.0, (minCorner.Y + maxCorner.Y) / 2.0, 0);
	}

	/// <summary>
	/// Computes the object's geometric center in local space by calculating
	/// its bounding box (ignoring position, rotation, scale, and skew).
	/// </summary>
	private Pnt _GetLocalGeometryCenter()
	{
		TopoDS_Shape localBRep = Entity?.GetBRep();
		if (localBRep == null || localBRep.IsNull())
			return Pnt.Origin;

		Bnd_Box localBox = new();
		try
		{
			BRepBndLib.Add(localBRep, localBox, true);
		}
		catch
		{
			localBox = localBRep.BoundingBox();
		}

		if (localBox.IsVoid())
			return Pnt.Origin;

		double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
		localBox.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);

		return new Pnt((xmin + xmax) / 2.0, (ymin + ymax) / 2.0, (zmin + zmax) / 2.0);
	}

	/// <summary>
	/// Snapshot the current rotation center as a custom rotation center.
	/// Called when the user exits Rotate mode via R key or toggle.
	/// </summary>
	private void _UpdateCustomRotationCenter()
	{
		if (_ScaleAction == null) return;

		// Compute current world bounds to determine default
		Trsf currentTransform = Entity.Body.GetTransformation();
		Pnt[] localCorners = _GetLocalCorners();
		Bnd_Box worldBox = new();
		foreach (var lc in localCorners)
		{
			Pnt wc = lc.Transformed(currentTransform);
			worldBox.Add(wc);
		}

		Pnt defaultCenter = _GetDefaultRotationCenterWorld(worldBox);
		Pnt currentCenter = _ScaleAction.RotationCenter;

		// Only consider it custom if the center has moved from the default.
		// Use epsilon for floating-point comparison (handles rads/deg conversions).
		const double epsilon = 1e-7;
		_HasCustomRotationCenter = !currentCenter.IsEqual(defaultCenter, epsilon);
		if (_HasCustomRotationCenter)
			_CustomRotationCenterWorld = currentCenter;
	}

	/// <summary>
	/// Applies Case 1 (OBB Mode) live actions handles.
	/// </summary>
	private void _UpdateActionsForOBB()
	{
		Pnt[] localCorners = _GetLocalCorners();
		Pnt p0 = localCorners[0];
		Pnt p1 = localCorners[1];
		Pnt p3 = localCorners[3];

		Vec uVec = new Vec(p0, p1);
		Vec vVec = new Vec(p0, p3);

		// Project and un-rotate
		double angleU = Math.Atan2(uVec.Y, uVec.X);
		Vec uRot = uVec.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angleU);
		Vec vRot = vVec.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angleU);

		double baseW = uRot.X;

		// Skew factor equals tan of local shear
		double rawSkewU = vRot.X;

		double rawMirrorV = vRot.Y;
		// The box always spans positive Y. A downward left edge is expressed by mirroring across
		// the ZOX plane (y to -y) instead.
		bool neg = rawMirrorV < 0;
		if (neg) rawMirrorV = -rawMirrorV;

		// Guard dimensions against zero or negative bounds (Shrink Mode can cross)
		double w = Math.Max(baseW, 0.001);
		double h = Math.Max(rawMirrorV, 0.001);

		// Define BoxScaleLiveAction local base box origin at zero with non-zero span in +X/+Y
		_ScaleAction!.Box = new Bnd_Box(Pnt.Origin, new Pnt(w, h, 0.1));

		// Math: skewVal = tan(angle), so skewRadAngle = atan(rawSkew / actualH)
		double newSkewY = rawSkewU / h;

		Trsf manualTrsf;
		manualTrsf = default; // Initialize as identity transform

		// Mirror Y axis if drag crossed below
		if (neg)
			manualTrsf.SetMirror(Ax2.ZOX);

		Trsf trsfRotZ;
		trsfRotZ = default; // Initialize as identity transform
						   // Compose Rotation Z transform
		trsfRotZ.SetRotation(Ax1.OZ, angleU);
		// Multiplied applies its argument first, so points are mirrored, then rotated, then moved
		// to BL. Reordering these moves the handles off the shape.
		manualTrsf = trsfRotZ.Multiplied(manualTrsf);

		Trsf trsfTrans;
		trsfTrans = default; // Initialize as identity transform
						    // Compose Translation transform
		trsfTrans.SetTranslation(p0.ToVec());
		manualTrsf = trsfTrans.Multiplied(manualTrsf);

		Trsf currentTransform = Entity.Body.GetTransformation();

		// Compose with current transform (Parent -> Manual -> Local)
		Trsf composedTransform = currentTransform.Multiplied(manualTrsf);

		_ScaleAction.Transformation = composedTransform;
		// All shear is expressed as SkewX against the bottom edge; SkewY is always 0 here.
		_ScaleAction.SkewX = Math.Atan(newSkewY);
		_ScaleAction.SkewY = 0;
	}

	/// <summary>
	/// Applies Case 2 (AABB Mode) live actions handles.
	/// </summary>
	private void _UpdateActionsForAABB()
	{
		TopoDS_Shape worldShape = Entity.Body.GetTransformedBRep();
		if (worldShape == null || worldShape.IsNull())
		{
			// This switches the action itself to OBB, so later updates stay in OBB until the mode
			// is toggled.
			_ScaleAction!.BoxType = BoxScaleLiveAction.BoundingBoxType.OBB;
			_UpdateActionsForOBB();
			return;
		}

		Bnd_Box worldBox = new();
		BRepBndLib.Add(worldShape, worldBox);

		if (worldBox.IsVoid())
			return;

		double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
		worldBox.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

		// These become the baseline read by _ProcessAABBScale. The box sits at the origin and the
		// translation puts it at the world min corner, with no rotation.
		_StartAabbMin = new Pnt(xMin, yMin, zMin);
		_StartAabbMax = new Pnt(xMax, yMax, zMax);

		_StartAabbW = xMax - xMin;
		_StartAabbH = yMax - yMin;

		_ScaleAction!.Box = new Bnd_Box(Pnt.Origin, new Pnt(_StartAabbW, _StartAabbH, 0));
		_ScaleAction.SkewX = 0;
		_ScaleAction.SkewY = 0;
		_ScaleAction.Transformation = new Trsf(_StartAabbMin.ToVec());
	}

	#endregion

	#region Hint Message Management

	/// <summary>
	/// Updates the hint message text displayed in workspace corners based on active mode context.
	/// </summary>
	private void _UpdateHintMessage()
	{
		if (_ScaleAction == null) return;

		if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
		{
			SetHintMessage(Strings.Hint_Rotate_Black_Tilt);
		}
		else if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
		{
			SetHintMessage(Strings.Hint_AABB_Scale_Green);
		}
		else
		{
			SetHintMessage(Strings.Hint_OBB_Scale_Red);
		}
	}

	#endregion
	#region Interactive Event Handlers

	private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
	{
		_IsScaling = true;

		if (_ScaleAction!.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
		{
			_ProcessAABBScale(args);
		}
		else
		{
			_ProcessOBBScale(args);
		}
	}

	/// <summary>
	/// Computes the drag-start local corners of the shape.
	/// </summary>
	private Pnt[] _GetStartLocalCorners()
	{
		return _GetLocalCorners(_StartDimX, _StartDimY, _StartSkewAngle, _StartSkewAngleY, _StartScaleX, _StartScaleY, _StartIsMirrored, _StartIsFlippedY);
	}

	/// <summary>
	/// Process dynamic OBB drags using the rigorous PBR snapping framework.
	/// </summary>
	private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
	{
		SetHintMessage(Strings.Hint_OBB_Mode_Snap);

		// 1. Un-skewed, un-rotated baseline corners at drag start
		Pnt[] startCorners = _GetStartLocalCorners();
		Pnt p0 = startCorners[0];   // BL
		Pnt p1 = startCorners[1];   // BR
		Pnt p3 = startCorners[3];   // TL

		Vec uDir = new Vec(p0, p1);
		Vec vDir = new Vec(p0, p3);

		double startH = uDir.Magnitude();
		double startV = vDir.Magnitude();

		if (!_IsDragInitialized)
		{
			// The direction is latched on the first preview event and only reset by an idle
			// _UpdateActions after the drag. The sign factor makes delta the growth of the box on
			// either side. Example: a left handle with Direction.X -1 and DeltaSum 10 gives -1 *
			// -1 * 10 = 10.
			_IsDragInvertedX = args.Direction.X < 0;
			_IsDragInvertedY = args.Direction.Y < 0;
			_IsDragInitialized = true;
		}

		// Control modifier adjusting to absolute world grid positioning
		XY delta = new(args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1), args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));
		// Shift modifier doubles delta relative to center anchor (COG symmetry)
		bool isSymmetric = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
		if (isSymmetric)
		{
			// With Shift the anchor is the center and both sides move, so the size change doubles
			// the drag amount.
			delta.Multiply(2.0);
		}

		if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
		{
			if (delta.X != 0)
			{
				// Ctrl snaps the resulting size, not the delta. Example: grid 5, start 42 and
				// delta 6 give a target of 48, which snaps to 50, so delta becomes 8.
				double targetWidth = startH + delta.X;
				double snappedWidth = Maths.RoundToNearest(targetWidth, WorkspaceController.Workspace.GridStep);
				delta.X = snappedWidth - startH;
			}

			if (delta.Y != 0)
			{
				double targetHeight = startV + delta.Y;
				double snappedHeight = Maths.RoundToNearest(targetHeight, WorkspaceController.Workspace.GridStep);
				delta.Y = snappedHeight - startV;
			}
		}

		double newWidth = startH + delta.X;
		double newHeight = startV + delta.Y;

		// Epsilon floor protection to prevent zero size collapse into div-by-0
		const double eps = 0.001;
		// The floor keeps the sign, so -0.0004 becomes -0.001. An exact 0 has sign 0 and would
		// stay 0, which the next two lines turn into +0.001.
		if (Math.Abs(newWidth) < eps) newWidth = eps * Math.Sign(newWidth);
		if (Math.Abs(newHeight) < eps) newHeight = eps * Math.Sign(newHeight);
		if (newWidth == 0) newWidth = eps;
		if (newHeight == 0) newHeight = eps;

		double ratioU = newWidth / startH;
		double ratioV = newHeight / startV;

		// 2. Anchoring state mapping
		double anchorU = 0.0;
		double anchorV = 0.0;

		if (isSymmetric)
		{
			anchorU = 0.5;
			anchorV = 0.5;
		}
		else
		{
			// The anchor sits on the side opposite the dragged handle. A zero direction means this
			// axis is not dragged; its ratio stays 1 and the anchor is centered.
			if (args.Direction.X > 0) anchorU = 0.0;
			else if (args.Direction.X < 0) anchorU = 1.0;
			else anchorU = 0.5;

			if (args.Direction.Y > 0) anchorV = 0.0;
			else if (args.Direction.Y < 0) anchorV = 1.0;
			else anchorV = 0.5;
		}

		// 3. Obtain mathematical anchor in the cluster origin's UV plane via inverse projection
		Vec uVec = new Vec(p0, p1);
		Vec vVec = new Vec(p0, p3);

		// This is the cross product of the two edges. It is zero when they are parallel, for
		// example at zero height, and then the loop below falls back to an orthogonal frame along
		// the bottom edge.
		double det = uVec.X * vVec.Y - uVec.Y * vVec.X;

		Pnt anchorPoint = p0.Translated(uVec.Multiplied(anchorU).Added(vVec.Multiplied(anchorV)));

		// 4. Perform correct affine transformation (scale mapping preserving local shear angle)
		Pnt[] finalCorners = new Pnt[4];
		if (Math.Abs(det) < 1e-10)
		{
			// Collinear or degenerated case
			Vec uNorm = uVec.Normalized();
			Vec vPerp = new Vec(-uNorm.Y, uNorm.X, 0);
			for (int i = 0; i < 4; i++)
			{
				Vec vVecRel = new Vec(anchorPoint, startCorners[i]);
				double distU = vVecRel.Dot(uNorm) * ratioU;
				double distV = vVecRel.Dot(vPerp) * ratioV;
				finalCorners[i] = anchorPoint.Translated(uNorm.Multiplied(distU).Added(vPerp.Multiplied(distV)));
			}
		}
		else
		{
			// Math: un = (X_n * V_y - Y_n * V_x) / det
			//       vn = (U_x * Y_n - U_y * X_n) / det
			for (int i = 0; i < 4; i++)
			{
				Vec vVecRel = new Vec(anchorPoint, startCorners[i]);
				// Cramer's rule solves rel = un*u + vn*v. Scaling un and vn along the original
				// edges keeps the edge directions, and with them the shear angle. Example: rel = u
				// gives un 1 and vn 0.
				double un = (vVecRel.X * vVec.Y - vVecRel.Y * vVec.X) / det;
				double vn = (uVec.X * vVecRel.Y - uVec.Y * vVecRel.X) / det;

				// Apply scaling ratios in the local coordinate frame
				Vec vpRel = uVec.Multiplied(un * ratioU).Added(vVec.Multiplied(vn * ratioV));
				finalCorners[i] = anchorPoint.Translated(vpRel);
			}
		}

		// 5. Transform points from local body frame -> World
		Trsf bodyTransform = new Trsf(_StartRotation, _StartPosition.ToVec());
		Pnt[] worldCorners = new Pnt[4];
		for (int i = 0; i < 4; i++)
		{
			worldCorners[i] = finalCorners[i].Transformed(bodyTransform);
		}

		// 5.5. Compute preview CODE values from skewed corners
		// worldCorners are already skewed because the start corners include skew
		_ApplySkewTransform(worldCorners, isPreview: true);

		// 6. Update action handles and preview yellow lines
		// Use skewed preview corners if available, otherwise fall back
		_UpdateActionsForOBBWithPreviewCorners(_PreviewCorners ?? worldCorners);

		// 7. Dimension HUD
		_UpdateHudForOBB(Math.Abs(_PreviewCodeWidth), Math.Abs(_PreviewCodeHeight));
	}

	/// <summary>
	/// Updates OBB handle geometry from exact preview world corners instead of Body.GetTransformation().
	/// This ensures handles appear at the exact preview corner positions.
	/// </summary>
	private void _UpdateActionsForOBBWithPreviewCorners(Pnt[] worldCorners)
	{
		Pnt p0 = worldCorners[0];   // Origin (BL)
		Pnt p1 = worldCorners[1];   // BR
		// TL is used, not TR, so a skewed shape keeps its left edge direction.
		Pnt p3 = worldCorners[3];   // TL (not p2, to preserve non-rectangular shapes)

		Vec uVec = new Vec(p0, p1);
		Vec vVec = new Vec(p0, p3);

		// Project world corners to extract rotation
		double angleU = Math.Atan2(uVec.Y, uVec.X);
		Vec uRot = uVec.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angleU);
		Vec vRot = vVec.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angleU);

		double actualW = uRot.X;
		double rawSkewU = vRot.X;
		double localH = vRot.Y;

		// Handle negative heights by mirroring vector downwards
		bool neg = localH < 0;
		if (neg)
		{
			localH = -localH;
		}

		double w = Math.Max(actualW, 0.001);
		double h = Math.Max(localH, 0.001);

		// Define BoxScaleLiveAction local base box origin at zero with non-zero span
		_ScaleAction!.Box = new Bnd_Box(Pnt.Origin, new Pnt(w, h, 0.1));

		double skew = rawSkewU / h;

		Trsf manualTrsf = default;
		// Mirror Y axis if dragged below baseline
		if (neg)
			manualTrsf.SetMirror(Ax2.ZOX);

		Trsf trsfRotZ = default;
		trsfRotZ.SetRotation(Ax1.OZ, angleU);
		manualTrsf = trsfRotZ.Multiplied(manualTrsf);

		Trsf trsfTrans = default;
		trsfTrans.SetTranslation(p0.ToVec());
		manualTrsf = trsfTrans.Multiplied(manualTrsf);

		// Corners are already in world space, so no body transform is composed
		_ScaleAction.Transformation = manualTrsf;
		_ScaleAction.SkewX = Math.Atan(skew);
		_ScaleAction.SkewY = 0;
	}

	private void _UpdateHudForOBB(double w, double h)
	{
		if (_HudElements[0] == null)
		{
			_HudElements[0] = new LabelHudElement();
			Add(_HudElements[0]);
		}
		_HudElements[0].SetValue($"Width: {w:F2}, Height: {h:F2}");
	}

	/// <summary>
	/// Process dynamic AABB drags with spacebar-based H/V flips.
	/// </summary>
	private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
	{
		SetHintMessage(Strings.Hint_AABB_Mode_Flip);

		if (!_IsDragInitialized)
		{
			_IsDragInvertedX = args.Direction.X < 0;
			_IsDragInvertedY = args.Direction.Y < 0;
			_IsDragInitialized = true;
		}

		XY delta = new(args.DeltaSum * args.Direction.X * (_IsDragInvertedX ? -1 : 1), args.DeltaSum * args.Direction.Y * (_IsDragInvertedY ? -1 : 1));

		// Handle symmetric Shift modifier
		bool isSymmetric = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
		if (isSymmetric)
		{
			delta.Multiply(2.0);
		}

		double newW = _StartAabbW + delta.X;
		double newH = _StartAabbH + delta.Y;

		// Dynamic scale (flips negative bounds smoothly)
		var scaleX = newW / _StartAabbW;
		var scaleY = newH / _StartAabbH;

		// Drag Protection: Prevent scale explosions (splitting) by clamping scales to a tiny non-zero floor
		if (Math.Abs(scaleX) < 0.001) scaleX = 0.001 * Math.Sign(scaleX);
		if (Math.Abs(scaleY) < 0.001) scaleY = 0.001 * Math.Sign(scaleY);
		if (scaleX == 0) scaleX = 0.001;
		if (scaleY == 0) scaleY = 0.001;

		// Map ratios dynamically for sign-flipping
		double anchorX = _IsDragInvertedX ? _StartAabbMax.X : _StartAabbMin.X;
		double anchorY = _IsDragInvertedY ? _StartAabbMax.Y : _StartAabbMin.Y;

		if (isSymmetric)
		{
			anchorX = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
			anchorY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
		}

		// Compute the exact skewed coordinates of the 3 anchor corners at start
		double hV = _StartDimX / 2.0; // half CodeWidth
		double hU = _StartDimY / 2.0; // half CodeHeight
		double skewVal = Math.Tan(_StartSkewAngle.ToRad());
		double skewUVal = Math.Tan(_StartSkewAngleY.ToRad());

		Pnt pV0 = new Pnt(0, 0, 0);                    // BL
		Pnt pV1 = new Pnt( hV + (0 * skewVal), 0 + hV * skewUVal, 0); // BR
		Pnt pU1 = new Pnt( 0 + hU * skewVal, hU + 0 * skewUVal, 0); // TL
		Pnt pC0 = new Pnt(-hV, -hU, 0); // corner 0, which skew and scale pivot on

		// Transform the local corners of the shape to WORLD space:
		Trsf bodyTrsf = new Trsf(_StartRotation, _StartPosition.ToVec());
		// pV0 is the body origin. The preview body position is taken from corner 0 below, since
		// skew pivots there.
		pV0.Transform(bodyTrsf);
		pV1.Transform(bodyTrsf);
		pU1.Transform(bodyTrsf);
		pC0.Transform(bodyTrsf);

		// Apply horizontal and vertical anchor scaling
		pV0.X = anchorX + (pV0.X - anchorX) * scaleX;
		pV0.Y = anchorY + (pV0.Y - anchorY) * scaleY;

		pV1.X = anchorX + (pV1.X - anchorX) * scaleX;
		pV1.Y = anchorY + (pV1.Y - anchorY) * scaleY;

		pU1.X = anchorX + (pU1.X - anchorX) * scaleX;
		pU1.Y = anchorY + (pU1.Y - anchorY) * scaleY;

		pC0.X = anchorX + (pC0.X - anchorX) * scaleX;
		pC0.Y = anchorY + (pC0.Y - anchorY) * scaleY;

		// Recompute width, height, skew using the 3 skewed anchor points
		// extract scaled width and height
		Vec localNewVVec = new Vec(pV0, pV1);
		Vec localNewUVec = new Vec(pV0, pU1);
		Trsf rotTrsf = new Trsf(Entity.Body.Rotation, Vec.Zero).Inverted();
		localNewVVec.Transform(rotTrsf);
		localNewUVec.Transform(rotTrsf);

		double newCw_local = localNewVVec.X;
		double newSkewAngle_local = localNewVVec.Y / (Math.Abs(newCw_local) > 1e-9 ? newCw_local : 1.0);

		double newCh_local = localNewUVec.Y;
		double newSkewAngleY_local = localNewUVec.X / (Math.Abs(newCh_local) > 1e-9 ? newCh_local : 1.0);

		// guard div-by-zero scales
		if (Math.Abs(newCw_local) < 1e-9) newSkewAngle_local = 0;
		if (Math.Abs(newCh_local) < 1e-9) newSkewAngleY_local = 0;

		// Store the preview body world position: the scaled corner 0 plus the new half sizes
		_PreviewBodyPosition = pC0.Translated(new Vec(newCw_local, newCh_local, 0).Transformed(new Trsf(Entity.Body.Rotation, Vec.Zero)));

		// ---- Store live preview values (applied on drag finish) ----
		_PreviewCodeWidth = newCw_local * 2.0;
		_PreviewSkewAngleY = Math.Atan(newSkewAngle_local).ToDeg();
		_PreviewCodeHeight = Entity.ConvertInteractiveHeightToCodeHeight(newCh_local * 2.0, _PreviewCodeWidth);
		_PreviewSkewAngle = Math.Atan(newSkewAngleY_local).ToDeg();

		// ---- Preview yellow lines for AABB mode ----
		bool hFlip = _IsDragInvertedX;
		bool vFlip = _IsDragInvertedY;

		Pnt[] previewCorners = new Pnt[4];
		// Non-flipped: BL at anchor, growing right/up
		// Flipped: grows left/down from anchor
		if (isSymmetric)
		{
			previewCorners[0] = new Pnt(anchorX - newW / 2.0, anchorY - newH / 2.0, 0);
			previewCorners[1] = new Pnt(anchorX + newW / 2.0, anchorY - newH / 2.0, 0);
			previewCorners[2] = new Pnt(anchorX + newW / 2.0, anchorY + newH / 2.0, 0);
			previewCorners[3] = new Pnt(anchorX - newW / 2.0, anchorY + newH / 2.0, 0);
		}
		else if (!hFlip && !vFlip)
		{
			previewCorners[0] = new Pnt(anchorX, anchorY, 0);
			previewCorners[1] = new Pnt(anchorX + newW, anchorY, 0);
			previewCorners[2] = new Pnt(anchorX + newW, anchorY + newH, 0);
			previewCorners[3] = new Pnt(anchorX, anchorY + newH, 0);
		}
		else if (hFlip && !vFlip)
		{
			previewCorners[0] = new Pnt(anchorX - newW, anchorY, 0);
			previewCorners[1] = new Pnt(anchorX, anchorY, 0);
			previewCorners[2] = new Pnt(anchorX, anchorY + newH, 0);
			previewCorners[3] = new Pnt(anchorX - newW, anchorY + newH, 0);
		}
		else if (!hFlip && vFlip)
		{
			previewCorners[0] = new Pnt(anchorX, anchorY - newH, 0);
			previewCorners[1] = new Pnt(anchorX + newW, anchorY - newH, 0);
			previewCorners[2] = new Pnt(anchorX + newW, anchorY, 0);
			previewCorners[3] = new Pnt(anchorX, anchorY, 0);
		}
		else
		{
			previewCorners[0] = new Pnt(anchorX - newW, anchorY - newH, 0);
			previewCorners[1] = new Pnt(anchorX, anchorY - newH, 0);
			previewCorners[2] = new Pnt(anchorX, anchorY, 0);
			previewCorners[3] = new Pnt(anchorX - newW, anchorY, 0);
		}

		// Store preview corners for hover handle positioning + drag preview
		_PreviewCorners = previewCorners;

		// Lazy init + update preview yellow lines
		_EnsurePreviewLines();
		_UpdatePreviewLines(previewCorners);

		// Shift keep-center delta relative to body center since corners have changed
		Vec offsetShift = new Vec();
		// The box origin is its min corner. It moves when the fixed side is max or the center.
		// Example: a symmetric drag of 10 doubles delta to 20, gives an offset of -20, and halves
		// that to -10, so each side moves 10.
		if (delta.X != 0) if (_IsDragInvertedX || isSymmetric) offsetShift.X -= delta.X;
		if (delta.Y != 0) if (_IsDragInvertedY || isSymmetric) offsetShift.Y -= delta.Y;
		if (isSymmetric) offsetShift.Scale(0.5);

		// Re-construct preview TRSF
		double translateAbsWidth = Math.Max(Math.Abs(newW), 0.001);
		double translateAbsHeight = Math.Max(Math.Abs(newH), 0.001);
		Pnt newMin = _StartAabbMin.Translated(offsetShift);
		// A negative size moves the min corner across the anchor, so the handle box keeps a
		// positive span.
		if (newW < 0) newMin.X = newMin.X + newW;
		if (newH < 0) newMin.Y = newMin.Y + newH;

		_ScaleAction!.Box = new Bnd_Box(Pnt.Origin, new Pnt(translateAbsWidth, translateAbsHeight, 0));
		_ScaleAction.SetTransformationDuringDrag(new Trsf(newMin.ToVec()));

		// Update dimension HUD
		if (_HudElements[0] == null)
		{
			_HudElements[0] = new LabelHudElement();
			Add(_HudElements[0]);
		}
		_HudElements[0].SetValue($"Scale: {scaleX:F2} x {scaleY:F2}");
	}

	private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
	{
		_IsScaling = false;

		// Apply stored preview values to the shape
		if (_PreviewBodyPosition.HasValue)
		{
			Entity.Body!.Position = _PreviewBodyPosition.Value;
			Entity.CodeWidth = _PreviewCodeWidth;
			Entity.CodeHeight = _PreviewCodeHeight;
			Entity.SkewAngle = _PreviewSkewAngle;
			Entity.SkewAngleY = _PreviewSkewAngleY;
		}

		_RemovePreviewLines();
		_PreviewBodyPosition = null;

		// An unmoved drag does not commit.
		if (!args.DeltaSum.IsEqual(0, double.Epsilon))
			CommitChanges();

		_HudElements.ForEach(Remove);
		_HudElements.Fill(null);

		RemoveHintMessage();
		// _IsScaling is cleared first so this idle update re-reads the committed shape as the next
		// drag's baseline.
		_UpdateActions();
	}

	private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
	{
		_IsMoving = true;
		SetHintMessage(Strings.Hint_DragInsideBBox_Move);

		Vec delta = args.DeltaSum;

		// Control modifier adjusting to absolute world grid positioning
		if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
		{
			double targetX = _StartPosition.X + delta.X;
			double targetY = _StartPosition.Y + delta.Y;

			double snappedX = Maths.RoundToNearest(targetX, WorkspaceController.Workspace.GridStep);
			double snappedY = Maths.RoundToNearest(targetY, WorkspaceController.Workspace.GridStep);

			delta = new Vec(snappedX - _StartPosition.X, snappedY - _StartPosition.Y, 0);
		}

		// The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
		Vec worldDelta = delta;
		_PreviewBodyPosition = _StartPosition.Translated(worldDelta);

		// Build preview world corners for drag-start shape + new position
		Pnt[] startCorners = _GetStartLocalCorners();
		// The outline shows the drag-start shape at the new position, keeping the current
		// rotation.
		Trsf previewBodyTransform = new Trsf(Entity.Body.Rotation);
		previewBodyTransform.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());
		Pnt[] previewCorners = new Pnt[4];
		for (int i = 0; i < 4; i++)
			previewCorners[i] = startCorners[i].Transformed(previewBodyTransform);

		// Store preview corners + update HintLines
		_PreviewCorners = previewCorners;
		_EnsurePreviewLines();
		_UpdatePreviewLines(previewCorners);

		// Update handles to preview state during drag
		if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
		{
			Pnt newMin = _StartAabbMin.Translated(worldDelta);
			_ScaleAction.SetTransformationDuringDrag(new Trsf(newMin.ToVec()));
		}
		else
		{
			_UpdateActionsForOBBWithPreview();
		}
	}

	/// <summary>
	/// Update action handles for OBB mode using the drag-start corners at the preview body position.
	/// </summary>
	private void _UpdateActionsForOBBWithPreview()
	{
		Pnt[] startCorners = _GetStartLocalCorners();
		Pnt p0 = startCorners[0];
		Pnt p1 = startCorners[1];
		Pnt p3 = startCorners[3];

		Vec uVec = new Vec(p0, p1);
		Vec vVec = new Vec(p0, p3);

		double angleU = Math.Atan2(uVec.Y, uVec.X);
		Vec uRot = uVec.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angleU);
		Vec vRot = vVec.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -angleU);

		double actualW = uRot.X;
		double rawSkewU = vRot.X;
		double localH = vRot.Y;

		// Handle negative heights by mirroring vector downwards
		bool neg = localH < 0;
		if (neg)
			localH = -localH;

		double w = Math.Max(actualW, 0.001);
		double h = Math.Max(localH, 0.001);
		Bnd_Box box = new Bnd_Box(Pnt.Origin, new Pnt(w, h, 0.1));

		double skew = rawSkewU / h;

		Trsf manualTrsf = default;
		if (neg)
			manualTrsf.SetMirror(Ax2.ZOX);

		Trsf trsfRotZ = default;
		trsfRotZ.SetRotation(Ax1.OZ, angleU);
		manualTrsf = trsfRotZ.Multiplied(manualTrsf);

		Trsf trsfTrans = default;
		trsfTrans.SetTranslation(p0.ToVec());
		manualTrsf = trsfTrans.Multiplied(manualTrsf);

		// Use preview body transform instead of committed Body transform
		var previewTransform = new Trsf(Entity.Body.Rotation);
		previewTransform.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());

		Trsf composedTransform = previewTransform.Multiplied(manualTrsf);
		_ScaleAction!.SetBoxStateDuringDrag(box, composedTransform, Math.Atan(skew), 0);
	}

	private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
	{
		_IsMoving = false;

		// Apply stored preview position to body
		if (_PreviewBodyPosition.HasValue)
		{
			Entity.Body!.Position = _PreviewBodyPosition.Value;
		}

		_RemovePreviewLines();
		_PreviewBodyPosition = null;

		if (!args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
			CommitChanges();

		_HudElements.ForEach(Remove);
		_HudElements.Fill(null);

		RemoveHintMessage();
		_UpdateActions();
	}

	private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
	{
		// The start pose is captured only on the first event of a rotate drag.
		if (!_IsRotating)
		{
			_IsRotating = true;
			// Initialize rotation drag start state
			_StartPosition = Entity.Body.Position;
			_StartRotation = Entity.Body.Rotation;
		}

		SetHintMessage(Strings.Hint_DragCorners_Rotate15);

		double deltaAngle = args.DeltaSum;

		// Snap rotation angle to 15 degrees increments when Shift is pressed
		double shiftSnapStep = 15.0.ToRad();
		if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
		{
			// Example: 0.3 rad (17.2°) divided by 15° is 1.15, which rounds to 1, so the rotation
			// becomes 15°.
			deltaAngle = Math.Round(deltaAngle / shiftSnapStep) * shiftSnapStep;
		}

		// Rotate around the action's rotation center
		Pnt worldCenter = args.RotationCenter;

		// 2. Calculate logical new world Body Position
		Ax1 axisZ = new Ax1(worldCenter, Dir.DZ);
		Trsf centerRotTrsf = new Trsf();
		centerRotTrsf.SetRotation(axisZ, deltaAngle);

		// The position orbits the rotation center. The delta is multiplied on the left, so it
		// turns about world Z after the start rotation.
		Pnt previewPos = _StartPosition.Transformed(centerRotTrsf);

		// 3. Calculate preview rotation quaternion
		Quaternion deltaQuat = new Quaternion(Dir.DZ.ToVec(), deltaAngle);
		Quaternion previewQuat = deltaQuat.Multiplied(_StartRotation);

		// 4. Compute skewed world corners for preview (handles + box + drag snap)
		_PreviewBodyPosition = previewPos;
		_PreviewBodyRotation = previewQuat;

		// The body is unchanged during the drag, so the current corners rotated about the center
		// give the preview outline.
		Trsf currentTransform = Entity.Body.GetTransformation();
		Pnt[] localCorners = _GetLocalCorners();
		Pnt[] worldCorners = new Pnt[4];
		Bnd_Box previewBox = new();

		for (int i = 0; i < 4; i++)
		{
			Pnt currentWorld = localCorners[i].Transformed(currentTransform);
			worldCorners[i] = currentWorld.Transformed(centerRotTrsf);
			previewBox.Add(worldCorners[i]);
		}

		// Store preview corners + update HintLines
		_PreviewCorners = worldCorners;
		_EnsurePreviewLines();
		_UpdatePreviewLines(worldCorners);

		// 5. Update HUD readout
		if (_HudElements[0] == null)
		{
			_HudElements[0] = new LabelHudElement();
			Add(_HudElements[0]);
		}
		_HudElements[0].SetValue($"Rotation: {deltaAngle * 180.0 / Math.PI:F1}°");
	}

	private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
	{
		_IsRotating = false;

		// Apply stored preview values to body
		if (_PreviewBodyPosition.HasValue)
		{
			Entity.Body!.Position = _PreviewBodyPosition.Value;
		}
		if (_PreviewBodyRotation.HasValue)
		{
			Entity.Body!.Rotation = _PreviewBodyRotation.Value;
		}

		_RemovePreviewLines();
		_PreviewBodyPosition = null;
		_PreviewBodyRotation = null;

		// A zero-angle rotate does not commit.
		if (!args.DeltaSum.IsEqual(0, 1e-10))
			CommitChanges();

		_HudElements.ForEach(Remove);
		_HudElements.Fill(null);

		RemoveHintMessage();
		_UpdateActions();
	}

	#endregion
	#region Slant Skew operation Actions

	private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
	{
		if (!_IsSkewing)
		{
			_IsSkewing = true;
			// The handle index is latched at the start of the drag.
			_SkewHandleIndex = args.HandleIndex;

			// Snapshot starting world box coordinates
			Trsf initTransform = Entity.Body.GetTransformation();
			// The start values come from the last idle _UpdateActions, not from the live Entity.
			Pnt[] localCorners = _GetLocalCorners(_StartDimX, _StartDimY, _StartSkewAngle, _StartSkewAngleY, _StartScaleX, _StartScaleY, _StartIsMirrored, _StartIsFlippedY);
			_StartCorners = new Pnt[4];
			_StartBox = new Bnd_Box();
			for (int i = 0; i < 4; i++)
			{
				_StartCorners[i] = localCorners[i].Transformed(initTransform);
				_StartBox.Add(_StartCorners[i]);
			}

			// Initialize yellow plane visual HintLines
			_SkewObbLines = new HintLine[4];
			for (int i = 0; i < 4; i++)
			{
				_SkewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid)
				{
					Color = Colors.ActionBlue
				};
				Add(_SkewObbLines[i]);
			}
		}

		SetHintMessage(Strings.Hint_DragMidpoints_Skew);

		// Apply yellow dynamic grid angle preview
		double currAngle = args.DeltaSum;

		// Snap skew angle to 5 degrees increments when Shift is pressed
		double ctrlSnapStep = 5.0.ToRad();
		if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
		{
			// Example: 0.1 rad (5.73°) divided by 5° is 1.15, which rounds to 1, so the skew
			// becomes 5°.
			currAngle = Math.Round(currAngle / ctrlSnapStep) * ctrlSnapStep;
		}
		// Invert Left/Right useguide skewing angles so they match user intuition:
		// Dragging MidLeft right (away) or MidRight left (toward) gives positive delta.
		// Since these handles connect to left/right edges (start=Left), we invert these two.
		if (args.HandleIndex == 5 || args.HandleIndex == 6)
		{
			currAngle = -currAngle;
		}

		_CurrentSkewAngle = currAngle;

		// 1. Compute the 2x2 Anchor Pivot (fixed edge)
		Pnt pMinX_MinY = _StartBox.CornerMin();
		Pnt pMaxX_MaxY = _StartBox.CornerMax();

		// This is a tangent used as a slope: 10° gives about 0.176 of offset per unit of distance.
		double slantRad = Math.Tan(currAngle);

		// 3. Generate preview World corners
		Pnt[] currentCorners = new Pnt[4];
		for (int i = 0; i < 4; i++)
		{
			Pnt P = _StartCorners[i];
			double outX = P.X;
			double outY = P.Y;

			// Each case keeps one edge of the start box fixed, the one at zero distance. Case 4
			// keeps the top edge, 5 the right, 6 the bottom and 7 the left. Example for case 6: a
			// corner 10 above the bottom shifts 1.76 in X at 10°.
			switch (args.HandleIndex)
			{
				case 4: // MidRight (shears toward Top/Y-MAX) -> outX shifts by height
					outX = P.X + (pMaxX_MaxY.Y - P.Y) * slantRad;
					break;
				case 5: // MidTop (shears TOP edge toward Right) -> outY shifts by width
					outY = P.Y + (pMaxX_MaxY.X - P.X) * slantRad;
					break;
				case 6: // MidLeft (shears toward Top/Y-MAX) -> outX shifts by height
					outX = P.X + (P.Y - pMinX_MinY.Y) * slantRad;
					break;
				case 7: // MidBottom (shears BOTTOM edge toward Right) -> outY shifts by width
					outY = P.Y + (P.X - pMinX_MinY.X) * slantRad;
					break;
			}
			currentCorners[i] = new Pnt(outX, outY, 0);
		}

		// 4. Update Yellow HintLines
		for (int i = 0; i < 4; i++) _SkewObbLines![i].Set(currentCorners[i], currentCorners[(i + 1) % 4]);

		// Update BoxScaleLiveAction visual outline (using identical points)
		Bnd_Box previewBox = new();
		foreach (var pt in currentCorners) previewBox.Add(pt);
		// The handle box becomes the world-axis box of the sheared corners, with no transform or
		// skew of its own.
		_ScaleAction.Box = previewBox;
		_ScaleAction.Transformation = default;
		_ScaleAction.SkewX = 0.0;
		_ScaleAction.SkewY = 0.0;

		// HUD readout
		if (_HudElements[0] == null)
		{
			_HudElements[0] = new LabelHudElement();
			Add(_HudElements[0]);
		}
		_HudElements[0].SetValue($"Skew: {(currAngle * 180.0 / Math.PI):F1}°");

		// Apply preview values to the shape DURING the drag so the user gets a real-time preview
		_ApplySkewTransform(currentCorners, isPreview: true);
	}

	private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
	{
		_IsSkewing = false;

		// Apply stored preview values to shape before cleanup
		if (_PreviewBodyPosition.HasValue)
		{
			Entity.Body!.Position = _PreviewBodyPosition.Value;
			Entity.CodeWidth = _PreviewCodeWidth;
			Entity.CodeHeight = _PreviewCodeHeight;
			Entity.SkewAngle = _PreviewSkewAngle;
			Entity.SkewAngleY = _PreviewSkewAngleY;
			CommitChanges();
		}

		_RemovePreviewLines();

		_PreviewBodyPosition = null;

		// Cleared so the next skew drag takes a new snapshot.
		_StartCorners = null;
		if (_SkewObbLines != null)
		{
			foreach (var line in _SkewObbLines)
				if (line != null) Remove(line);
			_SkewObbLines = null;
		}

		_HudElements.ForEach(Remove);
		_HudElements.Fill(null);

		RemoveHintMessage();
		_UpdateActions();
	}

	/// <summary>
	/// Converts yellow skewed corners into absolute shape configurations: pure shear scale and clean rotation.
	/// </summary>
	private void _ApplySkewTransform(Pnt[] skewedCorners, bool isPreview = false)
	{
		// Brings the world corners back into the drag-start body frame: first undo the start
		// position, then the start rotation. Order matters because the rotation is about the
		// origin.
		Trsf worldInverse = new Trsf(_StartRotation, Vec.Zero).Inverted();
		Pnt[] localSkew = new Pnt[4];
		for (int i = 0; i < 4; i++)
		{
			localSkew[i] = skewedCorners[i]
							.Translated(_StartPosition.ToVec().Reversed())
							.Transformed(worldInverse);
		}

		Vec rcVec = new Vec(localSkew[0], localSkew[1]);
		Vec vVec = new Vec(localSkew[0], localSkew[3]);

		double storedScaleX = _StartScaleX * (_StartIsMirrored ? -1 : 1);
		double storedScaleY = _StartScaleY * (_StartIsFlippedY ? -1 : 1);

		// Guard against pure zero scales (e.g. from double-click without drag or no drag)
		if (Math.Abs(storedScaleX) < 1e-9) storedScaleX = Math.Sign(rcVec.X) == 0 ? 1 : Math.Sign(rcVec.X);
		if (Math.Abs(storedScaleY) < 1e-9) storedScaleY = Math.Sign(vVec.Y) == 0 ? 1 : Math.Sign(vVec.Y);

		// Ensure we never divide by exact zero when params explicitly 0 (default code state)
		if (Math.Abs(storedScaleX) < 1e-9) storedScaleX = 1;
		if (Math.Abs(storedScaleY) < 1e-9) storedScaleY = 1;

		// Width is the bottom edge's X over the signed start scale, and hi is that edge's slope.
		// Height and ho do the same for the left edge. Example: local BL (0,0), BR (40,0), TL
		// (20,20) at scale 1 give width 40, hi 0, height 20 and ho 1, so SkewAngle becomes 45° and
		// SkewAngleY 0°. This matches how _GetLocalCorners feeds SkewAngle into X and SkewAngleY
		// into Y.
		double width = rcVec.X / storedScaleX;
		double hi = rcVec.Y / (Math.Abs(width) > 1e-9 ? width : 1.0);
		if (Math.Abs(width) < 1e-9) hi = 0.0;

		// Scaling back out the unit scales applied for old skewed height
		double height = vVec.Y / storedScaleY;
		double ho = vVec.X / (Math.Abs(height) > 1e-9 ? height : 1.0);
		if (Math.Abs(height) < 1e-9) ho = 0.0;

		// 3. Offset CODE position to keep shape geometric center anchored.
		// Local profiles are built symmetric in [-w/2, w/2] x [-h/2, h/2].
		// Box local origin is at CORNER-MIN = (0,0) before transformation.
		// Delta from Box-corner origin to geometric center = (half_w, half_h).
		double halfW = width / 2.0;
		double halfH = height / 2.0;
		Pnt boxOrigin = new Pnt(-halfW, -halfH, 0.0);

		Trsf bodyRotation = new Trsf(_StartRotation, Vec.Zero);
		Pnt newBodyPosition = skewedCorners[0].Translated(boxOrigin.Transformed(bodyRotation).ToVec().Reversed());

		if (isPreview)
		{
			// Store preview values — do NOT modify shape (avoids computation spikes)
			_PreviewBodyPosition = newBodyPosition;
			_PreviewCodeWidth = width;
			// The height is converted back from the interactive height, so the stored value is a
			// CodeHeight.
			_PreviewCodeHeight = Entity.ConvertInteractiveHeightToCodeHeight(height, width);
			_PreviewSkewAngle = Math.Atan(ho).ToDeg();
			_PreviewSkewAngleY = Math.Atan(hi).ToDeg();

			// Store preview skewed corners
			_PreviewCorners = skewedCorners;

			// Update Preview HintLines
			_EnsurePreviewLines();
			_UpdatePreviewLines(skewedCorners);
		}
		else
		{
			// Apply final values on drag release — realign CODE body centered at new world center
			Entity.CodeWidth = width;
			Entity.CodeHeight = Entity.ConvertInteractiveHeightToCodeHeight(height, width);
			Entity.SkewAngle = Math.Atan(ho).ToDeg();
			Entity.SkewAngleY = Math.Atan(hi).ToDeg();
			Entity.Body!.Position = newBodyPosition;
		}
	}

	#endregion

	/// <summary>
	/// Registers this editor for BarCode shapes.
	/// </summary>
	[AutoRegister]
	internal static void Register()
	{
		RegisterEditor<BarCodeEditor>();
	}
}
