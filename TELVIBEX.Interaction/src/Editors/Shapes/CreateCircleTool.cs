/*
 * Lets the user draw a circle on the working plane in two clicks: the first click fixes the
 * center, and the second fixes a rim point and commits the circle to the model. OnStart captures
 * the model, workspace and interactive context, and later steps re-check them through
 * _IsOwnerContext. If any of them is swapped out mid-gesture, the tool cancels or stops instead of
 * touching another document. Mouse moves and grid-snap refreshes both feed the rim point into
 * _UpdatePreview, which lazily builds the preview body, dashed hint line, hint circle and radius
 * readout. A working-plane change drops a placed center, and Cleanup unsubscribes and removes
 * every HUD and visual piece.
 */
using System;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public class CreateCircleTool : Tool
    {
        #region Private Fields
        private Pln _Plane;                 // 绘制本平面
        /// <summary>
        /// Captured together with _Plane on the first click and applied to the preview body's
        /// Rotation, so the circle lies in the plane that was active when the center was placed.
        /// </summary>
        private Quaternion _PlaneRotation;
        private bool _HasCenter = false;  // 是否已设置中心点
        /// <summary>
        /// Set by OnMouseDown and cleared by OnMouseUp; a second mouse-down before the matching up
        /// is swallowed, so one press cannot both place the center and commit.
        /// </summary>
        private bool _IsLeftDown;
        private PrimitiveGridSnap? _GridSnap;
        private Model? _OwnerModel;
        private Core.Workspace? _TargetWorkspace;
        private InteractiveContext? _TargetContext;
        private IHudManager? _OwnerHud;

        // 预览图元（半径实时变化）
        private Circle? _PreviewShape;
        private VisualObject? _VisualShape;
        /// <summary>
        /// True when the preview is a standalone ghosting VisualShape rather than a VisualObjects
        /// entry; it decides how _RemovePreview tears it down and whether _UpdatePreview refreshes
        /// it by hand.
        /// </summary>
        private bool _IsTemporaryVisual;
        private Coord2DHudElement? _Coord2DHudElement;
        private Pnt _CenterPoint;
        private Pnt _RimPoint;
        /// <summary>
        /// Raw center-to-rim distance in millimetres, kept unclamped (it can be 0) for the radius
        /// readout, while the preview radius itself is clamped to at least 0.001.
        /// </summary>
        private double _CurrentDistanceMm;
        private ValueHudElement? _ValueHudElement;
        private HintLine? _HintLine;
        private HintCircle? _HintCircle;
        #endregion

        #region Tool Overrides
        public override bool AllowEditorTools => true;

        /// <summary>
        /// The references captured here are the ones _IsOwnerContext compares against later.
        /// Ownership is checked again after clearing the selection and once more after all setup.
        /// If the last check fails, Cleanup undoes the subscriptions and HUD elements already
        /// added.
        /// </summary>
        protected override bool OnStart()
        {
            _OwnerModel = WorkspaceController?.Workspace?.Model;
            _TargetWorkspace = WorkspaceController?.Workspace;
            _TargetContext = InteractiveContext.Current;
            if (!_IsOwnerContext())
            {
                return false;
            }

            WorkspaceController!.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);
            if (!_IsOwnerContext())
            {
                return false;
            }

            _OwnerHud = WorkspaceController.HudManager;
            _TargetWorkspace!.PropertyChanged += this._WorkspacePropertyChanged;
            _TargetContext!.PropertyChanged += this._ContextPropertyChanged;
            _Coord2DHudElement = new Coord2DHudElement();
            _OwnerHud?.AddElement(_Coord2DHudElement);
            _OwnerHud?.SetCursor(this, Cursors.SetPoint);
            // _RefreshGridInput is handed to the grid snap as a callback taking modifier keys, so
            // the snapped point and preview can be recomputed outside mouse events.
            _GridSnap = new PrimitiveGridSnap(WorkspaceController, _TargetContext, _RefreshGridInput);
            _SetFirstHint();
            if (_IsOwnerContext())
            {
                return true;
            }

            Cleanup();
            return false;
        }

        public override bool OnViewportRightClick(ViewportController viewportController)
        {
            Cancel(false);
            return true;
        }

        /// <summary>
        /// The coordinate HUD reference is taken up front so it is disposed in finally even if an
        /// earlier step throws.
        /// </summary>
        protected override void Cleanup()
        {
            var coordHud = _Coord2DHudElement;
            try
            {
                _GridSnap?.Dispose();
                _GridSnap = null;
                if (_TargetContext != null)
                {
                    _TargetContext.PropertyChanged -= this._ContextPropertyChanged;
                }

                if (_TargetWorkspace != null)
                {
                    _TargetWorkspace.PropertyChanged -= this._WorkspacePropertyChanged;
                }
                // Clearing _HasCenter first makes _OwnsPreview false for any preview work that
                // runs during the removals below.
                _HasCenter = false;
                _IsLeftDown = false;
                _RemovePreview();
                _RemoveStageVisuals();
                if (_Coord2DHudElement != null)
                {
                    _OwnerHud?.RemoveElement(_Coord2DHudElement);
                }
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
                coordHud?.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Requires the controller to be alive, the captured context to still be current and to
        /// point back at this controller, and the controller's workspace and its model to be
        /// unchanged. CoreContext's current document and workspace must also be the same instances.
        /// Any mismatch, such as switching documents, means input must not be applied.
        /// </summary>
        private bool _IsOwnerContext()
        {
            return WorkspaceController != null &&
                   !WorkspaceController.IsDisposed &&
                   _OwnerModel != null &&
                   _TargetWorkspace != null &&
                   _TargetContext != null &&
                   ReferenceEquals(InteractiveContext.Current, _TargetContext) &&
                   ReferenceEquals(_TargetContext.WorkspaceController, WorkspaceController) &&
                   ReferenceEquals(WorkspaceController.Workspace, _TargetWorkspace) &&
                   ReferenceEquals(_TargetWorkspace.Model, _OwnerModel) &&
                   ReferenceEquals(CoreContext.Current?.Document, _OwnerModel) &&
                   ReferenceEquals(CoreContext.Current?.Workspace, _TargetWorkspace);
        }

        private bool _CanProcessInput()
        {
            return IsActive && _IsOwnerContext();
        }

        /// <summary>
        /// Guards steps that follow outside calls. It is true only while the tool is active, still
        /// owns its context, is in the radius stage, and the given circle is still the current
        /// preview. It turns false once _RemovePreview or Cleanup has run in between.
        /// </summary>
        private bool _OwnsPreview(Circle shape)
        {
            return _CanProcessInput() && _HasCenter && ReferenceEquals(_PreviewShape, shape);
        }

        private void _SetFirstHint()
        {
            _OwnerHud?.SetHintMessage(this, Tr.T("Hud_CenterCircleCenter"));
        }

        #region Event Handlers
        /// <summary>
        /// Only document, workspace or controller changes on the captured context are relevant; the
        /// tool cancels if they break ownership.
        /// </summary>
        private void _ContextPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _TargetContext))
            {
                return;
            }

            if (!IsActive)
            {
                return;
            }

            if (e.PropertyName != nameof(InteractiveContext.Document) &&
                e.PropertyName != nameof(InteractiveContext.Workspace) &&
                e.PropertyName != nameof(InteractiveContext.WorkspaceController))
            {
                return;
            }

            if (!_IsOwnerContext())
            {
                Cancel(false);
            }
        }

        /// <summary>
        /// A ruler-unit change relabels and reconverts the readout. A working-plane change resets
        /// the grid snap and, if a center was placed, returns to the center stage, because _Plane
        /// is frozen and would no longer match.
        /// </summary>
        private void _WorkspacePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _TargetWorkspace))
            {
                return;
            }

            if (!IsActive)
            {
                return;
            }

            if (!_IsOwnerContext())
            {
                Cancel(false);
                return;
            }

            if (e.PropertyName == nameof(Core.Workspace.RulerUnit))
            {
                _UpdateValueHudUnitLabel();
                _ValueHudElement?.SetValue(_ToDisplayLength(_CurrentDistanceMm));
            }

            if (e.PropertyName == nameof(Core.Workspace.WorkingPlane))
            {
                _GridSnap?.Reset();
            }

            if (e.PropertyName != nameof(Core.Workspace.WorkingPlane) || !_HasCenter)
            {
                return;
            }

            _HasCenter = false;
            _RemovePreview();
            _RemoveStageVisuals();
            _SetFirstHint();
            WorkspaceController!.Invalidate(false);
        }

        private void _RefreshGridInput(ModifierKeys modifiers)
        {
            if (!_CanProcessInput() || _GridSnap == null)
            {
                return;
            }

            // Before the center is set, the live working plane is used; afterwards, the plane
            // frozen at the first click is used.
            var plane = _HasCenter ? _Plane : _TargetWorkspace!.WorkingPlane;
            if (!_GridSnap.TryRefresh(plane, modifiers, out var effectivePoint))
            {
                return;
            }

            var local = plane.Parameters(effectivePoint);
            _Coord2DHudElement?.SetValues(local.X, local.Y);

            // In the center stage only the snap marker moves; in the radius stage the snapped
            // point becomes the rim.
            if (!_HasCenter)
            {
                _GridSnap.SetEffectivePoint(effectivePoint);
                return;
            }

            _RimPoint = effectivePoint;
            _UpdatePreview();
        }

        private bool _TryGetPlanePoint(MouseEventData data, Pln plane, out Pnt point)
        {
            point = default;
            return _GridSnap != null && _GridSnap.TryGetPoint(data, plane, out point);
        }
        public override bool OnMouseUp(MouseEventData data)
        {
            if (!_CanProcessInput())
            {
                return false;
            }

            _IsLeftDown = false;
            return true;
        }

        /// <summary>
        /// Builds the preview lazily on the first use in the radius stage. It creates a
        /// 0.001-radius circle in an import body, rotated into the plane and placed on the active
        /// layer with the current pen. Each assignment is followed by an _OwnsPreview check, so
        /// construction stops if the tool was cancelled or the preview replaced meanwhile.
        /// </summary>
        private bool _EnsurePreviewShape()
        {
            if (!_CanProcessInput() || !_HasCenter)
            {
                return false;
            }

            if (_PreviewShape != null)
            {
                return true;
            }

            var model = _OwnerModel!;
            var previewShape = Circle.CreatePreview(0.001);
            // Stored before the body is built so the reference comparison in _OwnsPreview matches
            // this shape.
            _PreviewShape = previewShape;
            var body = Body.CreateForImport(previewShape);
            if (!_OwnsPreview(previewShape))
            {
                return false;
            }

            body.Rotation = _PlaneRotation;
            if (!_OwnsPreview(previewShape))
            {
                return false;
            }

            body.Layer = model.Layers.ActiveLayer;
            if (!_OwnsPreview(previewShape))
            {
                return false;
            }

            var activePen = model.Pens?.GetPen(model.Pens.CurrentIndex);
            if (activePen != null)
            {
                body.PenNumber = activePen.Index;
                // The ARGB value is unpacked with bits 16-23 as red, 8-15 as green and 0-7 as
                // blue, each divided by 255 and with alpha ignored; for example, 0xFF336699 gives
                // 0.2, 0.4 and 0.6.
                var color = activePen.ColorArgb;
                previewShape.Engraving.OutlineColor = new Common.Color(
                    ((color >> 16) & 0xFF) / 255.0f,
                    ((color >> 8) & 0xFF) / 255.0f,
                    (color & 0xFF) / 255.0f);
            }

            if (!_OwnsPreview(previewShape))
            {
                return false;
            }

            // When the active layer is hidden, a standalone ghosting VisualShape is built instead
            // of a VisualObjects entry, and _IsTemporaryVisual records which removal path applies.
            var hasHiddenLayer = body.Layer?.IsVisible == false;
            var visual = hasHiddenLayer
                ? new VisualShape(WorkspaceController!, body, VisualShape.Options.Ghosting)
                : WorkspaceController!.VisualObjects.Get(body, true);
            // If ownership was lost while the visual was being created, it is removed through the
            // same path that created it.
            if (!_OwnsPreview(previewShape))
            {
                if (hasHiddenLayer)
                {
                    visual?.Remove();
                }
                else
                {
                    WorkspaceController.VisualObjects.Remove(body);
                }
                return false;
            }

            _VisualShape = visual;
            _IsTemporaryVisual = hasHiddenLayer;
            if (visual != null)
            {
                visual.IsSelectable = false;
            }
            return true;
        }

        /// <summary>
        /// The fields are cleared before the visual is removed, so any code re-entered during
        /// removal sees no preview.
        /// </summary>
        private void _RemovePreview()
        {
            var visual = _VisualShape;
            var isTemporary = _IsTemporaryVisual;
            _VisualShape = null;
            _PreviewShape = null;
            _IsTemporaryVisual = false;

            if (visual == null)
            {
                return;
            }

            if (isTemporary)
            {
                visual.Remove();
            }
            else
            {
                WorkspaceController!.VisualObjects.Remove(visual.Entity);
            }
        }

        /// <summary>
        /// The first click freezes the plane and rotation, snaps the center, and then adds the
        /// readout, hint line and hint circle. After each addition it re-checks whether the tool
        /// was cancelled and tears down the stage visuals if so. The second click either waits, if
        /// the radius is too small, or commits the circle.
        /// </summary>
        public override bool OnMouseDown(MouseEventData data)
        {
            if (!_CanProcessInput())
            {
                return false;
            }

            if (_IsLeftDown)
            {
                return true;
            }

            _IsLeftDown = true;

            if (!_HasCenter)
            {
                _Plane = _TargetWorkspace!.WorkingPlane;
                _PlaneRotation = _TargetWorkspace.GetWorkingPlaneRotation();
                if (!_TryGetPlanePoint(data, _Plane, out _CenterPoint))
                {
                    return true;
                }

                // The rim starts at the center, so the first preview has a distance of 0 and a
                // radius clamped to 0.001.
                _RimPoint = _CenterPoint;
                _HasCenter = true;
                _CurrentDistanceMm = 0;
                _ValueHudElement = new ValueHudElement
                {
                    Units = ValueUnits.Millimeter
                };
                _UpdateValueHudUnitLabel();
                _OwnerHud?.AddElement(_ValueHudElement);
                if (!_CanProcessInput() || !_HasCenter)
                {
                    _RemoveStageVisuals();
                    return true;
                }

                _HintLine = new HintLine(WorkspaceController!, HintStyle.ThinDashed | HintStyle.Topmost);
                Add(_HintLine);
                if (!_CanProcessInput() || !_HasCenter)
                {
                    _RemoveStageVisuals();
                    return true;
                }

                _HintCircle = new HintCircle(WorkspaceController!, HintStyle.ThinDashed | HintStyle.Topmost);
                Add(_HintCircle);
                if (!_CanProcessInput() || !_HasCenter)
                {
                    _RemoveStageVisuals();
                    return true;
                }

                _OwnerHud?.SetHintMessage(this, Tr.T("Hud_CenterCircleRadius"));
                _UpdatePreview();
                return true;
            }

            if (!_TryGetPlanePoint(data, _Plane, out var point))
            {
                return true;
            }

            _RimPoint = point;
            var radius = _CenterPoint.Distance(point);
            // A click within 0.001 of the center does not commit; the preview refreshes and the
            // tool stays in the radius stage.
            if (radius < 0.001)
            {
                _UpdatePreview();
                return true;
            }

            if (!_EnsurePreviewShape())
            {
                return true;
            }

            // The final radius and position are written into the preview circle itself, which
            // CompletePreview then turns into the model body.
            var finalCircle = _PreviewShape!;
            finalCircle.Radius = radius;
            finalCircle.Body.Position = _CenterPoint;
            if (!_OwnsPreview(finalCircle))
            {
                return true;
            }
            var model = _OwnerModel!;
            // The tool returns to the center stage and removes the preview visuals before
            // CompletePreview, so the committed body is not left registered as a preview.
            _GridSnap?.Reset();
            _HasCenter = false;
            _RemovePreview();
            _RemoveStageVisuals();
            if (!_CanProcessInput())
            {
                return true;
            }

            // The body returned for the captured model is selected exclusively, but only if the
            // tool still owns its context afterwards.
            var body = finalCircle.CompletePreview(model);
            if (_CanProcessInput())
            {
                _SetFirstHint();
                WorkspaceController!.Selection.SelectEntity(body, SelectionManager.SelectionMode.Exclusive);
                WorkspaceController.Invalidate(false);
            }
            return true;
        }

        public override bool OnMouseMove(MouseEventData data)
        {
            if (!_CanProcessInput())
            {
                return false;
            }

            var plane = _HasCenter ? _Plane : _TargetWorkspace!.WorkingPlane;
            if (!_TryGetPlanePoint(data, plane, out var point))
            {
                return true;
            }
            // ProjLib.Project yields the point's 2D coordinates in the plane, like Parameters does
            // in _RefreshGridInput.
            var local = ProjLib.Project(plane, point);

            _Coord2DHudElement?.SetValues(local.X, local.Y);
            if (!_HasCenter)
            {
                _GridSnap?.SetEffectivePoint(point);
                return base.OnMouseMove(data);
            }

            _RimPoint = point;
            _UpdatePreview();
            return true;
        }

        /// <summary>
        /// The unclamped distance drives the readout, and the clamped radius drives the geometry.
        /// The effective point lies on the center-to-rim ray at the preview radius, with scale =
        /// Radius / distance. If Radius reads back as set, scale is 1 for distances of 0.001 or
        /// more, while a distance of 0.0005 gives scale 2. At distance 0 there is no direction, so
        /// the point is offset by the radius along the plane's local X.
        /// </summary>
        private void _UpdatePreview()
        {
            _CurrentDistanceMm = _CenterPoint.Distance(_RimPoint);
            var radius = Math.Max(_CurrentDistanceMm, 0.001);

            if (!_EnsurePreviewShape())
            {
                return;
            }

            var livePreview = _PreviewShape!;
            livePreview.Radius = radius;
            livePreview.Body.Position = _CenterPoint;
            if (!_OwnsPreview(livePreview))
            {
                return;
            }

            Pnt effectivePoint;
            if (_CurrentDistanceMm > 0)
            {
                var scale = livePreview.Radius / _CurrentDistanceMm;
                effectivePoint = new Pnt(
                    _CenterPoint.X + (_RimPoint.X - _CenterPoint.X) * scale,
                    _CenterPoint.Y + (_RimPoint.Y - _CenterPoint.Y) * scale,
                    _CenterPoint.Z + (_RimPoint.Z - _CenterPoint.Z) * scale);
            }
            else
            {
                var local = _Plane.Parameters(_CenterPoint);
                effectivePoint = _Plane.Value(new Pnt2d(local.X + livePreview.Radius, local.Y));
            }
            _GridSnap?.SetEffectivePoint(effectivePoint);
            _HintLine?.Set(_CenterPoint, _RimPoint);
            // The hint circle uses the same clamped radius, with the plane normal as its axis.
            _HintCircle?.Set(new gp_Circ(new Ax2(_CenterPoint, _Plane.Axis.Direction), radius));
            _ValueHudElement?.SetValue(_ToDisplayLength(_CurrentDistanceMm));
            // Only the standalone ghost visual is refreshed here; a VisualObjects entry is left to
            // that registry.
            if (_IsTemporaryVisual)
            {
                _VisualShape?.Update();
            }
            WorkspaceController!.Invalidate(false);
        }

        /// <summary>
        /// Each field is nulled before its element is removed, so a second call does nothing.
        /// </summary>
        private void _RemoveStageVisuals()
        {
            var valueHud = _ValueHudElement;
            _ValueHudElement = null;
            if (valueHud != null)
            {
                _OwnerHud?.RemoveElement(valueHud);
            }

            var hintLine = _HintLine;
            _HintLine = null;
            if (hintLine != null)
            {
                Remove(hintLine);
            }

            var hintCircle = _HintCircle;
            _HintCircle = null;
            if (hintCircle != null)
            {
                Remove(hintCircle);
            }
        }

        /// <summary>
        /// Inches are shown with 6 decimals and millimetres with 3; the label is the localized
        /// radius template filled with the unit name.
        /// </summary>
        private void _UpdateValueHudUnitLabel()
        {
            if (_ValueHudElement == null)
            {
                return;
            }

            var isInchUnit = _TargetWorkspace?.RulerUnit == Core.Workspace.RulerUnits.Inch;
            _ValueHudElement.ValueEditBox.Precision = isInchUnit ? 6 : 3;
            var displayUnit = isInchUnit ? Tr.T("Common_Inch") : Tr.T("Common_Millimeter");
            _ValueHudElement.Label = string.Format(Tr.T("Hud_RadiusUnit"), displayUnit);
        }

        /// <summary>
        /// Lengths are kept in millimetres, and inch display divides by 25.4, so 50.8 mm shows as
        /// 2.
        /// </summary>
        private double _ToDisplayLength(double value)
        {
            return _TargetWorkspace?.RulerUnit == Core.Workspace.RulerUnits.Inch
                ? value / 25.4
                : value;
        }
        #endregion
    }
}
