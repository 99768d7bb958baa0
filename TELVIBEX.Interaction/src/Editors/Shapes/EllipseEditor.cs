/*
 * Attaches a box-handle live action to an ellipse and turns its scale, move, rotate and skew drags
 * into new center and rim points or a new body position and rotation. Between drags,
 * _UpdateActions takes a snapshot of the start geometry and fits the handle box around the
 * ellipse. During a drag, each preview handler computes candidate geometry into the _Preview
 * fields, draws a four-line outline and moves the handle box. The matching Finished handler writes
 * that preview onto the entity, removes the outline and commits only when the drag moved. The _Is
 * flags stop the snapshot from being retaken while any drag is active.
 */
using System.Collections.Specialized;
using System.Windows.Input;
using System;
using System.Windows;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Geom;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;


namespace TELVIBEX.Interaction.Editors.Shapes
{
	public sealed class EllipseEditor : Editor<Core.Shapes.Ellipse>
	{
		/// <summary>
		/// Every HUD update in this class writes slot 0 and creates and adds that label on first
		/// use; OnToolsStop removes the slots and sets them back to null.
		/// </summary>
		private LabelHudElement[] _HudElements = new LabelHudElement[2];
		private BoxScaleLiveAction? _ScaleAction;
		/// <summary>
		/// Used through BitVector32 bit masks: mask 8 records that the current scale drag has
		/// latched its axis signs, and masks 1 and 2 hold whether the first drag direction was
		/// negative on X and Y. _UpdateActions clears mask 8 while idle, so each new drag latches
		/// again.
		/// </summary>
		private BitVector32 _ScaleAxisReversed;
		/// <summary>
		/// The snapshot fields below are refreshed only while no drag is running; previews measure
		/// the cumulative args.DeltaSum from them, not per-event steps.
		/// </summary>
		private Pnt2d _StartCenter;
		private Pnt2d _StartRim1;
		private Pnt2d _StartRim2;
		private Pnt _StartPosition;
		private Quaternion _StartRotation;
		/// <summary>
		/// World-space outline corners and their bounds, captured on the first skew preview event
		/// and reused by _ApplySkewTransform, so both compute the same shear.
		/// </summary>
		private Bnd_Box _StartBox;
		private Pnt[]? _StartCorners;
		/// <summary>
		/// World axis-aligned bounds of the transformed body, written by _UpdateActionsForAABB and
		/// used as the scale anchor and box origin in AABB mode.
		/// </summary>
		private double _StartAabbW;
		private double _StartAabbH;
		private Pnt _StartAabbMin;
		private Pnt _StartAabbMax;
		private bool _IsScaling;
		private bool _IsMoving;
		private bool _IsRotating;
		private bool _IsSkewing;
		/// <summary>
		/// Angle after Shift snapping and the sign flip for handles 5 and 6; the skew finish
		/// applies this value, not the raw drag delta.
		/// </summary>
		private double _CurrentSkewAngle;
		private int _SkewHandleIndex;
		private HintLine[]? _SkewObbLines;
		/// <summary>
		/// A non-null value means a scale preview produced geometry; _ScaleAction_Finished writes
		/// the preview rims onto the entity only in that case.
		/// </summary>
		private Pnt[]? _PreviewCorners;
		private HintLine[]? _PreviewObbLines;
		private Pnt? _PreviewBodyPosition;
		private Quaternion? _PreviewBodyRotation;
		private Pnt2d _PreviewCenter;
		private Pnt2d _PreviewRim1;
		private Pnt2d _PreviewRim2;

		/// <summary>
		/// Creates the four outline lines once per drag; because _RemovePreviewLines sets the array
		/// back to null, the next drag gets a fresh set.
		/// </summary>
		private void _EnsurePreviewLines()
		{
			if (_PreviewObbLines is null)
			{
				_PreviewObbLines = new HintLine[4];
				for (int i = 0; i < 4; i++)
				{
					_PreviewObbLines[i] = new(WorkspaceController, HintStyle.Solid) { Color = Colors.ActionBlue };
					Add(_PreviewObbLines[i]);
				}
			}
		}

		/// <summary>
		/// Line i joins corner i to corner i+1, and the modulo closes the outline from corner 3
		/// back to corner 0, so corners must be in order around the outline.
		/// </summary>
		private void _UpdatePreviewLines(Pnt[] corners)
		{
			if (_PreviewObbLines is null || corners is null)
				return;

			for (int i = 0; i < 4; i++)
			{
				_PreviewObbLines[i].Set(corners[i], corners[(i + 1) % 4]);
			}
		}

		/// <summary>
		/// Also clears _PreviewCorners, which is the marker _ScaleAction_Finished checks before
		/// applying a scale preview.
		/// </summary>
		private void _RemovePreviewLines()
		{
			if (_PreviewObbLines is not null)
			{
				foreach (var l in _PreviewObbLines)
				{
					if (l is not null)
						Remove(l);
				}
				_PreviewObbLines = null;
			}
			_PreviewCorners = null;
		}

		protected override void OnStart()
		{
			// The property panel is created in OnStart, separately from the handle tools started
			// in OnToolsStart.
			CreatePanel<EllipsePropertyPanel>(Entity, Panels.PropertyPanelSortingKey.Shapes);
		}

		protected override void OnToolsStart()
		{
			// Subscribes before _ShowActions so later edits of the shape refit the handle box
			// through _UpdateActions.
			Shape.ShapeChanged += _Shape_ShapeChanged;
			_ShowActions();
		}

		protected override void OnToolsStop()
		{
			_HudElements.ForEach(Remove);
			_HudElements.Fill(null);
			_RemovePreviewLines();
			// Clearing the drag flags lets the next _UpdateActions take a new snapshot even if a
			// drag was cut off without its Finished event.
			_IsScaling = _IsMoving = _IsRotating = _IsSkewing = false;
			if (_SkewObbLines is not null)
			{
				foreach (var l in _SkewObbLines)
				{
					if (l is not null)
						Remove(l);
				}
				_SkewObbLines = null;
			}
			if (_ScaleAction != null)
			{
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
			}
			_ScaleAction = null;
			// Handlers are detached so a discarded action cannot call back into this editor.
			Shape.ShapeChanged -= _Shape_ShapeChanged;
		}

		private void _Shape_ShapeChanged(Shape shape)
		{
			if (ReferenceEquals(shape, this.Entity))
				_UpdateActions();
		}

		private void _ShowActions()
		{
			// Without a body there is nothing to transform, so all actions stop and the handle
			// action is dropped; otherwise the action is created only once and reused.
			if (this.Entity.Body is null)
			{
				this.StopAllActions();
				_ScaleAction = null;
				return;
			}

			if (_ScaleAction is null)
			{
				_ScaleAction = new BoxScaleLiveAction(true, this.Entity.Body);
				// Skew handles are offered only while EqualRadius is off; _UpdateActions checks
				// this again on every shape change.
				_ScaleAction.SkewEnabled = !this.Entity.EqualRadius;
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
				// The hint is set before the action starts so the first message matches the
				// initial mode and box type.
				_UpdateHintMessage();
				this.StartAction(_ScaleAction);
			}

			_UpdateActions();
		}

		/// <summary>
		/// Treats center→rim1 and center→rim2 as half-axis vectors v1 and v2 and returns the
		/// parallelogram c−v1−v2, c+v1−v2, c+v1+v2, c−v1+v2, in order around the outline. For
		/// example, center (0,0), rim1 (2,0) and rim2 (0,1) give (−2,−1), (2,−1), (2,1), (−2,1).
		/// The points lie in the shape's local plane at z 0, and callers move them into world
		/// space.
		/// </summary>
		private Pnt[] _GetEllipseCorners(Pnt2d center, Pnt2d rim1, Pnt2d rim2)
		{
			var v1 = new Vec2d(center, rim1);
			var v2 = new Vec2d(center, rim2);

			return [
				new Pnt(center.X - v1.X - v2.X, center.Y - v1.Y - v2.Y, 0),
				new Pnt(center.X + v1.X - v2.X, center.Y + v1.Y - v2.Y, 0),
				new Pnt(center.X + v1.X + v2.X, center.Y + v1.Y + v2.Y, 0),
				new Pnt(center.X - v1.X + v2.X, center.Y - v1.Y + v2.Y, 0)
			];
		}

		private void _UpdateActions()
		{
			if (_ScaleAction is null)
				return;

			_ScaleAction.SkewEnabled = !Entity.EqualRadius;

			// Only when idle, so a shape change during a drag cannot move the reference point that
			// the cumulative deltas are measured from.
			if (!_IsScaling && !_IsMoving && !_IsRotating && !_IsSkewing)
			{
				_StartCenter = Entity.CenterPoint;
				_StartPosition = Entity.Body!.Position;
				_StartRotation = Entity.Body!.Rotation;
				_ScaleAxisReversed[8] = false;

				_StartRim1 = Entity.RimPoint1;
				_StartRim2 = Entity.RimPoint2;

				// In rotate mode the box is the world bounding box of the transformed shape, with
				// no extra transformation and no skew, and it turns about the XY midpoint of that
				// box at z 0. If the shape or its box is empty, the previous box is kept.
				if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
				{
					// Rotation mode: Use Axis-Aligned BBox in Global Space
					var brep = Entity.Body!.GetTransformedBRep(false);
					if (brep is not null && !brep.IsNull())
					{
						var box = new Bnd_Box();
						BRepBndLib.Add(brep, box);
						if (!box.IsVoid())
						{
							_ScaleAction.Box = box;
							_ScaleAction.Transformation = default;
							_ScaleAction.SkewX = 0;
							_ScaleAction.SkewY = 0;

							var min = box.CornerMin();
							var max = box.CornerMax();
							_ScaleAction.RotationCenter = new((min.X + max.X) / 2, (min.Y + max.Y) / 2, 0);
						}
					}
				}
				else
				{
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
		/// Fits an oriented 2a×2b box to the ellipse: the major radius a, the minor radius b and
		/// the major-axis angle theta come from MakeEllipse. The box is rotated by theta, placed at
		/// the ellipse's −a/−b corner, and then composed with the body transformation. If either
		/// radius is below 1e-9, the box is left as it was.
		/// </summary>
		private void _UpdateActionsForOBB()
		{
			var elips = Core.Geom.Geom2dUtils.MakeEllipse(_StartCenter, _StartRim1, _StartRim2, true);
			if (elips is null) return;

			double a = elips.MajorRadius();
			double b = elips.MinorRadius();
			if (a < 1e-9 || b < 1e-9)
			{
				return;
			}

			var axis = elips.XAxis().Direction;
			double theta = System.Math.Atan2(axis.Y, axis.X);

			// Get BBox corner underneath CenterPoint (-1, -1)
			var cos = System.Math.Cos(theta);
			var sin = System.Math.Sin(theta);

			// Steps −a along the major axis and then −b along the minor axis. For example, theta
			// 0, center (5,5), a 3 and b 1 give the corner (2,4), so the box spans (2,4) to (8,6).
			var bottomLeftCorner = _StartCenter.Translated(new Vec2d(cos * -a, sin * -a)).Translated(new Vec2d(-sin * -b, cos * -b));

			_ScaleAction.Box = new Bnd_Box(Pnt.Origin, new Pnt(2 * a, 2 * b, 0));

			var t = new Trsf();
			t.SetRotation(Ax1.OZ, theta);
			t.SetTranslationPart(new Vec(bottomLeftCorner.X, bottomLeftCorner.Y, 0));

			_ScaleAction.Transformation = Entity.Body!.GetTransformation().Multiplied(t);
			_ScaleAction.SkewX = 0;
			_ScaleAction.SkewY = 0;
		}

		private void _UpdateActionsForAABB()
		{
			// If there is no shape to measure, the box type is switched to OBB and the oriented
			// fit is used instead.
			var brep = Entity.Body!.GetTransformedBRep(false);
			if (brep is null || brep.IsNull())
			{
				_ScaleAction.BoxType = BoxScaleLiveAction.BoundingBoxType.OBB;
				_UpdateActionsForOBB();
				return;
			}

			var box = new Bnd_Box();
			BRepBndLib.Add(brep, box);

			if (box.IsVoid())
				return;

			double xmin = 0.0, ymin = 0.0, zmin = 0.0;
			double xmax = 0.0, ymax = 0.0, zmax = 0.0;
			box.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
			_StartAabbMin = new Pnt(xmin, ymin, zmin);
			_StartAabbMax = new Pnt(xmax, ymax, zmax);
			_StartAabbW = xmax - xmin;
			_StartAabbH = ymax - ymin;

			// The box keeps its size at the origin and is moved to the world minimum corner by the
			// transformation.
			_ScaleAction.Box = new Bnd_Box(Pnt.Origin, new(_StartAabbW, _StartAabbH, 0));
			_ScaleAction.SkewX = 0;
			_ScaleAction.SkewY = 0;
			_ScaleAction.Transformation = new Trsf(_StartAabbMin.ToVec());
		}

		private void _UpdateHintMessage()
		{
			if (_ScaleAction is null)
				return;

			if (_ScaleAction.CurrentMode == BoxScaleLiveAction.OperationMode.Rotate)
			{
				SetHintMessage(Strings.Hint_Rotate_Black_Tilt);
			}
			else
			{
				if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
				{
					SetHintMessage(Strings.Hint_AABB_Scale_Green);
				}
				else
				{
					SetHintMessage(Strings.Hint_OBB_Scale_Red);
				}
			}
		}

		private void _ScaleAction_Preview(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
		{
			_IsScaling = true;

			// Dispatches on the box type at the time of each event.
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
		/// Changes the ellipse along its own axes. The rim points come out on the major and minor
		/// directions at distances a and b, with the center shifted so the opposite edges stay
		/// fixed unless Shift is held.
		/// </summary>
		private void _ProcessOBBScale(BoxScaleLiveAction.EventArgs args)
		{
			SetHintMessage(Strings.Hint_OBB_Mode_Snap);

			// Calculate effective radii from the conjugate diameter vectors
			var elips = Core.Geom.Geom2dUtils.MakeEllipse(_StartCenter, _StartRim1, _StartRim2, true);
			if (elips is null) return;

			double a0 = elips.MajorRadius();
			double b0 = elips.MinorRadius();
			if (a0 < 1e-9 || b0 < 1e-9)
			{
				return;
			}

			var axis = elips.XAxis().Direction;
			double theta = System.Math.Atan2(axis.Y, axis.X);
			var ex = new Vec2d(System.Math.Cos(theta), System.Math.Sin(theta));
			var ey = new Vec2d(-System.Math.Sin(theta), System.Math.Cos(theta));

			// Latches the axis signs on the first event of the drag. While the direction keeps
			// that sign, d.X equals DeltaSum·|Direction.X|.
			if (!_ScaleAxisReversed[8])
			{
				_ScaleAxisReversed[1] = args.Direction.X < 0;
				_ScaleAxisReversed[2] = args.Direction.Y < 0;
				_ScaleAxisReversed[8] = true;
			}

			var d = new XY(
				args.DeltaSum * args.Direction.X * (_ScaleAxisReversed[1] ? -1 : 1),
				args.DeltaSum * args.Direction.Y * (_ScaleAxisReversed[2] ? -1 : 1)
			);

			bool symmetric = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
			// With Shift held, d is doubled and the center is not shifted, so both sides move by
			// the original amount.
			if (symmetric)
				d.Multiply(2.0);

			// With Control held, the whole diameter is snapped to the grid step. For example, a0
			// 2.3, d.X 0.5 and grid 1 give 5.1, which rounds to 5, so d.X becomes 0.4. If snapping
			// gives no change on an axis, the event is dropped and the last preview stays.
			if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
			{
				if (d.X != 0)
				{
					double targetDia = 2 * a0 + d.X;
					targetDia = Common.Maths.RoundToNearest(targetDia, WorkspaceController.Workspace.GridStep);
					d.X = targetDia - 2 * a0;
					if (d.X == 0) return;
				}
				if (d.Y != 0)
				{
					double targetDia = 2 * b0 + d.Y;
					targetDia = Common.Maths.RoundToNearest(targetDia, WorkspaceController.Workspace.GridStep);
					d.Y = targetDia - 2 * b0;
					if (d.Y == 0) return;
				}
			}

			double a = a0 + d.X / 2.0;
			double b = b0 + d.Y / 2.0;

			// Center shift components along original physical box axes
			double shiftX = 0;
			double shiftY = 0;
			// Half the diameter change moves the center so the far edge stays put. For example, a0
			// 3 and d.X 2 give a 4 with the center moved +1 along ex, so the far edge stays at −3
			// relative to the old center. On a reversed axis the shift is negated.
			if (!symmetric)
			{
				if (d.X != 0)
					shiftX = (_ScaleAxisReversed[1] ? -d.X : d.X) / 2.0;
				if (d.Y != 0)
					shiftY = (_ScaleAxisReversed[2] ? -d.Y : d.Y) / 2.0;
			}

			var physAnchor = _StartCenter.Translated(ex.Multiplied(shiftX)).Translated(ey.Multiplied(shiftY));

			_PreviewCenter = physAnchor;
			_PreviewRim1 = physAnchor.Translated(ex.Multiplied(a));
			_PreviewRim2 = physAnchor.Translated(ey.Multiplied(b));

			// The outline is built from the local-plane corners and mapped into world space with
			// the current body transformation.
			var trsf = Entity.Body!.GetTransformation();
			var baseCorners = _GetEllipseCorners(_PreviewCenter, _PreviewRim1, _PreviewRim2);
			var transformedCorners = new Pnt[4];
			for (int i = 0; i < 4; i++)
				transformedCorners[i] = baseCorners[i].Transformed(trsf);

			_PreviewCorners = transformedCorners;
			_EnsurePreviewLines();
			_UpdatePreviewLines(transformedCorners);

			// Only the handle box uses the absolute, clamped radii, so it never has zero size; the
			// preview rims keep the signed a and b.
			double absA = Math.Max(Math.Abs(a), 0.001);
			double absB = Math.Max(Math.Abs(b), 0.001);

			_ScaleAction.Box = new(Pnt.Origin, new Pnt(2 * absA, 2 * absB, 0));

			var bottomLeftCorner = physAnchor.Translated(ex.Multiplied(-absA)).Translated(ey.Multiplied(-absB));

			var t = new Trsf();
			t.SetRotation(Ax1.OZ, theta);
			t.SetTranslationPart(new Vec(bottomLeftCorner.X, bottomLeftCorner.Y, 0));

			_ScaleAction.Transformation = Entity.Body!.GetTransformation().Multiplied(t);
			_ScaleAction.SkewX = 0;
			_ScaleAction.SkewY = 0;

			_UpdateHudForOBBPreview(a, b);
		}

		private void _UpdateHudForOBBPreview(double majorRadius, double minorRadius)
		{
			if (_HudElements[0] is null)
			{
				_HudElements[0] = new LabelHudElement();
				Add(_HudElements[0]);
			}
			_HudElements[0].SetValue($"A: {majorRadius:F2}, B: {minorRadius:F2}");
		}

		private void _UpdateHudForOBB()
		{
			if (_HudElements[0] is null)
			{
				_HudElements[0] = new LabelHudElement();
				Add(_HudElements[0]);
			}
			var elips = Core.Geom.Geom2dUtils.MakeEllipse(Entity.CenterPoint, Entity.RimPoint1, Entity.RimPoint2, true);
			if (elips is null)
			{
				_HudElements[0].SetValue(string.Empty);
				return;
			}
			_HudElements[0].SetValue($"A: {elips.MajorRadius():F2}, B: {elips.MinorRadius():F2}");
		}

		/// <summary>
		/// Scales along world axes about an anchor and maps the moved points back to local
		/// coordinates. Because of that, a rotated ellipse's half-axes can stop being
		/// perpendicular, and _CalculatePreviewEllipseFromConjugateVectors turns them back into
		/// perpendicular axes.
		/// </summary>
		private void _ProcessAABBScale(BoxScaleLiveAction.EventArgs args)
		{
			SetHintMessage(Strings.Hint_AABB_Mode_Flip);

			if (!_ScaleAxisReversed[8])
			{
				_ScaleAxisReversed[1] = args.Direction.X < 0;
				_ScaleAxisReversed[2] = args.Direction.Y < 0;
				_ScaleAxisReversed[8] = true;
			}

			var d = new XY(
				args.DeltaSum * args.Direction.X * (_ScaleAxisReversed[1] ? -1 : 1),
				args.DeltaSum * args.Direction.Y * (_ScaleAxisReversed[2] ? -1 : 1)
			);

			bool symmetric = args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift);
			if (symmetric)
				d.Multiply(2.0);

			double deltaW = _StartAabbW + d.X;
			double deltaH = _StartAabbH + d.Y;

			// For example, width 4 and d.X 2 give scaleX 1.5, so a point 2 units from the anchor
			// moves to 3 units from it.
			double scaleX = deltaW / _StartAabbW;
			double scaleY = deltaH / _StartAabbH;

			if (Math.Abs(scaleX) < 0.001) scaleX = 0.001 * Math.Sign(scaleX);
			if (Math.Abs(scaleY) < 0.001) scaleY = 0.001 * Math.Sign(scaleY);

			// The anchor is the side opposite the dragged one: the minimum side normally, the
			// maximum side when the axis is reversed, and the box center with Shift.
			double anchorX = _ScaleAxisReversed[1] ? _StartAabbMax.X : _StartAabbMin.X;
			double anchorY = _ScaleAxisReversed[2] ? _StartAabbMax.Y : _StartAabbMin.Y;

			if (symmetric)
			{
				anchorX = (_StartAabbMin.X + _StartAabbMax.X) / 2.0;
				anchorY = (_StartAabbMin.Y + _StartAabbMax.Y) / 2.0;
			}

			var trsf = Entity.Body!.GetTransformation();
			var gcs_Center = new Pnt(_StartCenter.X, _StartCenter.Y, 0.0).Transformed(trsf);
			var gcs_Rim1 = new Pnt(_StartRim1.X, _StartRim1.Y, 0.0).Transformed(trsf);
			var gcs_Rim2 = new Pnt(_StartRim2.X, _StartRim2.Y, 0.0).Transformed(trsf);

			gcs_Center.X = anchorX + (gcs_Center.X - anchorX) * scaleX;
			gcs_Center.Y = anchorY + (gcs_Center.Y - anchorY) * scaleY;

			gcs_Rim1.X = anchorX + (gcs_Rim1.X - anchorX) * scaleX;
			gcs_Rim1.Y = anchorY + (gcs_Rim1.Y - anchorY) * scaleY;

			gcs_Rim2.X = anchorX + (gcs_Rim2.X - anchorX) * scaleX;
			gcs_Rim2.Y = anchorY + (gcs_Rim2.Y - anchorY) * scaleY;

			var inv = trsf.Inverted();
			var ocs_c = gcs_Center.Transformed(inv);
			var ocs_r1 = gcs_Rim1.Transformed(inv);
			var ocs_r2 = gcs_Rim2.Transformed(inv);

			var c2 = new Pnt2d(ocs_c.X, ocs_c.Y);
			var v1 = new Vec2d(c2, new Pnt2d(ocs_r1.X, ocs_r1.Y));
			var v2 = new Vec2d(c2, new Pnt2d(ocs_r2.X, ocs_r2.Y));

			_CalculatePreviewEllipseFromConjugateVectors(c2, v1, v2);

			var baseCorners = _GetEllipseCorners(_PreviewCenter, _PreviewRim1, _PreviewRim2);
			var transformedCorners = new Pnt[4];
			for (int i = 0; i < 4; i++)
				transformedCorners[i] = baseCorners[i].Transformed(trsf);

			_PreviewCorners = transformedCorners;
			_EnsurePreviewLines();
			_UpdatePreviewLines(transformedCorners);

			var offset = new Vec();
			// The && binds tighter than ||, so Shift alone is enough to apply the offset. The
			// offset moves the box origin back by the growth when the growth is toward the minimum
			// side; with Shift it is halved.
			if (d.X != 0 && _ScaleAxisReversed[1] || symmetric)
				offset.X -= d.X;
			if (d.Y != 0 && _ScaleAxisReversed[2] || symmetric)
				offset.Y -= d.Y;

			if (symmetric)
				offset.Scale(0.5);

			double absW = Math.Max(Math.Abs(deltaW), 0.001);
			double absH = Math.Max(Math.Abs(deltaH), 0.001);

			var newPos = _StartAabbMin.Translated(offset);
			// When the size goes negative, the origin moves by that negative size so the
			// absolute-sized box still covers the flipped span. For example, min.X 0, width 4 and
			// d.X −6 give deltaW −2, so the box spans −2..0.
			if (deltaW < 0) newPos.X += deltaW;
			if (deltaH < 0) newPos.Y += deltaH;

			_ScaleAction.Box = new(Pnt.Origin, new(absW, absH, 0));
			_ScaleAction.SetTransformationDuringDrag(new Trsf(newPos.ToVec()));

			if (_HudElements[0] is null)
			{
				_HudElements[0] = new LabelHudElement();
				Add(_HudElements[0]);
			}
			_HudElements[0].SetValue($"Scale: {scaleX:F2} x {scaleY:F2}");
		}

		/// <summary>
		/// _IsScaling is cleared first so the later _UpdateActions takes a new snapshot. The commit
		/// test uses an exact zero check on DeltaSum.
		/// </summary>
		private void _ScaleAction_Finished(BoxScaleLiveAction sender, BoxScaleLiveAction.EventArgs args)
		{
			_IsScaling = false;
			var finalPos = _PreviewCenter;
			var finalAxis1 = _PreviewRim1;
			var finalAxis2 = _PreviewRim2;

			if (_PreviewCorners is not null)
			{
				Entity.CenterPoint = finalPos;
				Entity.RimPoint1 = finalAxis1;
				Entity.RimPoint2 = finalAxis2;
			}

			_RemovePreviewLines();
			_PreviewCenter = default;
			_PreviewRim1 = default;
			_PreviewRim2 = default;
			if (!args.DeltaSum.IsEqual(0, double.Epsilon))
			{
				CommitChanges();
			}
			// Preview handlers overwrote the hint, so it is restored for the current mode and box
			// type.
			_UpdateHintMessage();
			_UpdateActions();
		}

		private void _ScaleAction_MovePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
		{
			_IsMoving = true;
			SetHintMessage(Strings.Hint_DragInsideBBox_Move);
			var d = args.DeltaSum;

			// With Control held, the target body position is snapped to the grid on each axis. For
			// example, start X 1.2, d.X 0.7 and grid 0.5 give 1.9, which rounds to 2.0, so d.X
			// becomes 0.8.
			if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Control))
			{
				double targetX = _StartPosition.X + d.X;
				targetX = Common.Maths.RoundToNearest(targetX, WorkspaceController.Workspace.GridStep);

				double targetY = _StartPosition.Y + d.Y;
				targetY = Common.Maths.RoundToNearest(targetY, WorkspaceController.Workspace.GridStep);

				d = new(targetX - _StartPosition.X, targetY - _StartPosition.Y, 0);
			}

			// The delta is a world translation in AABB and OBB mode alike, so it is used as it is.
			var worldDVec = d;
			_PreviewBodyPosition = _StartPosition.Translated(worldDVec);

			// The outline uses the start local geometry under the body rotation and the previewed
			// position.
			var baseCorners = _GetEllipseCorners(_StartCenter, _StartRim1, _StartRim2);
			var transformedCorners = new Pnt[4];
			for (int i = 0; i < 4; i++)
			{
				var trsf = new Trsf(Entity.Body!.Rotation);
				trsf.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());
				transformedCorners[i] = baseCorners[i].Transformed(trsf);
			}
			_PreviewCorners = transformedCorners;
			_EnsurePreviewLines();
			_UpdatePreviewLines(transformedCorners);

			// An AABB handle box just shifts from its stored minimum corner. An OBB box is rebuilt
			// the same way as in _UpdateActionsForOBB, but on the previewed body transformation.
			if (_ScaleAction.BoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
			{
				var newPos = _StartAabbMin.Translated(worldDVec);
				_ScaleAction.SetTransformationDuringDrag(new Trsf(newPos.ToVec()));
				return;
			}

			var previewTrsf = new Trsf(Entity.Body!.Rotation);
			previewTrsf.SetTranslationPart(_PreviewBodyPosition.Value.ToVec());

			var elips = Core.Geom.Geom2dUtils.MakeEllipse(_StartCenter, _StartRim1, _StartRim2, true);
			if (elips is not null)
			{
				double a = elips.MajorRadius();
				double b = elips.MinorRadius();
				if (a >= 1e-9 && b >= 1e-9)
				{
					var axis = elips.XAxis().Direction;
					double theta = System.Math.Atan2(axis.Y, axis.X);

					var cos = System.Math.Cos(theta);
					var sin = System.Math.Sin(theta);

					var bottomLeftCorner = _StartCenter.Translated(new Vec2d(cos * -a, sin * -a)).Translated(new Vec2d(-sin * -b, cos * -b));

					var handleTrsf = new Trsf();
					handleTrsf.SetRotation(Ax1.OZ, theta);
					handleTrsf.SetTranslationPart(new Vec(bottomLeftCorner.X, bottomLeftCorner.Y, 0));

					_ScaleAction.SetTransformationDuringDrag(previewTrsf.Multiplied(handleTrsf));
				}
			}
		}

		private void _ScaleAction_MoveFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.MoveEventArgs args)
		{
			_IsMoving = false;
			if (_PreviewBodyPosition.HasValue)
			{
				Entity.Body!.Position = _PreviewBodyPosition.Value;
			}
			_RemovePreviewLines();
			_PreviewBodyPosition = null;

			// A commit is made only when the total move exceeds the 1e-10 tolerance.
			if (!args.DeltaSum.IsEqual(Vec.Zero, 1e-10, 1e-10))
			{
				CommitChanges();
			}

			_UpdateActions();
		}

		private void _ScaleAction_RotatePreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
		{
			if (!_IsRotating)
			{
				_IsRotating = true;
			}

			double angle = args.DeltaSum;
			// With Shift held, the angle snaps to 15° steps. For example, 0.3 rad / 0.2618 ≈ 1.15
			// rounds to 1, giving 15°.
			if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
			{
				double step = Math.PI / 12.0; // 15 degrees
				angle = Math.Round(angle / step) * step;
			}

			var center = args.RotationCenter;
			var trsf = new Trsf();
			trsf.SetRotation(new Ax1(center, Dir.DZ), angle);

			// The body position is turned about the action's rotation center around Z, and the Z
			// turn is multiplied in front of the start rotation.
			_PreviewBodyPosition = _StartPosition.Transformed(trsf);
			var qRot = new Quaternion(Dir.DZ.ToVec(), angle);
			_PreviewBodyRotation = qRot.Multiplied(_StartRotation);

			var world = Entity.Body!.GetTransformation();
			var baseCorners = _GetEllipseCorners(_StartCenter, _StartRim1, _StartRim2);
			var transformedCorners = new Pnt[4];
			var box = new Bnd_Box();
			for (int i = 0; i < 4; i++)
			{
				// Local corners go to world space with the body transformation, and then the
				// preview rotation is applied.
				var gcs = baseCorners[i].Transformed(world);
				transformedCorners[i] = gcs.Transformed(trsf);
				box.Add(transformedCorners[i]);
			}
			_PreviewCorners = transformedCorners;
			_EnsurePreviewLines();
			_UpdatePreviewLines(transformedCorners);

			if (_HudElements[0] is null)
			{
				_HudElements[0] = new LabelHudElement();
				Add(_HudElements[0]);
			}
			_HudElements[0].SetValue($"Rotation: {angle * 180.0 / Math.PI:F1}°");
		}

		/// <summary>
		/// Position and rotation are applied separately, each only if its preview value was set.
		/// </summary>
		private void _ScaleAction_RotateFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
		{
			_IsRotating = false;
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

			if (!args.DeltaSum.IsEqual(0, 1e-10))
			{
				CommitChanges();
			}
			_UpdateActions();
		}

		private void _ScaleAction_SkewPreview(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
		{
			// The first event captures world corners and bounds and creates its own skew outline,
			// separate from the preview lines.
			if (!_IsSkewing)
			{
				_IsSkewing = true;
				_SkewHandleIndex = args.HandleIndex;

				var world = Entity.Body!.GetTransformation();
				var baseCorners = _GetEllipseCorners(_StartCenter, _StartRim1, _StartRim2);
				_StartCorners = new Pnt[4];
				_StartBox = new Bnd_Box();
				for (int i = 0; i < 4; i++)
				{
					_StartCorners[i] = baseCorners[i].Transformed(world);
					_StartBox.Add(_StartCorners[i]);
				}

				_SkewObbLines = new HintLine[4];
				for (int i = 0; i < 4; i++)
				{
					_SkewObbLines[i] = new HintLine(WorkspaceController, HintStyle.Solid) { Color = Colors.ActionBlue };
					Add(_SkewObbLines[i]);
				}
			}

			SetHintMessage(Strings.Hint_DragMidpoints_Skew);
			double skewAngle = args.DeltaSum;
			// With Shift held, the angle snaps to 5° steps.
			if (args.MouseEventData.ModifierKeys.HasFlag(ModifierKeys.Shift))
			{
				double step = Math.PI / 36.0; // 5 degrees
				skewAngle = Math.Round(skewAngle / step) * step;
			}

			if (args.HandleIndex == 5 || args.HandleIndex == 6)
				skewAngle = -skewAngle;

			_CurrentSkewAngle = skewAngle;
			var min = _StartBox.CornerMin();
			var max = _StartBox.CornerMax();
			double tanS = Math.Tan(skewAngle);

			var skewedCorners = new Pnt[4];
			for (int i = 0; i < 4; i++)
			{
				var p = _StartCorners[i];
				double x = p.X;
				double y = p.Y;

				// Each handle shears with one edge held fixed. Handle 4 moves x by (max.Y−y)·tan,
				// so the top is fixed; handle 6 uses (y−min.Y), so the bottom is fixed. Handles 5
				// and 7 move y with the right or left edge fixed. Any other index leaves the
				// corners unchanged. For example, handle 4 at 45° moves a corner 2 below max.Y by
				// +2 in x.
				switch (args.HandleIndex)
				{
					case 4:
						x = p.X + (max.Y - p.Y) * tanS;
						break;
					case 5:
						y = p.Y + (max.X - p.X) * tanS;
						break;
					case 6:
						x = p.X + (p.Y - min.Y) * tanS;
						break;
					case 7:
						y = p.Y + (p.X - min.X) * tanS;
						break;
				}
				skewedCorners[i] = new Pnt(x, y, 0);
			}

			for (int i = 0; i < 4; i++)
			{
				_SkewObbLines![i].Set(skewedCorners[i], skewedCorners[(i + 1) % 4]);
			}

			var finalBox = new Bnd_Box();
			foreach (var p in skewedCorners)
			{
				finalBox.Add(p);
			}

			// The handle box becomes the world bounding box of the sheared outline.
			_ScaleAction.Box = finalBox;
			_ScaleAction.Transformation = default;
			_ScaleAction.SkewX = 0;
			_ScaleAction.SkewY = 0;

			if (_HudElements[0] is null)
			{
				_HudElements[0] = new LabelHudElement();
				Add(_HudElements[0]);
			}
			_HudElements[0].SetValue($"Skew: {skewAngle * 180.0 / Math.PI:F1}°");
		}

		private void _ScaleAction_SkewFinished(BoxScaleLiveAction sender, BoxScaleLiveAction.RotateEventArgs args)
		{
			_IsSkewing = false;
			// Skips applying when there was no movement or when no start corners were captured.
			if (!args.DeltaSum.IsEqual(0, 1e-10) && _StartCorners is not null)
			{
				_ApplySkewTransform(args.HandleIndex);
				CommitChanges();
			}
			_StartCorners = null;
			if (_SkewObbLines is not null)
			{
				foreach (var l in _SkewObbLines)
				{
					if (l is not null)
						Remove(l);
				}
				_SkewObbLines = null;
			}
			_UpdateActions();
		}

		/// <summary>
		/// Repeats the preview shear with the stored angle and maps the corners back to local
		/// space. Corners 0 and 2 are opposite, so their midpoint is the center. Following
		/// _GetEllipseCorners' order, 0→1 and 0→3 are twice the half-axes, so halving them gives
		/// conjugate half-diameters; shear keeps that relation.
		/// </summary>
		private void _ApplySkewTransform(int handleIndex)
		{
			var min = _StartBox.CornerMin();
			var max = _StartBox.CornerMax();
			double tanS = Math.Tan(_CurrentSkewAngle);

			var skewedCorners = new Pnt[4];
			for (int i = 0; i < 4; i++)
			{
				var p = _StartCorners![i];
				double x = p.X;
				double y = p.Y;

				switch (handleIndex)
				{
					case 4:
						x = p.X + (max.Y - p.Y) * tanS;
						break;
					case 5:
						y = p.Y + (max.X - p.X) * tanS;
						break;
					case 6:
						x = p.X + (p.Y - min.Y) * tanS;
						break;
					case 7:
						y = p.Y + (p.X - min.X) * tanS;
						break;
				}
				skewedCorners[i] = new Pnt(x, y, 0);
			}

			var invTrsf = Entity.Body!.GetTransformation().Inverted();
			var localCorners = new Pnt[4];
			for (int i = 0; i < 4; i++)
			{
				localCorners[i] = skewedCorners[i].Transformed(invTrsf);
			}

			var center = new Pnt((localCorners[0].X + localCorners[2].X) / 2.0, (localCorners[0].Y + localCorners[2].Y) / 2.0, 0);

			var v1 = new Vec(localCorners[0], localCorners[1]).Multiplied(0.5);
			var v2 = new Vec(localCorners[0], localCorners[3]).Multiplied(0.5);

			var center2d = new Pnt2d(center.X, center.Y);
			var axis1 = new Vec2d(v1.X, v1.Y);
			var axis2 = new Vec2d(v2.X, v2.Y);

			_SetEllipseFromConjugateVectors(center2d, axis1, axis2);
		}

		/// <summary>
		/// Turns the conjugate half-diameters v1 and v2 into perpendicular axes. With S=|v1|²+|v2|²
		/// and P=|v1×v2|, the axes satisfy a²+b²=S and ab=P, which gives a²=(S+√(S²−4P²))/2. Angle
		/// theta=½·atan2(2v1·v2, |v1|²−|v2|²) picks the longest point of c+v1·cos t+v2·sin t, so
		/// rim 1 gets the major axis. For example, v1 (2,0) and v2 (1,1) give a≈2.288 and b≈0.874.
		/// If the vectors are already perpendicular within 1e-9, they are used as they are.
		/// </summary>
		private void _CalculatePreviewEllipseFromConjugateVectors(Pnt2d center, Vec2d v1, Vec2d v2)
		{
			double aOld = v1.SquareMagnitude();
			double bOld = v2.SquareMagnitude();
			double cross = v1.Dot(v2);

			if (Math.Abs(cross) < 1e-9)
			{
				_PreviewCenter = center;
				_PreviewRim1 = center.Translated(v1);
				_PreviewRim2 = center.Translated(v2);
				return;
			}

			double term1 = aOld + bOld;
			double term2 = Math.Abs(v1.Crossed(v2));
			double inner = Math.Max(0.0, term1 * term1 - 4 * term2 * term2);
			double sqrtPart = Math.Sqrt(inner);

			double a = Math.Sqrt((term1 + sqrtPart) / 2.0);
			double b = Math.Sqrt(Math.Max(0.0, (term1 - sqrtPart) / 2.0));

			double alpha = 2 * cross;
			double beta = aOld - bOld;
			double theta = 0.5 * Math.Atan2(alpha, beta);

			var newAxis1 = v1.Multiplied(Math.Cos(theta)).Added(v2.Multiplied(Math.Sin(theta)));
			var newAxis2 = v1.Multiplied(-Math.Sin(theta)).Added(v2.Multiplied(Math.Cos(theta)));

			// Axes below 1e-9 collapse to zero length instead of being normalized.
			if (a > 1e-9)
				newAxis1 = newAxis1.Normalized().Multiplied(a);
			else
				newAxis1 = new Vec2d(0, 0);

			if (b > 1e-9)
				newAxis2 = newAxis2.Normalized().Multiplied(b);
			else
				newAxis2 = new Vec2d(0, 0);

			_PreviewCenter = center;
			_PreviewRim1 = center.Translated(newAxis1);
			_PreviewRim2 = center.Translated(newAxis2);
		}

		/// <summary>
		/// Uses the same computation as _CalculatePreviewEllipseFromConjugateVectors, but writes
		/// the result straight onto the entity's center and rim points.
		/// </summary>
		private void _SetEllipseFromConjugateVectors(Pnt2d center, Vec2d v1, Vec2d v2)
		{
			double aOld = v1.SquareMagnitude();
			double bOld = v2.SquareMagnitude();
			double cross = v1.Dot(v2);

			if (Math.Abs(cross) < 1e-9)
			{
				Entity.CenterPoint = center;
				Entity.RimPoint1 = center.Translated(v1);
				Entity.RimPoint2 = center.Translated(v2);
				return;
			}

			double term1 = aOld + bOld;
			double term2 = Math.Abs(v1.Crossed(v2));
			double inner = Math.Max(0.0, term1 * term1 - 4 * term2 * term2);
			double sqrtPart = Math.Sqrt(inner);

			double a = Math.Sqrt((term1 + sqrtPart) / 2.0);
			double b = Math.Sqrt(Math.Max(0.0, (term1 - sqrtPart) / 2.0));

			double alpha = 2 * cross;
			double beta = aOld - bOld;
			double theta = 0.5 * Math.Atan2(alpha, beta);

			var newAxis1 = v1.Multiplied(Math.Cos(theta)).Added(v2.Multiplied(Math.Sin(theta)));
			var newAxis2 = v1.Multiplied(-Math.Sin(theta)).Added(v2.Multiplied(Math.Cos(theta)));

			if (a > 1e-9)
				newAxis1 = newAxis1.Normalized().Multiplied(a);
			else
				newAxis1 = new Vec2d(0, 0);

			if (b > 1e-9)
				newAxis2 = newAxis2.Normalized().Multiplied(b);
			else
				newAxis2 = new Vec2d(0, 0);

			Entity.CenterPoint = center;
			Entity.RimPoint1 = center.Translated(newAxis1);
			Entity.RimPoint2 = center.Translated(newAxis2);
		}

		private void _ScaleAction_ModeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.OperationMode mode)
		{
			// Refreshes the hint and refits the box for the new mode; the refit is skipped if a
			// drag is running.
			_UpdateHintMessage();
			_UpdateActions();
		}

		private void _ScaleAction_BoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType boxType)
		{
			_UpdateHintMessage();
			_UpdateActions();
		}

		/// <summary>
		/// The AutoRegister attribute marks this method, which hides the base Register and
		/// registers this class as an editor.
		/// </summary>
		[AutoRegister]
		internal static new void Register() => RegisterEditor<EllipseEditor>();
	}
}
