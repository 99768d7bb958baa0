using System;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using Point = TELVIBEX.Interaction.PointAction;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// Tool responsible for interactively creating a Frustum (truncated cone).
/// Follows the sequential logic: Center -> Bottom Radius -> Top Radius -> Height
/// </summary>
public class CreateFrustumTool : Tool
{
	#region Phase Enum

	private enum Phase
	{
		/// <summary>We are waiting for the user to indicate the TRUE CENTER of the bottom circle</summary>
		PivotPoint,
		/// <summary>We are waiting for the user to indicate the radius of the bottom circle</summary>
		BottomRadius,
		/// <summary>We are waiting for the user to indicate the radius of the top circle</summary>
		TopRadius,
		/// <summary>We are waiting for the user to type/indicate the height along the Z axis</summary>
		Height,
	}

	#endregion

	#region Fields

	/// <summary>
	/// The phase routes values typed into the HUD to the step that is currently active.
	/// </summary>
	private Phase _CurrentPhase;

	/// <summary>Working plane at the time of the interaction</summary>
	private Pln _Plane;

	/// <summary>TRUE center of the bottom circle</summary>
	private Pnt _PivotPoint;

	/// <summary>
	/// This is the pivot in plane parameters; every radius is measured from it.
	/// </summary>
	private Pnt2d _PointPlane1;
	/// <summary>
	/// This is the point on the bottom circle. It later becomes the origin of the height axis.
	/// </summary>
	private Pnt2d _PointPlane2;

	private double _BottomRadius;
	private double _TopRadius;
	private double _Height;

	private Frustum _PreviewShape;
	private VisualObject _VisualShape;
	private bool _IsTemporaryVisual;

	private Coord2DHudElement _Coord2DHudElement;
	private ValueHudElement _ValueHudElement;

	#endregion

	#region Methods

	/// <summary>
	/// Called when the tool starts. We start the pivot selection action.
	/// </summary>
	protected override bool OnStart()
	{
		// Ensures no entities are selected when entering the tool
		WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);

		var pivotAction = new Point();
		if (!StartAction(pivotAction)) return false;

		pivotAction.Preview += _PivotAction_Preview;
		pivotAction.Finished += _PivotAction_Finished;

		_CurrentPhase = Phase.PivotPoint;
		SetHintMessage(Tr.T("Hud_SelectFrustumBottomCenter"));
		// HUD displays floating-point coordinates projected onto the workplane (relative X, Y)
		_Coord2DHudElement = new Coord2DHudElement();
		Add(_Coord2DHudElement);

		SetCursor(Cursors.SetPoint);
		return true;
	}

	/// <summary>
	/// Called when the tool is finished/cleaned up.
	/// </summary>
	protected override void Cleanup()
	{
		// If the preview object was added to the workspace visual objects dictionary, make sure to remove it.
		// A ghost is not in it, and the workspace visual of a committed body must stay.
		if (_VisualShape != null)
		{
			if (!_IsTemporaryVisual)
				WorkspaceController.VisualObjects.Remove(_VisualShape.Entity);
			_VisualShape.Remove();
			_VisualShape = null;
		}

		base.Cleanup();
	}

	/// <summary>
	/// Updates the ToolTip displaying the projected coordinates on the XY plane during mouse movement.
	/// </summary>
	private void _PivotAction_Preview(Point sender, Point.EventArgs args)
	{
		_Coord2DHudElement?.SetValues(args.PointOnPlane.X, args.PointOnPlane.Y);
	}

	/// <summary>
	/// Called when the object's center (pivot) is finalized with a mouse click.
	/// </summary>
	private void _PivotAction_Finished(Point action, Point.EventArgs args)
	{
		// This plane is used to turn plane parameters back into 3D points in every later phase.
		_Plane = WorkspaceController.Workspace.WorkingPlane;

		_PointPlane1 = args.PointOnPlane; // Projected center on the XY plane
		_PivotPoint = args.Point;        // True 3D point of the center

		StopAction(action);

		// Transition to the Bottom Radius definition phase
		var bottomRadiusAction = new Point();
		if (!StartAction(bottomRadiusAction)) return;

		bottomRadiusAction.Preview += _BottomRadiusAction_Preview;
		bottomRadiusAction.Finished += _BottomRadiusAction_Finished;

		_CurrentPhase = Phase.BottomRadius;
		SetHintMessage(Tr.T("Hud_SelectBottomRadiusSnap"));
		// Configure the text input HUD for editing the Bottom Radius
		if (_ValueHudElement == null)
		{
			_ValueHudElement = new ValueHudElement
			{
				Label = Tr.T("Frustum_BottomRadius") + ":",
				Units = ValueUnits.Length
			};
			_ValueHudElement.ValueEntered += _ValueEntered;
			Add(_ValueHudElement);
		}

		SetCursor(Cursors.SetRadius);
	}

	/// <summary>
	/// Updates the bottom radius of the object during mouse movement.
	/// </summary>
	private void _BottomRadiusAction_Preview(Point sender, Point.EventArgs args)
	{
		_PointPlane2 = args.PointOnPlane;

		// Distance from the center to the current mouse position on the XY plane
		if (_PointPlane1.IsEqual(_PointPlane2, double.Epsilon)) return;

		// The radius is the in-plane distance from the centre. For example, a centre at (0,0) and
		// a pointer at (3,4) give 5.
		_BottomRadius = new Vec2d(_PointPlane1, _PointPlane2).Magnitude().Round();

		// Metric SNAP: while Control is pressed, the bottom radius is rounded to the configured grid step
		if (args.MouseEventData.ModifierKeys.Has(ModifierKeys.Control))
		{
			_BottomRadius = Maths.RoundToNearest(_BottomRadius, WorkspaceController.Workspace.GridStep);
		}

		// Avoid zero geometry degeneracy in the real-time preview
		if (Math.Abs(_BottomRadius) <= 0) _BottomRadius = 0.001;

		// Calculate the magnetic counter-snap point on the circumference parallel to the mouse position
		_PointPlane2 = _PointPlane1.Translated(new Vec2d(_PointPlane1, _PointPlane2).Normalized().Scaled(_BottomRadius));
		
		// Visual marker position on the circumference
		args.MarkerPosition = Occt.ElSLib.Value(_PointPlane2.X, _PointPlane2.Y, _Plane).Rounded();

		// Update the preview shape with the current radius
		_EnsurePreviewShape();
		_PreviewShape.BottomRadius = _BottomRadius;
		// During this phase the top radius tracks half the bottom radius. For example, a bottom
		// radius of 10 gives 5, until the top-radius phase overrides it.
		_PreviewShape.TopRadius = _BottomRadius * 0.5; // Default tapered shape (top radius is half of bottom)

		// Only the ghosting visual that this tool built itself is refreshed here.
		if (_IsTemporaryVisual)
		{
			_VisualShape?.Update();
		}

		// Mirror the active value to the on-screen HUD text box
		_ValueHudElement?.SetValue(_BottomRadius);
		
		// Keep the coordinate HUD in sync with the pointer
		_Coord2DHudElement?.SetValues(args.PointOnPlane.X, args.PointOnPlane.Y);
	}

	/// <summary>
	/// Called when the bottom radius is finalized with a mouse click.
	/// </summary>
	private void _BottomRadiusAction_Finished(Point action, Point.EventArgs args)
	{
		// This is also called from _ValueEntered with null action and args; neither is used here.
		StopAction(action);

		// Transition to the Top Radius definition phase
		var topRadiusAction = new Point();
		if (!StartAction(topRadiusAction)) return;

		topRadiusAction.Preview += _TopRadiusAction_Preview;
		topRadiusAction.Finished += _TopRadiusAction_Finished;

		_CurrentPhase = Phase.TopRadius;
		SetHintMessage(Tr.T("Hud_SelectTopRadiusSnap"));
		// Configure the text input HUD for editing the Top Radius
		if (_ValueHudElement != null)
		{
			_ValueHudElement.Label = Tr.T("Frustum_TopRadius") + ":";
			_ValueHudElement.Value = _BottomRadius * 0.5; // Pre-fill with a logical default
		}
		// This default is kept if the top radius is finished without any pointer movement.
		_TopRadius = _BottomRadius * 0.5;

		SetCursor(Cursors.SetRadius);
	}

	/// <summary>
	/// Updates the top radius of the object during mouse movement.
	/// </summary>
	private void _TopRadiusAction_Preview(Point sender, Point.EventArgs args)
	{
		Pnt2d mousePos = args.PointOnPlane;

		// If the pointer is on the centre, the previous top radius is kept.
		if (_PointPlane1.IsEqual(mousePos, double.Epsilon)) return;

		// Calculate the distance from the center to the current mouse position for the top radius
		_TopRadius = new Vec2d(_PointPlane1, mousePos).Magnitude().Round();

		// Metric SNAP: while Control is pressed, the top radius is rounded to the configured grid step
		if (args.MouseEventData.ModifierKeys.Has(ModifierKeys.Control))
		{
			_TopRadius = Maths.RoundToNearest(_TopRadius, WorkspaceController.Workspace.GridStep);
		}

		// Top radius can be zero (creates a cone/pyramid)
		if (_TopRadius < 0) _TopRadius = 0;

		_EnsurePreviewShape();
		_PreviewShape.TopRadius = _TopRadius;

		if (_IsTemporaryVisual)
		{
			_VisualShape?.Update();
		}

		// Mirror the active value to the on-screen HUD text box
		_ValueHudElement?.SetValue(_TopRadius);
		
		// Keep the coordinate HUD in sync with the pointer
		_Coord2DHudElement?.SetValues(args.PointOnPlane.X, args.PointOnPlane.Y);
	}

	/// <summary>
	/// Called when the top radius is finalized with a mouse click.
	/// </summary>
	private void _TopRadiusAction_Finished(Point action, Point.EventArgs args)
	{
		StopAction(action);

		// Now that we are determining the height, we must use an AxisValueAction constrained
		// to the workplane normal direction, with the origin set at the bottom radius point.
		var axis = new Ax1(
			Occt.ElSLib.Value(_PointPlane2.X, _PointPlane2.Y, _Plane),
			_Plane.Axis.Direction);

		var heightAction = new AxisValueAction(axis);
		if (!StartAction(heightAction)) return;

		heightAction.Preview += _HeightAction_Preview;
		heightAction.Finished += _HeightAction_Finished;

		_CurrentPhase = Phase.Height;
		SetHintMessage(Tr.T("Hud_SelectHeightSnap"));
		// Configure the text input HUD for the height (Z axis)
		if (_ValueHudElement != null)
		{
			_ValueHudElement.Label = Tr.T("Common_Height") + ":";
			_ValueHudElement.Value = 0; // Reset typed input to 0
		}

		// Hide circular center coordinates HUD since we are defining the height
		Remove(_Coord2DHudElement);
		SetCursor(Cursors.SetHeight);

		// Ensure the preview shape exists for the height phase
		_EnsurePreviewShape();
	}

	/// <summary>
	/// Updates the cone's height dynamically when the mouse moves along the working plane normal.
	/// </summary>
	private void _HeightAction_Preview(AxisValueAction action, AxisValueAction.EventArgs args)
	{
		// Args are null when a typed height arrives through _ValueEntered; in that case the typed
		// _Height is kept.
		if (args != null)
		{
			// Set the new dimension based on the position along the axis
			_Height = args.Value.Round();

			// Metric SNAP: while Control is pressed, the height is rounded to the configured grid step
			if (args.MouseEventData.ModifierKeys.Has(ModifierKeys.Control))
			{
				_Height = Maths.RoundToNearest(_Height, WorkspaceController.Workspace.GridStep);
			}
		}

		// Enforce a non-zero height to prevent geometry errors
		if (Math.Abs(_Height) < 0.001) _Height = 0.001;

		_EnsurePreviewShape();

		_PreviewShape.Height = _Height;

		if (_IsTemporaryVisual)
		{
			_VisualShape?.Update();
		}

		// Mirror the active value to the on-screen HUD text box
		_ValueHudElement?.SetValue(_Height);
	}

	/// <summary>
	/// Called when the height is finalized with a mouse click or Enter key.
	/// </summary>
	private void _HeightAction_Finished(AxisValueAction action, AxisValueAction.EventArgs args)
	{
		// Add the body to the document
		InteractiveContext.Current.Document.Add(_PreviewShape.Body);

		if (!_IsTemporaryVisual)
		{
			// The workspace-managed visual is handed over as a selectable visual. Clearing the
			// reference keeps Cleanup from removing it. A ghost visual stays referenced and is
			// removed in Cleanup.
			_VisualShape.IsSelectable = true;
			_VisualShape = null; // Clear reference without removing
		}

		// Commit the undo/redo transaction
		CommitChanges();

		Stop(); // Exit the creation tool
		// Selection happens after Stop, through the body still referenced by _PreviewShape.
		WorkspaceController.Selection.SelectEntity(_PreviewShape.Body, SelectionManager.SelectionMode.Exclusive);
	}

	#endregion

	private void _ValueEntered(ValueHudElement hudElement, double newValue)
	{
		if (_CurrentPhase == Phase.BottomRadius)
		{
			// Apply keyboard-entered value
			_BottomRadius = newValue < 0.001 ? 0.001 : newValue;
			_EnsurePreviewShape();
			_PreviewShape.BottomRadius = _BottomRadius;

			_BottomRadiusAction_Finished(null, null);
		}
		else if (_CurrentPhase == Phase.TopRadius)
		{
			// Apply keyboard-entered value
			_TopRadius = newValue < 0 ? 0 : newValue;
			_EnsurePreviewShape();
			_PreviewShape.TopRadius = _TopRadius;

			_TopRadiusAction_Finished(null, null);
		}
		else if (_CurrentPhase == Phase.Height)
		{
			_Height = newValue;
			_EnsurePreviewShape();

			// Preview runs first so the clamp and the shape update apply to the typed height
			// before the commit.
			_HeightAction_Preview(null, null);
			_HeightAction_Finished(null, null);
		}
	}
	
	/// <summary>
	/// Ensures the preview <see cref="Frustum"/> shape is instantiated.
	/// Only constructs the visual object upon the first interaction; subsequent calls update it.
	/// </summary>
	private void _EnsurePreviewShape()
	{
		// The shape is created once. Its position and rotation are fixed at that first call, and
		// later calls only return.
		if (_PreviewShape != null) return;

		_PreviewShape = new Frustum
		{
			BottomRadius = 1, // Initial default bottom radius
			TopRadius = 0.5,  // Initial default top radius
			Height = 0.01     // Very thin initial height
		};

		var body = Body.Create(_PreviewShape);
		// On a hidden layer the preview is shown as a ghost that this tool owns; otherwise the
		// workspace visual for the body is used.
		if (body.Layer.IsVisible)
		{
			_VisualShape = WorkspaceController.VisualObjects.Get(body, true);
			_IsTemporaryVisual = false;
		}
		else
		{
			_VisualShape = new VisualShape(WorkspaceController, body, VisualShape.Options.Ghosting);
			_IsTemporaryVisual = true;
		}

		_VisualShape.IsSelectable = false;
		// The first call comes at the earliest in the bottom-radius phase, so the pivot is always
		// set by then.
		_PreviewShape.Body.Position = _PivotPoint.Rounded(); // The origin is exactly at the pivot (cone center)
		_PreviewShape.Body.Rotation = WorkspaceController.Workspace.GetWorkingPlaneRotation();
	}
}
