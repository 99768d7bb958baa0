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
/// Tool responsible for interactively creating a Half Pipe.
/// Follows the sequential logic: Center -> Radius -> Length
/// </summary>
public class CreateHalfPipeTool : Tool
{
	#region Phase Enum

	private enum Phase
	{
		/// <summary>We are waiting for the user to indicate the TRUE CENTER of the half pipe</summary>
		PivotPoint,
		/// <summary>We are waiting for the user to indicate the corner radius</summary>
		Radius,
		/// <summary>We are waiting for the user to type/indicate the length along the Z axis</summary>
		Length,
	}

	#endregion

	#region Fields

	private Phase _CurrentPhase;

	private Pnt _Position;
	private double _Radius;
	private double _Length;

	private HalfPipe _PreviewShape;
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

		var pivotAction = new PointAction();
		if (!StartAction(pivotAction)) return false;

		pivotAction.Preview += _PivotAction_Preview;
		pivotAction.Finished += _PivotAction_Finished;

		_CurrentPhase = Phase.PivotPoint;
		SetHintMessage(Tr.T("Hud_SelectHalfPipeCenter"));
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
		if (_VisualShape != null)
		{
			// A ghost is not the workspace's visual of the body, which a committed body keeps.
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
	private void _PivotAction_Preview(PointAction sender, PointAction.EventArgs args)
	{
		_Coord2DHudElement?.SetValues(args.PointOnPlane.X, args.PointOnPlane.Y);
	}

	/// <summary>
	/// Called when the object's center is finalized with a mouse click.
	/// </summary>
	private void _PivotAction_Finished(PointAction action, PointAction.EventArgs args)
	{
		// Features must anchor in the 3D model space.
		_Position = args.IsObjectSnap ? args.Point : args.Point.Rounded();

		StopAction(action);

		// Transition to the radius definition phase
		var radiusAction = new AxisValueAction(new Ax1(_Position, Dir.DZ));
		if (!StartAction(radiusAction)) return;

		radiusAction.Preview += _RadiusAction_Preview;
		radiusAction.Finished += _RadiusAction_Finished;

		_CurrentPhase = Phase.Radius;
		SetHintMessage(Tr.T("Hud_SetHalfPipeRadius"));

		Remove(_Coord2DHudElement);
		if (_ValueHudElement == null)
		{
			_ValueHudElement = new ValueHudElement
			{
				Label = Tr.T("Common_Radius") + ":",
				Units = ValueUnits.Length
			};
			_ValueHudElement.ValueEntered += _ValueEntered;
			Add(_ValueHudElement);
		}

		SetCursor(Cursors.SetRadius);
	}

	private void _RadiusAction_Preview(AxisValueAction action, AxisValueAction.EventArgs args)
	{
		// The radius uses the axis distance, which is never negative. The 0.001 floor is applied
		// after the grid snap.
		_Radius = args.Distance.Round();
		if (args.MouseEventData.ModifierKeys.Has(ModifierKeys.Control))
		{
			_Radius = Maths.RoundToNearest(_Radius, WorkspaceController.Workspace.GridStep);
		}
		_Radius = Math.Max(0.001, _Radius);

		_EnsurePreviewShape();
		_PreviewShape.Radius = _Radius;
		if (_CurrentPhase == Phase.Radius)
		{
			// The length is held at 1 during the radius phase so the preview has a visible extent.
			_PreviewShape.Length = 1;
		}

		if (_IsTemporaryVisual)
		{
			_VisualShape?.Update();
		}

		_ValueHudElement?.SetValue(_Radius);
	}

	private void _RadiusAction_Finished(AxisValueAction action, AxisValueAction.EventArgs args)
	{
		StopAction(action);

		// The length is measured along the same world-Z axis through the pivot.
		var lengthAction = new AxisValueAction(new Ax1(_Position, Dir.DZ));
		if (!StartAction(lengthAction)) return;

		lengthAction.Preview += _LengthAction_Preview;
		lengthAction.Finished += _LengthAction_Finished;

		_CurrentPhase = Phase.Length;
		SetHintMessage(Tr.T("Hud_SetHalfPipeLength"));

		if (_ValueHudElement != null)
		{
			_ValueHudElement.Label = Tr.T("Common_Length") + ":";
			_ValueHudElement.SetValue(0);
		}

		SetCursor(Cursors.SetHeight);
	}

	private void _LengthAction_Preview(AxisValueAction action, AxisValueAction.EventArgs args)
	{
		_Length = args.Value.Round();
		// The near-zero floor is applied after the snap. The shape receives the absolute value
		// while the HUD shows the signed value: dragging to -12 gives a length of 12.

		if (args.MouseEventData.ModifierKeys.Has(ModifierKeys.Control))
		{
			_Length = Maths.RoundToNearest(_Length, WorkspaceController.Workspace.GridStep);
		}
		if (Math.Abs(_Length) < 0.001) _Length = 0.001;

		_EnsurePreviewShape();
		_PreviewShape.Length = Math.Abs(_Length);

		if (_IsTemporaryVisual)
		{
			_VisualShape?.Update();
		}

		_ValueHudElement?.SetValue(_Length);
	}

	private void _LengthAction_Finished(AxisValueAction action, AxisValueAction.EventArgs args)
	{
		// The body is added before CommitChanges so the addition is undone in one step. A
		// workspace visual is handed over and the ghost is left for Cleanup.
		InteractiveContext.Current.Document.Add(_PreviewShape.Body);

		if (!_IsTemporaryVisual)
		{
			_VisualShape.IsSelectable = true;
			_VisualShape = null;
		}

		CommitChanges();
		Stop();
		WorkspaceController.Selection.SelectEntity(_PreviewShape.Body, SelectionManager.SelectionMode.Exclusive);
		WorkspaceController.Invalidate();
	}

	private void _ValueEntered(ValueHudElement hudElement, double newValue)
	{
		switch (_CurrentPhase)
		{
			case Phase.Radius:
				// Typed radii below 0.001, negatives included, become 0.001.
				_Radius = Math.Max(0.001, newValue);
				_EnsurePreviewShape();
				_PreviewShape.Radius = _Radius;
				_RadiusAction_Finished(null, null);
				break;

			case Phase.Length:
				_Length = newValue;
				if (Math.Abs(_Length) < 0.001) _Length = 0.001;
				_EnsurePreviewShape();
				// A negative typed length gives the same shape as its absolute value.
				_PreviewShape.Length = Math.Abs(_Length);
				_LengthAction_Finished(null, null);
				break;
		}
	}

	#endregion

	private void _EnsurePreviewShape()
	{
		if (_PreviewShape != null) return;

		// Values already chosen are reused; a value that is still zero falls back to 1.
		_PreviewShape = new HalfPipe
		{
			Radius = _Radius > 0 ? _Radius : 1,
			Length = _Length > 0 ? _Length : 1
		};

		var body = Body.Create(_PreviewShape);
		// Placement is set before the visual is obtained, so the first display already sits at the
		// pivot.
		_PreviewShape.Body.Rotation = WorkspaceController.Workspace.GetWorkingPlaneRotation();
		_PreviewShape.Body.Position = _Position;
		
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
	}
}
