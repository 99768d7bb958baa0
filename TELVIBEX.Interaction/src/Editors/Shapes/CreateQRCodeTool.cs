/*
 * Lets the user place a code body that was prepared in a modal dialog by clicking a point. The
 * dialog's temporary code object is kept in _PreviewShape, and a PointAction then drives
 * placement. Each Preview event creates the body and its visual on first use and moves the body
 * under the cursor. Finished adds the body to the document, commits and selects it. _VisualShape
 * and _IsTemporaryVisual are shared with Cleanup, which removes whatever preview visual is still
 * held when the tool ends.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Core;

namespace TELVIBEX.Interaction.Editors.Shapes
{
	public class CreateQRCodeTool : Tool
	{
		enum Phase
		{
			PivotPoint
		}

		private CodeBase _PreviewShape;
		private VisualObject _VisualShape;
		/// <summary>
		/// True when _VisualShape is a ghost created by this tool because the body's layer is
		/// hidden. False when it is the workspace's own visual for the body.
		/// </summary>
		private bool _IsTemporaryVisual;
		private Coord2DHudElement _Coord2DHudElement;

		public override bool AllowEditorTools
		{
			get { return true; }
		}

		public CodeBase PendingCode => _PreviewShape;

		protected override bool OnStart()
		{
			// select no shape
			WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);
			var dlg = new CodeCreationDialog(true)
			{
				Owner = System.Windows.Application.Current.MainWindow
			};

			// A cancelled or closed dialog makes OnStart return false, so no action is started and
			// no handlers are attached.
			if (!(dlg.ShowDialog() ?? false))
				return false;

			_PreviewShape = dlg.TempCode;

			var pivotPoint = new PointAction();

			if (!StartAction(pivotPoint, true))
				return false;

			pivotPoint.Preview += _PivotAction_Preview;
			pivotPoint.Finished += _PivotAction_Finished;

			this.SetHintMessage(Strings.Hint_SelectPlacement);
			_Coord2DHudElement = new Coord2DHudElement();
			this.Add(_Coord2DHudElement);

			SetCursor(Cursors.SetPoint);

			return true;
		}

		/// <summary>
		/// After a successful placement with a visible layer, Finished has already set _VisualShape
		/// to null, so the workspace visual of the committed body is left alone here. A ghost stays
		/// referenced and is removed here.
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

		private void _PivotAction_Preview(PointAction sender, PointAction.EventArgs args)
		{
			// The HUD shows the 2D coordinates on the plane, while the body is positioned with the
			// 3D point.
			_Coord2DHudElement?.SetValues(args.PointOnPlane.X, args.PointOnPlane.Y);

			_EnsurePreviewShape();

			if (_PreviewShape?.Body != null)
			{
				_PreviewShape.Body.Position = args.Point;
			}
		}

		private void _PivotAction_Finished(PointAction action, PointAction.EventArgs args)
		{
			if (_PreviewShape?.Body != null)
			{
				_PreviewShape.Body.Position = args.Point;
				InteractiveContext.Current.Document.Add(_PreviewShape.Body);

				// Hands the workspace visual over to the committed body as selectable and drops
				// this tool's reference to it.
				if (!_IsTemporaryVisual)
				{
					_VisualShape.IsSelectable = true;
					_VisualShape = null;
				}

				CommitChanges();
			}

			// If no preview event ever created a body, nothing is added or committed, but the tool
			// still stops.
			Stop();
			if (_PreviewShape?.Body != null)
			{
				WorkspaceController.Selection.SelectEntity(_PreviewShape.Body, SelectionManager.SelectionMode.Exclusive);
			}
			WorkspaceController.Invalidate();
		}

		private void _EnsurePreviewShape()
		{
			if (_PreviewShape == null)
				return;

			// The body and its rotation are set only once. Later working-plane changes do not
			// rotate a body that already exists.
			if (_PreviewShape.Body == null)
			{
				Body.Create(_PreviewShape);
				_PreviewShape.Body.Rotation = WorkspaceController.Workspace.GetWorkingPlaneRotation();
			}

			if (_VisualShape == null)
			{
				var body = _PreviewShape.Body;

				// On a visible layer the workspace's visual is reused. On a hidden layer a ghost
				// is made so the preview can still be seen.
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

				// The preview must not be pickable while it follows the cursor.
				_VisualShape.IsSelectable = false;
			}
		}
	}
}
