/*
 * Draws a rectangle on the working plane with two clicks. The first click snapshots the plane and
 * fixes a corner. Mouse moves and Shift or Ctrl key changes then reshape a preview Rectangle body.
 * The second click commits the preview through CompletePreview, and the tool goes back to waiting
 * for a new first corner. Ctrl forces a square and Shift makes the first corner the center. Points
 * come through PrimitiveGridSnap, which can call back into _RefreshGridInput. Settings loading,
 * committing and workspace or context PropertyChanged handlers can switch documents or stop the
 * tool, so _CanProcessInput is rechecked after every such boundary.
 */
using System;
using System.Windows.Input;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Common;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public sealed class CreateRectangleTool : Tool
    {
        /// <summary>
        /// Plane and rotation are captured at the first click. All corners of one rectangle are
        /// parameters on this snapshot.
        /// </summary>
        private Occt.Pln _Plane;
        private Occt.Quaternion _PlaneRotation;
        private Pnt2d _FirstCorner;
        private Pnt2d _SecondCorner;
        /// <summary>
        /// Set on mouse down and cleared on mouse up, so repeated down events before an up are
        /// ignored.
        /// </summary>
        private bool _HasFirstCorner;
        private bool _IsLeftDown;
        private PrimitiveGridSnap? _GridSnap;

        /// <summary>
        /// These three references are captured at start, and _CanProcessInput compares the live
        /// context against them.
        /// </summary>
        private Model? _OwnerModel;
        private Workspace? _ObservedWorkspace;
        private InteractiveContext? _ObservedContext;

        private Rectangle? _PreviewRectangle;
        private VisualObject? _PreviewVisual;
        /// <summary>
        /// True when _PreviewVisual is a ghost owned by this tool. False when it is the workspace's
        /// visual of the preview body.
        /// </summary>
        private bool _IsTemporaryVisual;
        private Coord2DHudElement? _CoordHud;
        private MultiValueHudElement? _SizeHud;
        /// <summary>
        /// Stored unconverted; _RefreshSizeHud divides by 25.4 when the ruler is in inches.
        /// </summary>
        private double _DisplayLengthMm;
        private double _DisplayWidthMm;
        /// <summary>
        /// Preserve the current selection when a panel/command starts this tool
        /// as a follow-up to an explicit selection.
        /// </summary>
        private bool _PreserveSelectionOnStart;

        public override bool AllowEditorTools => true;

        protected override bool OnStart()
        {
            base.OnStart();
            _OwnerModel = WorkspaceController?.Workspace?.Model;
            // The start is refused unless the workspace's model is the current core document.
            if (_OwnerModel is null || CoreContext.Current?.Document != _OwnerModel)
                return false;
            _ObservedWorkspace = WorkspaceController.Workspace;
            _ObservedWorkspace.PropertyChanged += _WorkspacePropertyChanged;
            _ObservedContext = InteractiveContext.Current;
            _ObservedContext.PropertyChanged += _ContextPropertyChanged;
            if (!_PreserveSelectionOnStart)
                WorkspaceController.Selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);

            SetCursor(Cursors.SetPoint);
            _CoordHud = new Coord2DHudElement();
            Add(_CoordHud);
            // The grid snap gets _RefreshGridInput as a callback to re-snap the point with the
            // current modifiers.
            _GridSnap = new PrimitiveGridSnap(
                WorkspaceController,
                _ObservedContext,
                _RefreshGridInput);
            SetHintMessage(Tr.T(nameof(Strings.Hud_RectangleFirstCorner)));
            return true;
        }

        /// <summary>
        /// A right-click cancels the whole tool, even in the middle of a rectangle.
        /// </summary>
        public override bool OnViewportRightClick(ViewportController viewportController)
        {
            Cancel();
            return true;
        }

        /// <summary>
        /// Unsubscribing here means a stopped tool is no longer called from workspace or context
        /// changes. The HUD is captured first so it is disposed in the finally block even if
        /// base.Cleanup throws.
        /// </summary>
        protected override void Cleanup()
        {
            var hud = _CoordHud;
            try
            {
                _GridSnap?.Dispose();
                _GridSnap = null;
                if (_ObservedContext is not null)
                {
                    _ObservedContext.PropertyChanged -= _ContextPropertyChanged;
                    _ObservedContext = null;
                }
                if (_ObservedWorkspace is not null)
                {
                    _ObservedWorkspace.PropertyChanged -= _WorkspacePropertyChanged;
                    _ObservedWorkspace = null;
                }
                _HasFirstCorner = false;
                _IsLeftDown = false;
                _RemovePreview();
                _OwnerModel = null;
                _SizeHud = null;

                // HUD elements own background command callbacks. If the disposal
                // below throws, the tool has already stopped consuming input and
                // releasing the partial preview.
                _CoordHud = null;
                base.Cleanup();
            }
            finally
            {
                hud?.Dispose();
            }
        }

        public override bool OnMouseDown(MouseEventData data)
        {
            // A completed click can synchronously switch workspaces or replace
            // the active tool. Do not let that click retain C# back-references
            // to the old workspace/document/preview objects.
            if (!_CanProcessInput()) return false;
            if (_IsLeftDown) return true;
            _IsLeftDown = true;

            if (!_HasFirstCorner)
            {
                _Plane = WorkspaceController.Workspace.WorkingPlane;
                _PlaneRotation = WorkspaceController.Workspace.GetWorkingPlaneRotation();
                // When no snapped point is available, the click is consumed but no first corner is
                // set, and _IsLeftDown stays set until mouse up.
                if (!_TryGetPlanePoint(data, _Plane, out _FirstCorner)) return true;
                _SecondCorner = _FirstCorner;
                _HasFirstCorner = true;
                // The size HUD exists only between the first corner and either a commit or a plane
                // change.
                if (_SizeHud is null)
                {
                    _DisplayLengthMm = _DisplayWidthMm = 0;
                    _SizeHud = new MultiValueHudElement
                    {
                        Units1 = ValueUnits.Length,
                        Units2 = ValueUnits.Length,
                    };
                    _RefreshSizeHud();
                    Add(_SizeHud);
                }
                SetHintMessage(Tr.T(nameof(Strings.Hud_RectangleOppositeCorner)));
                // The preview appears at once, with the 0.001 minimum size from _UpdatePreview.
                _UpdatePreview(data.ModifierKeys);
                return true;
            }

            if (!_TryGetPlanePoint(data, _Plane, out var secondCorner)) return true;
            _SecondCorner = secondCorner;
            var (width, height) = _ComputeSize(data.ModifierKeys);
            // A degenerate second click, such as one on the first corner, commits nothing. The
            // preview is refreshed and the tool waits for another click.
            if (width < 0.001 || height < 0.001) { _UpdatePreview(data.ModifierKeys); return true; }
            if (!_EnsurePreviewRectangle()) return true;
            // The rectangle is defined in local coordinates from (0,0), and the body position
            // moves that origin to the minimum corner on the plane.
            _PreviewRectangle!.Point0 = new Pnt2d(0, 0);
            _PreviewRectangle.Point1 = new Pnt2d(width, 0);
            _PreviewRectangle.Point2 = new Pnt2d(width, height);
            _PreviewRectangle.Point3 = new Pnt2d(0, height);
            var origin = _MinimumCorner(width, height, data.ModifierKeys);
            _PreviewRectangle.Body.Position = _Plane.Value(origin);

            // _EnsurePreviewRectangle may have run settings hooks, so the context is checked again
            // before committing.
            if (!_CanProcessInput()) return true;
            var final = _PreviewRectangle;
            var doc = _OwnerModel;
            // `CompletePreview` commits, and committing may run selection/UI
            // handlers that stop this tool. Preserve only the captured local
            // document reference and clear the tool before crossing that
            // boundary. `Cleanup` must not release WorkspaceController's
            // long-lived visual or grid-snap state after a successful commit.
            _GridSnap?.Reset();
            _HasFirstCorner = false;
            _RemovePreview();
            if (_SizeHud is not null)
            {
                Remove(_SizeHud);
                _SizeHud = null;
            }
            if (!_CanProcessInput()) return true;

            // CompletePreview returns the committed entity, which is selected only if the tool is
            // still valid afterwards.
            var committed = final!.CompletePreview(doc!);
            if (_CanProcessInput())
            {
                SetHintMessage(Tr.T(nameof(Strings.Hud_RectangleFirstCorner)));
                WorkspaceController.Selection.SelectEntity(committed, SelectionManager.SelectionMode.Exclusive);
                WorkspaceController.Invalidate();
            }
            return true;
        }

        public override bool OnMouseMove(MouseEventData data)
        {
            if (!_CanProcessInput()) return false;
            // Before the first corner, the live working plane is used; afterwards, the snapshot is
            // used.
            var plane = _HasFirstCorner ? _Plane! : WorkspaceController.Workspace.WorkingPlane;
            if (!_TryGetPlanePoint(data, plane, out var point))
                return true;
            _CoordHud?.SetValues(point.X, point.Y);
            if (!_HasFirstCorner)
            {
                // While no corner is set, the snapped world point itself is the effective point
                // for the grid snap.
                _GridSnap?.SetEffectivePoint(plane.Value(point));
                return base.OnMouseMove(data);
            }
            _SecondCorner = point;
            _UpdatePreview(data.ModifierKeys);
            return true;
        }

        public override bool OnMouseUp(MouseEventData data)
        {
            if (!_CanProcessInput()) return false;
            _IsLeftDown = false; return true;
        }

        public override bool OnKeyPressed(Key key, ModifierKeys modifierKeys)
            => _UpdateModifierPreview(key, modifierKeys) || base.OnKeyPressed(key, modifierKeys);

        public override bool OnKeyReleased(Key key, ModifierKeys modifierKeys)
            => _UpdateModifierPreview(key, modifierKeys) || base.OnKeyReleased(key, modifierKeys);

        /// <summary>
        /// Only Shift and Ctrl matter, and only during a rectangle. Re-snapping with the new
        /// modifiers updates the square or centered shape without a mouse move, and the key is
        /// consumed.
        /// </summary>
        private bool _UpdateModifierPreview(Key key, ModifierKeys modifierKeys)
        {
            if (key is not (Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl))
                return false;
            if (!_HasFirstCorner || !_CanProcessInput())
                return false;

            _RefreshGridInput(modifierKeys);
            return true;
        }

        private void _RefreshGridInput(ModifierKeys modifiers)
        {
            if (!_CanProcessInput() || _GridSnap is null) return;
            // Before the first corner, the observed workspace's current plane is used.
            var plane = _HasFirstCorner ? _Plane! : _ObservedWorkspace!.WorkingPlane;
            if (!_GridSnap.TryRefresh(plane, modifiers, out var point))
                return;

            // The point is converted to plane parameters for the HUD and for the second corner,
            // while the snap receives the world point.
            var parameters = plane.Parameters(point);
            _CoordHud?.SetValues(parameters.X, parameters.Y);
            if (!_HasFirstCorner)
            {
                _GridSnap.SetEffectivePoint(point);
                return;
            }

            _SecondCorner = parameters;
            _UpdatePreview(modifiers);
        }

        private bool _TryGetPlanePoint(MouseEventData data, Pln plane, out Pnt2d point)
        {
            point = default;
            if (_GridSnap is null || !_GridSnap.TryGetPoint(data, plane, out var worldPoint))
                return false;
            point = plane.Parameters(worldPoint);
            return true;
        }

        /// <summary>
        /// A ruler unit change only relabels the HUD. A working-plane change resets the snap and,
        /// during a rectangle, drops the first corner and the preview, or cancels the tool if the
        /// context is no longer valid.
        /// </summary>
        private void _WorkspacePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _ObservedWorkspace))
                return;

            if (e.PropertyName == nameof(Workspace.RulerUnit))
            {
                if (_CanProcessInput())
                    _RefreshSizeHud();
                return;
            }

            // Replacing the plane invalidates the raw pointer sample.
            if (e.PropertyName == nameof(Workspace.WorkingPlane))
                _GridSnap?.Reset();

            if (e.PropertyName != nameof(Workspace.WorkingPlane) || !_HasFirstCorner)
                return;

            if (!_CanProcessInput())
            {
                Cancel();
                return;
            }

            _HasFirstCorner = false;
            _RemovePreview();
            if (_SizeHud is not null)
            {
                Remove(_SizeHud);
                _SizeHud = null;
            }
            if (_CanProcessInput())
            {
                SetHintMessage(Tr.T(nameof(Strings.Hud_RectangleFirstCorner)));
                WorkspaceController.Invalidate();
            }
        }

        private void _ContextPropertyChanged(
            object? sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _ObservedContext) || !IsActive)
                return;

            // Only a change of document, workspace or controller matters here, and the tool
            // continues if these still match the captured ones.
            if (e.PropertyName is not
                (nameof(InteractiveContext.Document)
                 or nameof(InteractiveContext.Workspace)
                 or nameof(InteractiveContext.WorkspaceController)))
                return;

            if (!_CanProcessInput())
                Cancel();
        }

        /// <summary>
        /// Example: first (0,0) and second (3,-1) give 3 by 1. With Ctrl this becomes 3 by 3, and
        /// with Shift the result is doubled, because the drag is measured from the center.
        /// </summary>
        private (double width, double height) _ComputeSize(ModifierKeys mods)
        {
            var width = Math.Abs(_FirstCorner.X - _SecondCorner.X);
            var height = Math.Abs(_FirstCorner.Y - _SecondCorner.Y);
            if (mods.Has(ModifierKeys.Control))
                width = height = Math.Max(width, height);
            if (mods.Has(ModifierKeys.Shift))
            {
                width *= 2.0;
                height *= 2.0;
            }
            return (width, height);
        }

        private void _UpdatePreview(ModifierKeys mods)
        {
            var (width, height) = _ComputeSize(mods);
            // The clamp keeps the preview from reaching zero size, while the commit path tests the
            // unclamped size.
            width = Math.Max(width, 0.001);
            height = Math.Max(height, 0.001);
            if (!_EnsurePreviewRectangle()) return;
            _PreviewRectangle!.Point0 = new Pnt2d(0, 0);
            _PreviewRectangle.Point1 = new Pnt2d(width, 0);
            _PreviewRectangle.Point2 = new Pnt2d(width, height);
            _PreviewRectangle.Point3 = new Pnt2d(0, height);
            var origin = _MinimumCorner(width, height, mods);
            _PreviewRectangle.Body.Position = _Plane!.Value(origin);
            // The effective point is the corner opposite the origin in the drag direction, and it
            // is fed back to the grid snap. For example, first (0,0) and second (3,1) give (3,1),
            // and second (-3,-1) gives origin (-3,-1), which is also the effective point.
            var effective = new Pnt2d(
                origin.X + (_SecondCorner.X >= _FirstCorner.X ? width : 0),
                origin.Y + (_SecondCorner.Y >= _FirstCorner.Y ? height : 0));
            _GridSnap?.SetEffectivePoint(_Plane.Value(effective));
            // Only a ghost visual is updated explicitly here.
            if (_IsTemporaryVisual) _PreviewVisual?.Update();
            _DisplayLengthMm = width;
            _DisplayWidthMm = height;
            _RefreshSizeHud();
            WorkspaceController.Invalidate();
        }

        private void _RefreshSizeHud()
        {
            if (_SizeHud is null) return;
            var inches = _ObservedWorkspace?.RulerUnit == Workspace.RulerUnits.Inches;
            // Inches use six decimals and millimetres three; for example, 50.8 mm is shown as
            // 2.000000.
            _SizeHud.ValueEditBox1.Precision = inches ? 6 : 3;
            _SizeHud.ValueEditBox2.Precision = inches ? 6 : 3;
            var unit = Tr.T(inches ? nameof(Strings.General_Unit_Inch) : nameof(Strings.Common_Millimeter));
            _SizeHud.Label1 = Tr.T(nameof(Strings.Prop_Length)) + " (" + unit + "):";
            _SizeHud.Label2 = Tr.T(nameof(Strings.Prop_Width)) + " (" + unit + "):";
            var factor = inches ? 1.0 / 25.4 : 1.0;
            _SizeHud.SetValues(_DisplayLengthMm * factor, _DisplayWidthMm * factor);
        }

        /// <summary>
        /// Shift centers the rectangle on the first corner and takes precedence over Ctrl here.
        /// With neither modifier, the minimum corner of the two points is used.
        /// </summary>
        private Pnt2d _MinimumCorner(double width, double height, ModifierKeys modifiers)
        {
            if (modifiers.Has(ModifierKeys.Shift))
                return new Pnt2d(_FirstCorner.X - width * 0.5, _FirstCorner.Y - height * 0.5);
            if (!modifiers.Has(ModifierKeys.Control))
                return new Pnt2d(
                    Math.Min(_FirstCorner.X, _SecondCorner.X),
                    Math.Min(_FirstCorner.Y, _SecondCorner.Y));

            // Keep the selected endpoint fixed when the square grows across the first corner.
            var effective = _EffectiveCorner(width, height, modifiers);
            return new Pnt2d(
                Math.Min(_FirstCorner.X, effective.X),
                Math.Min(_FirstCorner.Y, effective.Y));
        }

        /// <summary>
        /// With Ctrl and Shift the size is already doubled, so half of it is used to reach the
        /// effective corner from the center.
        /// </summary>
        private Pnt2d _EffectiveCorner(double width, double height, ModifierKeys modifiers)
        {
            if (!modifiers.Has(ModifierKeys.Control))
                return _SecondCorner;
            var scale = modifiers.Has(ModifierKeys.Shift) ? 0.5 : 1.0;
            return new Pnt2d(
                _FirstCorner.X + (_SecondCorner.X >= _FirstCorner.X ? width : -width) * scale,
                _FirstCorner.Y + (_SecondCorner.Y >= _FirstCorner.Y ? height : -height) * scale);
        }

        /// <summary>
        /// Each condition must hold. Disposal, stopping, or any switch of document, workspace,
        /// controller or context makes this false.
        /// </summary>
        private bool _CanProcessInput()
        {
            return IsActive
                && WorkspaceController is not null
                && !WorkspaceController.IsDisposed
                && _OwnerModel is not null
                && ReferenceEquals(InteractiveContext.Current, _ObservedContext)
                && ReferenceEquals(_ObservedContext?.WorkspaceController, WorkspaceController)
                && ReferenceEquals(WorkspaceController.Workspace?.Model, _OwnerModel)
                && ReferenceEquals(CoreContext.Current?.Document, _OwnerModel)
                && ReferenceEquals(CoreContext.Current?.Workspace, WorkspaceController.Workspace);
        }

        private bool _EnsurePreviewRectangle()
        {
            if (!_CanProcessInput()) return false;
            if (_PreviewRectangle is not null) return true;
            // The 0.01 size is a placeholder that the caller replaces with the real corner points.
            var rectangle = Rectangle.CreatePreview(0.01, 0.01);
            _PreviewRectangle = rectangle;
            try
            {
                var corners = CoreContext.Current!
                    .LoadLocalSettings<RectangleCornerDefaults>("SOLROVIA.RectangleCornerDefaults");
                // The tool itself does not consume user input while
                // LoadLocalSettings runs. Keep that cheap reentrancy guard:
                // a settings hook may have stopped this tool or replaced the
                // rectangle preview, and applying continuation values to either
                // object could mutate the wrong model.
                if (!_CanProcessInput() || !_HasFirstCorner || !ReferenceEquals(_PreviewRectangle, rectangle))
                {
                    if (ReferenceEquals(_PreviewRectangle, rectangle))
                        _RemovePreview();
                    return false;
                }

                corners?.Validate();
                corners?.ApplyToNewRectangle(rectangle);
            }
            catch (ArgumentException exception)
            {
                Messages.Exception(
                    "Invalid rectangle corner defaults. Using square corners for this drawing.",
                    exception,
                    null);
            }

            // This recheck also covers the exception path, which skips the check inside the try
            // block.
            if (!_CanProcessInput() || !_HasFirstCorner || !ReferenceEquals(_PreviewRectangle, rectangle))
            {
                if (ReferenceEquals(_PreviewRectangle, rectangle))
                    _RemovePreview();
                return false;
            }

            var body = Body.CreateForImport(rectangle);
            // Uses the rotation snapshot from the first click, the active layer and the current
            // pen.
            body.Rotation = _PlaneRotation;
            body.Layer = _OwnerModel!.Layers.ActiveLayer;
            var pen = _OwnerModel.Pens?.GetPen(_OwnerModel.Pens.CurrentIndex);
            if (pen is not null)
            {
                body.PenNumber = pen.Index;
                // Only the RGB bytes are used and alpha is ignored; for example, 0xFFFF8000 gives
                // (1, about 0.502, 0).
                var argb = pen.ColorArgb;
                rectangle.Engraving.OutlineColor = new Common.Color(
                    ((argb >> 16) & 0xFF) / 255f,
                    ((argb >> 8) & 0xFF) / 255f,
                    (argb & 0xFF) / 255f);
            }
            // A body without a layer is treated as visible.
            if (body.Layer?.IsVisible ?? true)
            {
                _PreviewVisual = WorkspaceController.VisualObjects.Get(body, true);
                _IsTemporaryVisual = false;
            }
            else
            {
                _PreviewVisual = new VisualShape(WorkspaceController, body, VisualShape.Options.Ghosting);
                _IsTemporaryVisual = true;
            }
            if (_PreviewVisual is not null) _PreviewVisual.IsSelectable = false;
            return true;
        }

        private void _RemovePreview()
        {
            // Fields are cleared before the visual is removed, so a reentrant call sees no
            // preview. A ghost is removed directly, while a workspace visual is removed from
            // VisualObjects through its entity.
            var visual = _PreviewVisual;
            _PreviewVisual = null;
            _PreviewRectangle = null;
            if (visual is not null)
            {
                if (_IsTemporaryVisual) visual.Remove();
                else WorkspaceController.VisualObjects.Remove(visual.Entity);
            }
            _IsTemporaryVisual = false;
        }
    }
}
