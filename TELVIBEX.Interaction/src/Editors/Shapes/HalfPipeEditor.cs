/*
 * Lets the user resize a HalfPipe entity by dragging a box-shaped handle. When tools start, the
 * editor subscribes to shape changes and creates one Solid3DBoxAction for the entity's body. The
 * action is skipped when the body uses the model selection colour. _UpdateActions records the
 * start length, radius and position and fits the box around the entity. The Preview handler turns
 * the cumulative drag into a new radius, length and position. The Finished handler commits the
 * change, removes the HUD labels and resets the per-drag state.
 */
using System;
using System.Windows.Input;

using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Editors.Shapes.Primitives;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public sealed class HalfPipeEditor : Editor<HalfPipe> {
	/// <summary>
	/// Slot 0 holds the radius label and slot 1 the height label; each is created on the first
	/// preview that changes that dimension and is cleared when the drag finishes or the tools stop.
	/// </summary>
	private LabelHudElement[] _HudElements = new LabelHudElement[2];
	private Solid3DBoxAction? _ScaleAction = null;

	protected override void OnStart() {
	}

	protected override void OnToolsStart() {
		if (WorkspaceController.UsesModelSelectionColor(Entity?.Body)) {
			return;
		}

		Shape.ShapeChanged += _Shape_ShapeChanged;
		_ShowAction();
	}

	protected override void OnToolsStop() {
		_HudElements.Fill(null);
		_ScaleAction = null;

		Shape.ShapeChanged -= _Shape_ShapeChanged;
	}

	private void _Shape_ShapeChanged(Shape shape) {
		if (shape == Entity) {
			_UpdateActions();
		}
	}

	private void _ShowAction() {
		// Without a body, any running action is stopped and the reference is dropped, so a later
		// call builds a fresh action.
		if (Entity?.Body is null) {
			StopAllActions();
			_ScaleAction = null;
			return;
		}

		// The action is built only once per tools session; later calls only refresh its box.
		if (_ScaleAction is null) {
			_ScaleAction = new(false, Entity.Body, true);
			_ScaleAction.Preview += _ScaleAction_Preview;
			_ScaleAction.Finished += _ScaleAction_Finished;
			StartAction(_ScaleAction);
		}

		_UpdateActions();
	}

	private bool _IsScaling;
	private double _StartHeight;
	private double _StartRadius;
	private Pnt _StartPosition;
	/// <summary>
	/// Null between drags; it is fixed on the first height change of a drag and reset in
	/// _ScaleAction_Finished.
	/// </summary>
	private bool? _HeightDirection;
	private void _UpdateActions() {
		if (_ScaleAction is null) {
			return;
		}

		// DeltaSum is cumulative over a drag, so the start values are captured only while no drag
		// is running and stay the baseline until it ends.
		if (!_IsScaling) {
			_StartHeight = Entity!.Length;
			_StartRadius = Entity!.Radius;
			_StartPosition = Entity!.Body.Position;
		}

		// In local coordinates the box spans -Radius..Radius in X and Y and 0..Length in Z; for
		// example, radius 5 and length 20 give (-5,-5,0) to (5,5,20).
		Bnd_Box box = new Bnd_Box(new Pnt(-Entity!.Radius, -Entity!.Radius, 0), new Pnt(Entity!.Radius, Entity!.Radius, Entity!.Length));
		_ScaleAction!.SetBoxGeometry(box, Entity!.Body.GetTransformation());
	}

	private void _ScaleAction_Preview(Solid3DBoxAction sender, Solid3DBoxAction.EventArgs args) {
		_IsScaling = true;
		SetHintMessage("_" + Tr.T("Hud_ScaleManipCylinder"));

		double newHeight = 0;
		double newRadius = 0;
		Pnt newPosition = _StartPosition;

		bool keepCenter = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);

		// Scaling in XY (Radius)

		double deltaWidth = args.DeltaSum * 0.5 * Math.Max(args.Direction.X.Abs(), args.Direction.Y.Abs());
		// deltaWidth is half the drag along the larger of the X and Y direction components, and
		// Shift doubles it; for example, a 10 mm drag along X gives +5 to the radius, or +10 with
		// Shift.
		if (deltaWidth != 0) {
			if (keepCenter) {
				deltaWidth = deltaWidth * 2;
			}
			newRadius = _StartRadius + deltaWidth;
			if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control)) {
				newRadius = Maths.RoundToNearest(newRadius, WorkspaceController.Workspace.GridStep);
			}
			// A zero or negative radius ends this preview without writing anything, so the entity
			// keeps the previous preview's values.
			if (newRadius <= 0) {
				// XY dimensions cannot be inverted
				return;
			}
			// Recomputed after snapping so the position shift below uses the snapped change.
			// Snapping back to the start value restores the start radius.
			deltaWidth = newRadius - _StartRadius;
		}

		// Scaling in Z

		double deltaHeight = args.DeltaSum * args.Direction.Z;
		if (deltaHeight != 0) {
			// For example, with start height 20 this is true, and dragging the -Z face
			// (Direction.Z = -1) by 4 flips deltaHeight to +4, so the height becomes 24.
			_HeightDirection ??= _StartHeight > 0;
			if (args.Direction.Z < 0 == _HeightDirection.Value) {
				deltaHeight *= -1;
			}
			if (keepCenter) {
				deltaHeight = deltaHeight * 2;
			}
			newHeight = _StartHeight + deltaHeight;
			if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control)) {
				newHeight = Maths.RoundToNearest(newHeight, WorkspaceController.Workspace.GridStep);
			}
			// Recomputed after snapping so the position shift uses the snapped change.
			deltaHeight = newHeight - _StartHeight;
		}

		// Move

		if (newHeight != 0) {
			// With Shift the body moves back by half the change so its middle stays put. In the -Z
			// face case it moves by the whole change so the opposite face stays put; for example,
			// height +4 moves the position 4 along local -Z.
			if (keepCenter) {
				newPosition.Translate(Dir.DZ.ToVec(deltaHeight * -0.5).Transformed(new Trsf(Entity!.Body.Rotation)));
			} else if (args.Direction.Z < 0 == _HeightDirection!.Value) {
				newPosition.Translate(Dir.DZ.ToVec(-deltaHeight).Transformed(new Trsf(Entity!.Body.Rotation)));
			}
			Entity.Length = newHeight;

			if (_HudElements[1] is null) {
				_HudElements[1] = new LabelHudElement();
				Add(_HudElements[1]);
			}
			_HudElements[1]?.SetValue("Height: " + Entity.Length.ToInvariantString("F2") + " mm");
		}

		if (newRadius != 0) {
			Entity!.Radius = newRadius;
			// The sign of the X/Y direction selects the dragged side, and moving the position by
			// deltaWidth toward it keeps the opposite side fixed. For example, on the +X face with
			// radius 10 and deltaWidth 5, the centre moves +5 and the -X side stays at -10.
			Vec radius = new Vec(Math.Sign(args.Direction.X), Math.Sign(args.Direction.Y), 0);
			if (radius != Vec.Zero && !keepCenter) {
				newPosition.Translate(radius.Scaled(deltaWidth).Transformed(new Trsf(Entity!.Body.Rotation)));
			}

			if (_HudElements[0] is null) {
				_HudElements[0] = new LabelHudElement();
				Add(_HudElements[0]);
			}
			_HudElements[0]?.SetValue("Radius:  " + Entity.Radius.ToInvariantString("F2") + " mm");
		}

		// newPosition starts from _StartPosition, so the shifts above are relative to the drag
		// start and do not accumulate across previews.
		Entity!.Body!.Position = newPosition;
	}

	private void _ScaleAction_Finished(Solid3DBoxAction sender, Solid3DBoxAction.EventArgs args) {
		_IsScaling = false;

		// The change is committed only if the drag moved at all.
		if (!args.DeltaSum.IsEqual(0d, double.Epsilon)) {
			CommitChanges();
		}

		_HudElements.ForEach(Remove);
		_HudElements.Fill(null);

		RemoveHintMessage();

		// _IsScaling is already false here, so this call captures the finished size as the new
		// start values.
		_UpdateActions();

		_HeightDirection = null;
	}

	[AutoRegister]
	internal static new void Register() {
		RegisterEditor<HalfPipeEditor>();
	}
}
