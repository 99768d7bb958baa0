/*
 * Draws an ellipse on the working plane with two clicks. The first click captures the working
 * plane, its rotation and a first UV point. Each mouse move, grid-snap refresh or Ctrl/Shift
 * change then recomputes the half axes and reshapes a preview ellipse. The second click applies
 * the final box, removes the preview and the size HUD, turns the shape into a document entity
 * through CompletePreview, and selects it. _HasFirstCorner selects between the two stages. Almost
 * every handler first checks _IsOwnerContext, so input is ignored, or the tool cancels, once the
 * current document, workspace or controller no longer matches the ones captured in OnStart.
 */
using System;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// 建立橢圓工具:
    ///  1. 第一次按下左鍵時, 在工作平面上記錄第一個角點, 並即時預覽外切矩形內的橢圓;
    ///     再按一次確立對角點後建立橢圓
    ///  2. Ctrl 鍵: 將外切矩形強制改為正方形 (以兩軸較長者為基準)
    ///  3. Shift 鍵: 第一點為橢圓中心點, 否則為外切矩形角點
    ///
    /// 橢圓在工作平面上的座標系:
    ///  - RimPoint1 / RimPoint2 為長短半軸, StartAngle=0, EndAngle=360
    ///  - 橢圓位置 = 工作平面上的中心點 (ElSLib.Value)
    /// </summary>
    public class CreateEllipseTool : Tool
    {
        /// <summary>
        /// Fixed at the first click; all later projections and the final 3D position use this plane
        /// rather than the workspace's current one.
        /// </summary>
        private Pln _Plane;
        /// <summary>
        /// Captured together with _Plane and applied to the preview body so the flat ellipse lies
        /// in that plane.
        /// </summary>
        private Quaternion _PlaneRotation;
        /// <summary>
        /// False while waiting for the first click; true while the opposite corner is being
        /// dragged.
        /// </summary>
        private bool _HasFirstCorner;
        /// <summary>
        /// Set on mouse down and cleared on mouse up, so a second down without an up in between is
        /// swallowed.
        /// </summary>
        private bool _IsLeftDown;

        // 第一個角點 (工作平面 UV 座標)
        private Pnt2d _FirstCorner;

        // 目前滑鼠所在角點 (工作平面 UV 座標)
        private Pnt2d _SecondCorner;

        // 預覽橢圓與其可視物件
        private Ellipse? _PreviewShape;
        private VisualObject? _VisualShape;
        /// <summary>
        /// True when the preview is a ghosting VisualShape built directly for a hidden layer; such
        /// a visual is removed with Remove() and needs manual Update() calls, unlike one from the
        /// VisualObjects registry.
        /// </summary>
        private bool _IsTemporaryVisual;
        private PrimitiveGridSnap? _GridSnap;
        private Workspace? _TargetWorkspace;
        /// <summary>
        /// The workspace, context and model captured at start; _IsOwnerContext compares them by
        /// reference against the live context chain.
        /// </summary>
        private InteractiveContext? _TargetContext;
        private Model? _OwnerModel;
        private Coord2DHudElement? _Coord2DHudElement;
        private IHudManager? _OwnerHud;
        /// <summary>
        /// Exists only during the second stage; _RemoveStageVisuals detaches it.
        /// </summary>
        private MultiValueHudElement? _SizeHud;
        /// <summary>
        /// Full axis lengths in millimetres, kept so the HUD can be redrawn in another ruler unit
        /// without recomputing geometry.
        /// </summary>
        private double _DisplayMajorMm;
        private double _DisplayMinorMm;

        public override bool AllowEditorTools => true;

        protected override bool OnStart()
        {
            _OwnerModel = WorkspaceController?.Workspace?.Model;
            _TargetWorkspace = WorkspaceController?.Workspace;
            _TargetContext = InteractiveContext.Current;

            // Ownership is checked here, again after clearing the selection, and once more at the
            // end; a mismatch at the last check runs Cleanup to undo the subscriptions, HUD
            // element and snap helper already added.
            if (!_IsOwnerContext())
                return false;

            // 清除既有選取
            WorkspaceController!.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);

            if (!_IsOwnerContext())
                return false;

            // 座標 HUD
            _OwnerHud = WorkspaceController.HudManager;
            // Both subscriptions are removed in Cleanup.
            _TargetWorkspace!.PropertyChanged += _WorkspacePropertyChanged;
            _TargetContext!.PropertyChanged += _ContextPropertyChanged;
            _Coord2DHudElement = new Coord2DHudElement();
            _OwnerHud?.AddElement(_Coord2DHudElement);
            _OwnerHud?.SetCursor(this, Cursors.SetPoint);
            // The snap helper calls back into _RefreshGridInput with the current modifier keys.
            _GridSnap = new PrimitiveGridSnap(WorkspaceController, _TargetContext, _RefreshGridInput);
            _SetFirstHint();

            if (_IsOwnerContext())
                return true;

            Cleanup();
            return false;
        }

        public override bool OnViewportRightClick(ViewportController viewportController)
        {
            // A right click cancels the whole tool, not just the current stage.
            Cancel(false);
            return true;
        }

        protected override void Cleanup()
        {
            // Kept in a local so the coordinate HUD is still disposed in the finally block after
            // the field is cleared, even if a step in between throws.
            var coordinateHud = _Coord2DHudElement;
            try
            {
                // The snap helper and event handlers go first, so no callback reaches the tool
                // while its state is being torn down.
                _GridSnap?.Dispose();
                _GridSnap = null;
                if (_TargetContext != null)
                    _TargetContext.PropertyChanged -= _ContextPropertyChanged;
                if (_TargetWorkspace != null)
                    _TargetWorkspace.PropertyChanged -= _WorkspacePropertyChanged;
                _HasFirstCorner = false;
                _IsLeftDown = false;
                _RemovePreview();
                _RemoveStageVisuals();
                if (_Coord2DHudElement != null)
                    _OwnerHud?.RemoveElement(_Coord2DHudElement);
                _Coord2DHudElement = null;
                _OwnerHud?.SetHintMessage(this, null);
                _OwnerHud?.SetCursor(this, null);
                _OwnerHud = null;
                _OwnerModel = null;
                _TargetWorkspace = null;
                _TargetContext = null;
                base.Cleanup();
            }
            finally
            {
                coordinateHud?.Dispose();
            }
        }

        private bool _IsOwnerContext()
        {
            // True only when the controller is alive and every captured reference still matches:
            // the current interactive context, its controller, that controller's workspace, the
            // workspace's model, and CoreContext's document and workspace. Any mismatch means the
            // active document or workspace has switched.
            return WorkspaceController != null && !WorkspaceController.IsDisposed
                && _OwnerModel != null
                && _TargetWorkspace != null
                && _TargetContext != null
                && ReferenceEquals(InteractiveContext.Current, _TargetContext)
                && ReferenceEquals(_TargetContext.WorkspaceController, WorkspaceController)
                && ReferenceEquals(WorkspaceController.Workspace, _TargetWorkspace)
                && ReferenceEquals(_TargetWorkspace.Model, _OwnerModel)
                && ReferenceEquals(CoreContext.Current?.Document, _OwnerModel)
                && ReferenceEquals(CoreContext.Current?.Workspace, _TargetWorkspace);
        }

        private bool _CanProcessInput()
        {
            return IsActive && _IsOwnerContext();
        }

        private bool _OwnsPreview(Ellipse shape)
        {
            // Checked after each step of building or reshaping the preview; it fails once the tool
            // is inactive, the drag has ended, or _RemovePreview has replaced or cleared
            // _PreviewShape.
            return _CanProcessInput() && _HasFirstCorner && ReferenceEquals(_PreviewShape, shape);
        }

        private void _SetFirstHint()
        {
            _OwnerHud?.SetHintMessage(this, Tr.T("Hud_EllipseFirstCorner"));
        }

        private void _ContextPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _TargetContext) || !IsActive)
                return;
            // Only a change of document, workspace or controller can break ownership; other
            // property changes are ignored.
            if (e.PropertyName != nameof(InteractiveContext.Document)
                && e.PropertyName != nameof(InteractiveContext.Workspace)
                && e.PropertyName != nameof(InteractiveContext.WorkspaceController))
                return;
            if (!_IsOwnerContext())
                Cancel(false);
        }

        private void _WorkspacePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _TargetWorkspace) || !IsActive)
                return;
            if (!_IsOwnerContext())
            {
                Cancel(false);
                return;
            }
            // A ruler unit change only redraws the size HUD in the new unit.
            if (e.PropertyName == nameof(Workspace.RulerUnit))
                _RefreshSizeHud();
            if (e.PropertyName == nameof(Workspace.WorkingPlane))
                _GridSnap?.Reset();
            // Any property other than the working plane, or a change outside a drag, stops here.
            if (e.PropertyName != nameof(Workspace.WorkingPlane) || !_HasFirstCorner)
                return;

            // The captured _Plane no longer matches the new working plane, so the drag is dropped
            // and the tool returns to waiting for a first corner.
            _HasFirstCorner = false;
            _RemovePreview();
            _RemoveStageVisuals();
            _SetFirstHint();
            WorkspaceController!.Invalidate(false, false);
        }

        private void _RefreshGridInput(ModifierKeys modifiers)
        {
            if (!_CanProcessInput() || _GridSnap == null)
                return;
            // During a drag the captured plane is used so the snapped point stays in the same UV
            // frame as _FirstCorner.
            var plane = _HasFirstCorner ? _Plane : _TargetWorkspace!.WorkingPlane;
            if (!_GridSnap.TryRefresh(plane, modifiers, out var point))
                return;
            var corner = plane.Parameters(point);
            _Coord2DHudElement?.SetValues(corner.X, corner.Y);
            if (!_HasFirstCorner)
            {
                // Before the first click the snapped point itself is the effective point; during a
                // drag _UpdatePreview sets it to the computed box corner instead.
                _GridSnap.SetEffectivePoint(point);
                return;
            }
            _SecondCorner = corner;
            _UpdatePreview(modifiers);
        }

        private bool _TryGetPlanePoint(MouseEventData data, Pln plane, out Pnt point)
        {
            point = default;
            // With no snap helper this returns false and leaves point at its default.
            return _GridSnap != null && _GridSnap.TryGetPoint(data, plane, out point);
        }

        public override bool OnMouseUp(MouseEventData data)
        {
            if (!_CanProcessInput())
                return false;
            _IsLeftDown = false;
            return true;
        }

        #region Preview

        /// <summary>
        /// Builds the preview once per drag and reuses it afterwards. It returns false, leaving no
        /// visual registered, whenever ownership is lost part way through.
        /// </summary>
        private bool _EnsurePreviewShape()
        {
            if (!_CanProcessInput() || !_HasFirstCorner)
                return false;
            if (_PreviewShape != null)
                return true;

            var document = _OwnerModel!;
            // Created with 1/1000 half axes; callers reshape it at once with
            // _ApplyBoundingBoxToShape.
            var shape = Ellipse.CreatePreview(1.0 / 1000.0, 1.0 / 1000.0);
            // Stored before the body is built so the _OwnsPreview checks below can recognise this
            // shape.
            _PreviewShape = shape;
            var previewBody = Body.CreateForImport(shape);
            if (!_OwnsPreview(shape))
                return false;
            previewBody.Rotation = _PlaneRotation;
            if (!_OwnsPreview(shape))
                return false;

            previewBody.Layer = document.Layers.ActiveLayer;
            if (!_OwnsPreview(shape))
                return false;

            // 套用目前啟用筆
            PenConfig? pen = document.Pens?.GetPen(document.Pens.CurrentIndex);
            if (pen != null)
            {
                previewBody.PenNumber = pen.Index;
                var rgb = pen.ColorArgb;
                // Only the RGB bytes of the pen colour are used and the top byte is dropped; for
                // example 0x00FF8000 gives red 1.0, green about 0.502 and blue 0.
                shape.Engraving.OutlineColor = new Color(
                    (rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f);
            }
            if (!_OwnsPreview(shape))
                return false;

            // 圖層隱藏時不進 Visuals, 改以 Ghosting 暫時顯示
            bool layerHidden = previewBody.Layer?.IsVisible == false;
            // On a hidden layer the registry visual would not be shown, so a ghosting visual is
            // created outside the registry.
            VisualObject? visual = layerHidden
                ? new VisualShape(WorkspaceController!, previewBody, VisualShape.Options.Ghosting)
                : WorkspaceController!.VisualObjects.Get(previewBody, true);
            if (!_OwnsPreview(shape))
            {
                // The visual is undone the same way it was made: removed directly if temporary,
                // otherwise through the registry.
                if (layerHidden)
                    visual?.Remove();
                else
                    WorkspaceController!.VisualObjects.Remove(previewBody);
                return false;
            }
            _VisualShape = visual;
            _IsTemporaryVisual = layerHidden;
            if (visual != null)
                visual.IsSelectable = false;
            return true;
        }

        private void _RemovePreview()
        {
            // Fields are cleared before the visual is removed, so any _OwnsPreview check made from
            // then on fails.
            var visual = _VisualShape;
            var temporary = _IsTemporaryVisual;
            _VisualShape = null;
            _PreviewShape = null;
            _IsTemporaryVisual = false;
            if (visual == null)
                return;
            if (temporary)
                visual.Remove();
            else
                WorkspaceController!.VisualObjects.Remove(visual.Entity);
        }

        #endregion

        public override bool OnMouseDown(MouseEventData data)
        {
            if (!_CanProcessInput())
                return false;
            if (_IsLeftDown)
                return true; // 忽略重複按下

            _IsLeftDown = true;

            if (!_HasFirstCorner)
            {
                // 第一次按下: 記錄工作平面與第一個角點, 進入拖曳階段
                _Plane = _TargetWorkspace!.WorkingPlane;
                // Plane and rotation are taken together at the first click and stay fixed for the
                // whole drag.
                _PlaneRotation = _TargetWorkspace.GetWorkingPlaneRotation();
                // If no plane point is found, the tool stays in the first stage, but _IsLeftDown
                // remains set until mouse up.
                if (!_TryGetPlanePoint(data, _Plane, out var firstPoint))
                    return true;

                _FirstCorner = ProjLib.Project(_Plane, firstPoint);
                // Both corners start equal, so the first preview has zero radii, which
                // _UpdatePreview clamps to 0.001.
                _SecondCorner = _FirstCorner;
                _HasFirstCorner = true;
                _DisplayMajorMm = 0.0;
                _DisplayMinorMm = 0.0;
                _SizeHud = new MultiValueHudElement
                {
                    Units1 = ValueUnits.Millimeter,
                    Units2 = ValueUnits.Millimeter
                };
                _RefreshSizeHud();
                _OwnerHud?.AddElement(_SizeHud);
                _OwnerHud?.SetHintMessage(this, Tr.T("Hud_EllipseOppositeCorner"));
                _UpdatePreview(data.ModifierKeys);
                return true;
            }

            // 第二次按下: 確立另一角點並完成橢圓
            if (!_TryGetPlanePoint(data, _Plane, out var secondPoint))
                return true;

            _SecondCorner = ProjLib.Project(_Plane, secondPoint);
            // Uses unclamped radii. For example, a purely horizontal drag of 10 gives ry = 0, so
            // the click is ignored, the drag continues, and the preview is only refreshed.
            var (rx, ry) = _ComputeRadii(data.ModifierKeys);

            // 太小的橢圓 (拖曳距離過短) 忽略
            if (rx < 0.001 || ry < 0.001)
            {
                _UpdatePreview(data.ModifierKeys);
                return true;
            }

            // Creates the preview here if no mouse move has built it yet.
            if (!_EnsurePreviewShape())
                return true;

            var shape = _PreviewShape!;
            // 以外切矩形最終位置/大小設定橢圓
            _ApplyBoundingBoxToShape(shape, rx, ry, data.ModifierKeys);
            if (!_OwnsPreview(shape))
                return true;

            var document = _OwnerModel!;
            // The tool returns to the first stage and the preview visual and size HUD are removed
            // before committing; the shape object is still held in the local variable.
            _GridSnap?.Reset();
            _HasFirstCorner = false;
            _RemovePreview();
            _RemoveStageVisuals();

            if (!_CanProcessInput())
                return true;
            // Turns the reshaped preview shape into an entity of the model.
            var created = shape.CompletePreview(document);

            if (_CanProcessInput())
            {
                _SetFirstHint();

                // 選取新建立的橢圓
                WorkspaceController!.Selection.SelectEntity(
                    created, SelectionManager.SelectionMode.Exclusive);
                // Hint, selection and redraw are applied only if the tool still owns the context
                // after the commit.
                WorkspaceController!.Invalidate(false, false);
            }
            return true;
        }

        /// <summary>
        /// 座標 HUD 跟隨游標 (拖曳中持續更新預覽)。
        /// </summary>
        public override bool OnMouseMove(MouseEventData data)
        {
            // Before the first click this only tracks the snapped point and coordinate HUD, then
            // defers to the base tool; during a drag it moves the opposite corner.
            if (!_CanProcessInput())
                return false;

            Pln plane = _HasFirstCorner ? _Plane : _TargetWorkspace!.WorkingPlane;
            if (!_TryGetPlanePoint(data, plane, out var point))
                return true;

            var corner = ProjLib.Project(plane, point);
            _Coord2DHudElement?.SetValues(corner.X, corner.Y);

            if (!_HasFirstCorner)
            {
                _GridSnap?.SetEffectivePoint(point);
                return base.OnMouseMove(data);
            }

            _SecondCorner = corner;
            _UpdatePreview(data.ModifierKeys);
            return true;
        }

        #region Keyboard modifiers (Shift / Ctrl 拖曳中也可切換)

        /// <inheritdoc />
        public override bool OnKeyPressed(Key key, ModifierKeys modifierKeys)
        {
            // Non-modifier keys, or a modifier key outside a drag, fall through to the base
            // handler.
            return _UpdateModifierPreview(key, modifierKeys) || base.OnKeyPressed(key, modifierKeys);
        }

        /// <inheritdoc />
        public override bool OnKeyReleased(Key key, ModifierKeys modifierKeys)
        {
            return _UpdateModifierPreview(key, modifierKeys) || base.OnKeyReleased(key, modifierKeys);
        }

        /// <summary>
        /// 修飾鍵按放時刷新預覽。
        /// 回傳 true 表示此次按鍵已處理。
        /// </summary>
        private bool _UpdateModifierPreview(Key key, ModifierKeys modifierKeys)
        {
            // Only Ctrl and Shift change the shape, so other keys are not consumed here.
            if (key is not (Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift))
                return false;
            if (!_HasFirstCorner || !_CanProcessInput())
                return false;
            // Going through the grid refresh re-applies snapping with the new modifier state.
            _RefreshGridInput(modifierKeys);
            return true;
        }

        #endregion

        #region Geometry

        /// <summary>
        /// 依拖曳角點與修飾鍵計算半軸 (Ctrl: 兩軸取較長者, 正方形; Shift: 第一點為中心).
        /// </summary>
        private (double rx, double ry) _ComputeRadii(ModifierKeys modifiers)
        {
            // For first (0,0) and second (10,4): rx = 10 and ry = 4; Ctrl makes both 10; without
            // Shift they are halved to (5,2), or (5,5) with Ctrl. With Shift the first point is
            // the centre, so the full distances (10,4) are the radii.
            double rx = Math.Abs(_FirstCorner.X - _SecondCorner.X);
            double ry = Math.Abs(_FirstCorner.Y - _SecondCorner.Y);

            if (modifiers.Has(ModifierKeys.Control))
                rx = ry = Math.Max(rx, ry);

            double factor = modifiers.Has(ModifierKeys.Shift) ? 1.0 : 0.5;
            return (rx * factor, ry * factor);
        }

        /// <summary>
        /// 依半軸設定橢圓 (Shift: 第一點為中心; 否則為外切矩形角點) 並重設中心位置。
        /// </summary>
        private void _ApplyBoundingBoxToShape(Ellipse shape, double rx, double ry, ModifierKeys modifiers)
        {
            // 方向符號：角點在第一個角點的哪一側
            int sign_x = _SecondCorner.X >= _FirstCorner.X ? 1 : -1;
            // The signs let the box grow in any drag direction. For first (0,0), second (-10,4)
            // and no Shift, the radii are (5,2) and the centre is (-5,2).
            int sign_y = _SecondCorner.Y >= _FirstCorner.Y ? 1 : -1;

            // Shift: 第一個角點為中心點; 否則第一個角點為角點, 中心偏移半軸
            var center = modifiers.Has(ModifierKeys.Shift)
                ? _FirstCorner
                : new Pnt2d(_FirstCorner.X + sign_x * rx, _FirstCorner.Y + sign_y * ry);

            // The ellipse is built around the local origin; only the body position places it.
            // RimPoint1 always takes the longer axis: radii (5,2) give Rim1 (5,0) and Rim2 (0,2),
            // while (2,5) give Rim1 (0,5) and Rim2 (2,0). Equal radii take the first branch.
            shape.CenterPoint = Pnt2d.Origin;
            if (rx >= ry)
            {
                shape.RimPoint1 = new Pnt2d(rx, 0);
                shape.RimPoint2 = new Pnt2d(0, ry);
            }
            else
            {
                shape.RimPoint1 = new Pnt2d(0, ry);
                shape.RimPoint2 = new Pnt2d(rx, 0);
            }
            // A full ellipse from 0 to 360, with the centre UV mapped onto _Plane in 3D by
            // ElSLib.Value.
            shape.StartAngle = 0;
            shape.EndAngle = 360;
            // 橢圓位置 = 工作平面上的中心點
            shape.Body.Position = ElSLib.Value(center.X, center.Y, _Plane);
        }

        private void _UpdatePreview(ModifierKeys modifiers)
        {
            var (rx, ry) = _ComputeRadii(modifiers);
            // The clamp keeps the preview from becoming degenerate; only the commit path rejects
            // small radii.
            rx = Math.Max(rx, 0.001);
            ry = Math.Max(ry, 0.001);

            if (!_EnsurePreviewShape())
                return;
            var shape = _PreviewShape!;
            _ApplyBoundingBoxToShape(shape, rx, ry, modifiers);
            if (!_OwnsPreview(shape))
                return;

            // The box corner implied by the radii, not the raw mouse point, is sent back to the
            // snap helper.
            var effectiveCorner = _EffectiveCorner(rx, ry, modifiers);
            _GridSnap?.SetEffectivePoint(_Plane.Value(effectiveCorner));

            // 暫時顯示元素需手動更新
            if (_IsTemporaryVisual)
                _VisualShape?.Update();
            // Full axis lengths: radii (5,2) display as 10 and 4.
            _DisplayMajorMm = Math.Max(rx, ry) * 2.0;
            _DisplayMinorMm = Math.Min(rx, ry) * 2.0;
            _RefreshSizeHud();
            WorkspaceController!.Invalidate(false, false);
        }

        /// <summary>
        /// 拖曳中實際外切矩形對角點 (工作平面 UV), 作為格點吸附的有效點。
        /// </summary>
        private Pnt2d _EffectiveCorner(double rx, double ry, ModifierKeys modifiers)
        {
            // With Shift the radius equals the distance from the centre, so the factor is 1;
            // otherwise the radius is half the box, so it is 2. For first (0,0), second (10,4)
            // with Ctrl and no Shift, the radii are 5 and 5 and the corner is (10,10), not the
            // mouse point.
            int sign_x = _SecondCorner.X >= _FirstCorner.X ? 1 : -1;
            int sign_y = _SecondCorner.Y >= _FirstCorner.Y ? 1 : -1;
            double size = modifiers.Has(ModifierKeys.Shift) ? 1.0 : 2.0;
            return new Pnt2d(
                _FirstCorner.X + sign_x * rx * size,
                _FirstCorner.Y + sign_y * ry * size);
        }

        private void _RefreshSizeHud()
        {
            if (_SizeHud == null)
                return;
            // Inch display uses 6 decimals and millimetres 3.
            bool useInch = _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch;
            _SizeHud.ValueEditBox1.Precision = useInch ? 6 : 3;
            _SizeHud.ValueEditBox2.Precision = useInch ? 6 : 3;
            var units = Tr.T(useInch ? "Common_Inch" : "Common_Millimeter");
            _SizeHud.Label1 = $"{Tr.T("Hud_MajorAxis")} ({units}):";
            _SizeHud.Label2 = $"{Tr.T("Hud_MinorAxis")} ({units}):";
            // 內部數值為 mm; 此處換算為目前單位顯示
            double factor = useInch ? 1.0 / 25.4 : 1.0;
            // 50.8 mm of major axis shows as 2 in inch mode.
            _SizeHud.SetValues(_DisplayMajorMm * factor, _DisplayMinorMm * factor);
        }

        private void _RemoveStageVisuals()
        {
            // The field is cleared before removal so the stage HUD cannot be removed twice.
            var sizeHud = _SizeHud;
            _SizeHud = null;
            if (sizeHud != null)
                _OwnerHud?.RemoveElement(sizeHud);
        }

        #endregion
    }
}
