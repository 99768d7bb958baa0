/*
 * Places Point2D shapes one after another at locations picked in the viewport. OnStart records the
 * context, document and workspace, clears the selection, adds a coordinate HUD and starts a
 * PointAction. The first preview event builds a detached preview point on the active layer with
 * the active pen, and later events move it. Finishing drops the preview visual, completes the
 * point into the document, selects it and resets the action for the next point. Every handler
 * first checks _CanProcessInput, so a change of context, controller, document or workspace after
 * start turns the tool into a no-op.
 */
using System;
using System.Linq;
using System.Windows.Media;

using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Interaction.HudElements;

namespace TELVIBEX.Interaction.Editors.Shapes
{
	/// <summary>
	/// Provides an editor tool for creating a <see cref="Point2D"/> object.
	/// </summary>
	public class CreatePointTool : Tool
	{
		#region Private Fields

		/// <summary>
		/// The context, owner and workspace are captured in OnStart and later compared by reference
		/// against the live state.
		/// </summary>
		private InteractiveContext? _Context;
		private Model? _Owner;
		private global::TELVIBEX.Core.Workspace? _Workspace;
		private Point2D? _PreviewShape;
		private VisualObject? _VisualShape;
		/// <summary>
		/// True when the preview uses a private ghost visual, because the layer is hidden. False
		/// when it comes from the workspace's visual registry. This choice decides how the visual
		/// is removed.
		/// </summary>
		private bool _IsTemporaryVisual;
		/// <summary>
		/// Right-click selects this body.
		/// </summary>
		private Body? _LastCreatedBody;
		private Coord2DHudElement? _Coord2DHudElement;

		#endregion //Private Fields

		#region Tool overrides

		/// <summary>
		/// 返回 true 表示该工具允许调色板在带在后台工具的情况下 
		/// 启动（例如：创建轮廓）。
		/// </summary>
		public override bool AllowEditorTools { get { return true; } }

		/// <summary>
		/// Raised when the tool gets started.
		/// </summary>
		protected override bool OnStart()
		{
			_Context = InteractiveContext.Current;
			_Owner = _Context.Document;
			_Workspace = this.WorkspaceController.Workspace;

			// 重要：强制清空当前视图中的一切选中态
			// 防止我们在场上点了一根 Line 转换转换工具后
			// 如果此时没取消选择，造成点击场上的轮廓点也能拖选中，破坏新工具的准确操作。
			this.WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);

			// Checked right after capture, so a workspace whose Model is not the current document
			// refuses to start.
			if (!_CanProcessInput())
			{
				return false;
			}

			// HUD setup
			_Coord2DHudElement = new Coord2DHudElement();
			this.Add(_Coord2DHudElement);


			this.SetCursor(Cursors.SetPoint);
			this.SetHintMessage(Resources.Localization.Strings.Hint_SelectPointLoc);

			var action = new PointAction();
			// The handlers are attached only after the action has started.
			if (!this.StartAction(action, true))
			{
				return false;
			}

			action.Preview += _PlacementAction_Preview;
			action.Finished += _PlacementAction_Finished;
			return true;
		}

		private bool _CanProcessInput()
		{
			// Every reference must still match what OnStart captured, and the tool must not be
			// cleaned up or its controller disposed.
			return !CleanedUp
				&& !this.WorkspaceController.IsDisposed
				&& ReferenceEquals(InteractiveContext.Current, _Context)
				&& ReferenceEquals(_Context!.WorkspaceController, this.WorkspaceController)
				&& ReferenceEquals(_Context.Document, _Owner)
				&& ReferenceEquals(CoreContext.Current?.Document, _Owner)
				&& ReferenceEquals(_Context.Workspace, _Workspace)
				&& ReferenceEquals(_Workspace!.Model, _Owner);
		}

		private bool _OwnsPreview(Point2D? shape)
		{
			// Also requires that the shape is still this tool's preview and is still detached from
			// any document.
			return _CanProcessInput()
				&& shape != null
				&& ReferenceEquals(_PreviewShape, shape)
				&& TELVIBEX.Core.Shapes.CreationPreview.IsDetached(shape);
		}

		/// <summary>
		/// Called when the user clicked the right mouse button over the active viewport.
		/// </summary>
		/// <param name="viewportController">The active viewport controller.</param>
		public override bool OnViewportRightClick(ViewportController viewportController)
		{
			// The last body is selected only if the document still contains it.
			if (_CanProcessInput() &&
				_LastCreatedBody != null &&
				_Owner!.Contains(_LastCreatedBody))
			{
				this.WorkspaceController.Selection.SelectEntity(_LastCreatedBody,
					SelectionManager.SelectionMode.Exclusive);
			}
			this.Stop();

			return true;
		}

		/// <summary>
		/// Cleans up any unmanaged resources.
		/// </summary>
		protected override void Cleanup()
		{
			_RemovePreview();
			base.Cleanup();
		}

		#endregion //Tool overrides

		#region Private Methods

		/// <summary>
		/// The fields are cleared before anything is removed, so a later call sees no preview. A
		/// ghost is removed directly, while a registry visual is removed by its entity.
		/// </summary>
		private void _RemovePreview()
		{
			var visualShape = _VisualShape;
			var isTemporaryVisual = _IsTemporaryVisual;
			_VisualShape = null;
			_PreviewShape = null;
			_IsTemporaryVisual = false;

			if (visualShape == null)
			{
				return;
			}

			if (isTemporaryVisual)
			{
				visualShape.Remove();
				return;
			}

			WorkspaceController.VisualObjects.Remove(visualShape.Entity);
		}

		/// <summary>
		/// Invoked when the user is changing the point while placing.
		/// </summary>
		private void _PlacementAction_Preview(PointAction action, PointAction.EventArgs args)
		{
			// The first preview event creates the preview shape.
			if (!_CanProcessInput() || !_EnsurePreviewShape())
			{
				return;
			}

			var previewShape = _PreviewShape;
			previewShape!.Body!.Position = args.Point;
			if (!_OwnsPreview(previewShape))
			{
				return;
			}

			// The HUD shows plane coordinates, while the body takes the world point.
			_Coord2DHudElement?.SetValues(args.PointOnPlane.X, args.PointOnPlane.Y);

			args.MarkerPosition = args.Point;
			// Only the temporary ghost is updated explicitly here.
			if (_IsTemporaryVisual)
			{
				_VisualShape?.Update();
			}
			WorkspaceController.Invalidate();
		}

		/// <summary>
		/// Invoked when the point is placed at current location.
		/// </summary>
		private void _PlacementAction_Finished(PointAction action, PointAction.EventArgs args)
		{
			if (!_CanProcessInput() || !_EnsurePreviewShape())
			{
				return;
			}

			var previewShape = _PreviewShape;
			previewShape!.Body!.Position = args.Point;
			if (!_OwnsPreview(previewShape))
			{
				return;
			}

			var owner = _Owner!;
			// _RemovePreview nulls _PreviewShape, so the shape is kept in a local. The next
			// preview event builds a fresh one.
			_RemovePreview();
			if (!_CanProcessInput())
			{
				return;
			}

			// State is re-checked after each outside call, since any of them may change the
			// context.
			var body = previewShape.CompletePreview(owner);
			if (!_CanProcessInput())
			{
				return;
			}
			_LastCreatedBody = body;
			WorkspaceController.Selection.SelectEntity(body, SelectionManager.SelectionMode.Exclusive);

			// The action is reset only if it is still the current one. The reset waits for the
			// next point, which starts a new preview.
			if (!_CanProcessInput() || !ReferenceEquals(CurrentAction, action))
			{
				return;
			}

			action.Reset(); // Wait for the next point.
			WorkspaceController.Invalidate();
		}

		/// <summary>
		/// Creates the preview at most once. Each setup step is followed by an ownership check, and
		/// the method returns false as soon as that check fails.
		/// </summary>
		private bool _EnsurePreviewShape()
		{
			if (!_CanProcessInput())
			{
				return false;
			}

			if (_PreviewShape != null)
			{
				return true;
			}

			var owner = _Owner!;
			var previewShape = Point2D.CreatePreview();
			_PreviewShape = previewShape;
			var previewBody = Body.CreateForImport(previewShape);
			if (!_OwnsPreview(previewShape))
			{
				return false;
			}

			previewBody.Layer = owner.Layers.ActiveLayer;
			if (!_OwnsPreview(previewShape))
			{
				return false;
			}

			// --- Apply active pen ---
			PenConfig? activePen = owner.Pens?.GetPen(owner.Pens.CurrentIndex);
			if (activePen != null)
			{
				// The body takes the active pen's index, and the engraving outline takes the pen's
				// colour.
				previewBody.PenNumber = activePen.Index;
				if (!_OwnsPreview(previewShape))
				{
					return false;
				}
				// Synchronize engraving color to match active pen
				uint colorArgb = activePen.ColorArgb;
				// The RGB bytes are unpacked and alpha is ignored. For example, 0xFF3366CC gives
				// 0x33/255=0.2, 0x66/255=0.4 and 0xCC/255=0.8.
				previewShape.Engraving.OutlineColor = new global::TELVIBEX.Common.Color(
					((colorArgb >> 16) & 0xFF) / 255f,
					((colorArgb >> 8) & 0xFF) / 255f,
					(colorArgb & 0xFF) / 255f);
			}
			if (!_OwnsPreview(previewShape))
			{
				return false;
			}

			// A hidden layer gets a private ghost visual; otherwise the registry visual is fetched
			// or created.
			var createTemporaryVisual = previewBody.Layer?.IsVisible == false;
			var visualShape = createTemporaryVisual
				? new VisualShape(this.WorkspaceController, previewBody,
					VisualShape.Options.Ghosting)
				: this.WorkspaceController.VisualObjects.Get(previewBody, true);
			// If ownership is lost, the visual just made is undone the same way it was created.
			if (!_OwnsPreview(previewShape))
			{
				if (createTemporaryVisual)
				{
					visualShape?.Remove();
				}
				else
				{
					this.WorkspaceController.VisualObjects.Remove(previewBody);
				}
				return false;
			}

			_VisualShape = visualShape;
			_IsTemporaryVisual = createTemporaryVisual;
			if (visualShape != null)
			{
				// Keeps clicks from selecting the preview.
				visualShape.IsSelectable = false;
			}
			return true;
		}

		#endregion //Private Methods
	}
}
