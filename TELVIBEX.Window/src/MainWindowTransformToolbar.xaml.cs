/*
 * Shows and edits the position, size, scale, rotation angle and rotation centre of a single
 * selected sketch body, and lets the toolbar be dragged out into a floating window or docked back.
 * Geometry is kept in millimetres and converted to inches only for display. Selection, context,
 * workspace, shape, layer and permission events all lead to RefreshFromSelection, which rewrites
 * every box under the _isUpdatingFromSelection guard. Typed text is kept as a per-box draft until
 * Enter or a ± step sends it to ApplyValueChange. That method builds a change, wraps it in undo
 * checkpoints and then refreshes again. Editor internals are reached by reflection so the shown
 * size can follow the scale action's bounding-box type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
using WP = TELVIBEX.Presentation;

namespace TELVIBEX.Window
{
    /// <summary>
    /// MainWindowTransformToolbar.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindowTransformToolbar : UserControl
    {
        /// <summary>
        /// Context captured on load. While it is non-null, the toolbar's event subscriptions are
        /// live, and GetScopeBody accepts a body only if the current context is still this same
        /// instance.
        /// </summary>
        private InteractiveContext _observedContext;
        /// <summary>
        /// Controller whose selection and property events are hooked. Only AttachWorkspace replaces
        /// it, and it unhooks the previous controller first.
        /// </summary>
        private WorkspaceController _targetController;
        /// <summary>
        /// The one sketch body the toolbar is scoped to. Its PropertyChanged is subscribed only
        /// while it is held. Drafts, the custom rotation centre and the baseline size all belong to
        /// it and are dropped when it changes.
        /// </summary>
        private Body _editBody;
        /// <summary>
        /// Increased on every scope change. Deferred work compares a captured copy against it and
        /// does nothing if the selection has moved on in the meantime.
        /// </summary>
        private int _editScopeVersion;
        /// <summary>
        /// When false, the rotation centre follows the body's geometric centre on every refresh. It
        /// becomes true once the user types a centre coordinate and goes back to false on a scope
        /// reset.
        /// </summary>
        private bool _hasCustomRotationCenter;
        /// <summary>
        /// Pivot for angle edits, in millimetres.
        /// </summary>
        private Pnt _rotationCenter;
        /// <summary>
        /// Re-entrancy guard, set while the toolbar itself writes box values or applies a change.
        /// Text, shape and body-property handlers check it so programmatic writes are not taken as
        /// user drafts and do not start nested refreshes.
        /// </summary>
        private bool _isUpdatingFromSelection;
        private bool _isLockAspectRatio;
        /// <summary>
        /// Baseline size in mm, taken on the first refresh after a scope reset (0 means not yet
        /// taken); scale is current size divided by baseline. Example: baseline width 50 mm and
        /// current 75 mm shows scale 1.5, and typing scale 2 requests a width of 100 mm.
        /// </summary>
        private double _initialWidth;
        private double _initialHeight;
        /// <summary>
        /// Last values written to each box, in display units (angle in degrees, scales unitless).
        /// Escape restores from them, and the circle resize branch reads _lastWidth and _lastHeight
        /// as its source size.
        /// </summary>
        private double _lastRefPointX;
        private double _lastRefPointY;
        private double _lastWidth;
        private double _lastHeight;
        private double _lastScaleX;
        private double _lastScaleY;
        private double _lastAngle;
        private double _lastRotCenterX;
        private double _lastRotCenterY;
        private Workspace _targetWorkspace;
        private Workspace.RulerUnits _currentRulerUnit;
        /// <summary>
        /// Millimetres per inch: mm values are divided by it for inch display, and typed inch
        /// values are multiplied by it.
        /// </summary>
        private const double MmToInchFactor = 25.4;
        /// <summary>
        /// Decides whether shown width and height come from shape parameters or an oriented box
        /// (OBB) or from an axis-aligned box. It is reset to OBB on each selection change and then
        /// read from the scale action.
        /// </summary>
        private BoxScaleLiveAction.BoundingBoxType _currentBoundingBoxType;
        /// <summary>
        /// Scale action currently subscribed by reflection, held as object. The same instance is
        /// kept so the handler can be removed from it later.
        /// </summary>
        private object _activeBoxScaleAction;

        /// <summary>
        /// Each call builds a new array of the nine boxes. It is used to wire events in the
        /// constructor, to toggle HasTargetValues, and to reformat all texts after a refresh.
        /// </summary>
        private IEnumerable<WP.ValueEditBox> TransformInputs()
        {
            return new TransformToolbarValueEditBox[]
            {
                RefPointXBox,
                RefPointYBox,
                WidthBox,
                HeightBox,
                ScaleXBox,
                ScaleYBox,
                AngleBox,
                RotationCenterXBox,
                RotationCenterYBox
            };
        }

        /// <summary>
        /// Gives the selected body only if everything lines up: the current context is the observed
        /// one, and its controller and document are the ones this toolbar attached to. Exactly one
        /// entity must be selected, and it must be a Body with a sketch shape that belongs to and
        /// is contained in that document. Any mismatch gives null, which RefreshFromSelection turns
        /// into cleared, disabled fields.
        /// </summary>
        private Body GetScopeBody()
        {
            InteractiveContext context = InteractiveContext.Current;
            IReadOnlyList<InteractiveEntity> entities = _targetController?.Selection?.SelectedEntities;
            return context is not null
                && ReferenceEquals(context, _observedContext)
                && ReferenceEquals(context.WorkspaceController, _targetController)
                && ReferenceEquals(context.Document, _targetWorkspace?.Model)
                && _targetController is not null
                && entities?.Count == 1
                && entities[0] is Body body
                && body.Shape is not null
                && body.Shape.ShapeType == ShapeType.Sketch
                && ReferenceEquals(body.OwnerDocument, context.Document)
                && context.Document.Contains(body)
                ? body
                : null;
        }

        /// <summary>
        /// Adds editing rules on top of the scope check: no active tool, Edit permission, no
        /// selected group child, and a layer that is not locked. A null layer passes, because the
        /// test is != true. A body can be in scope yet read-only, so it is shown but its boxes stay
        /// disabled.
        /// </summary>
        private Body GetEditableBody()
        {
            Body body = GetScopeBody();
            return body is not null && _targetController.CurrentTool is null
                && UserAccessRuntime.HasPermission(UserPermission.Edit)
                && !_targetController.HasSelectedGroupChild()
                && body.Layer?.IsLocked != true
                ? body
                : null;
        }

        /// <summary>
        /// A permission change can flip editability, so availability is worked out again.
        /// </summary>
        private void AccessChanged(object sender, EventArgs e) => RefreshAvailability();

        /// <summary>
        /// Layer changes matter only for the edited body's own layer; changes to other layers are
        /// ignored.
        /// </summary>
        private void LayerInteractivityChanged(Layer layer)
        {
            if (ReferenceEquals(layer, _editBody?.Layer))
            {
                RefreshAvailability();
            }
        }

        private void RefreshAvailability()
        {
            // After unload there is nothing to refresh, and controls are no longer tied to a
            // context.
            if (_observedContext is null)
            {
                return;
            }

            // Events may arrive on another thread, and the refresh touches WPF controls, so the
            // call is posted back to the control's dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RefreshAvailability));
                return;
            }

            RefreshFromSelection();
        }

        /// <summary>
        /// Returning early for the same body lets repeated refreshes keep drafts and the baseline.
        /// For a new body, the PropertyChanged hook moves to it and the version is increased.
        /// Drafts, the custom centre and the baseline are dropped, so the next refresh takes a
        /// fresh baseline for scale.
        /// </summary>
        private void ResetEditScope(Body body)
        {
            if (ReferenceEquals(_editBody, body))
            {
                return;
            }

            if (_editBody is not null)
            {
                _editBody.PropertyChanged -= EditedBody_PropertyChanged;
            }

            _editBody = body;
            if (_editBody is not null)
            {
                _editBody.PropertyChanged += EditedBody_PropertyChanged;
            }

            _editScopeVersion++;
            _inputDrafts.Clear();
            _hasCustomRotationCenter = false;
            _initialWidth = _initialHeight = 0.0;
        }

        private void EditedBody_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only geometry-related properties count, and only when they did not come from the
            // toolbar's own write. Without the guard, ApplyValueChange setting Position or
            // Rotation would start a refresh partway through the change.
            if (!_isUpdatingFromSelection && ReferenceEquals(sender, _editBody)
                && e.PropertyName is nameof(Body.Position) or nameof(Body.Rotation)
                or nameof(Body.Shape) or nameof(Body.Layer))
            {
                RefreshFromSelection();
            }
        }

        /// <summary>
        /// Unless the user has set a centre, the pivot follows the geometric centre handed in. Both
        /// coordinates are shown in display units and remembered for Escape.
        /// </summary>
        private void RefreshRotationCenter(Pnt geometricCenter)
        {
            if (!_hasCustomRotationCenter)
            {
                _rotationCenter = geometricCenter;
            }

            _lastRotCenterX = MmToDisplayUnit(_rotationCenter.X);
            _lastRotCenterY = MmToDisplayUnit(_rotationCenter.Y);
            RotationCenterXBox.Value = _lastRotCenterX;
            RotationCenterYBox.Value = _lastRotCenterY;
        }

        /// <summary>
        /// User typing is stored per box as a draft, but only outside programmatic updates and
        /// while a body is in scope. RefreshFromSelection writes drafts back over the refreshed
        /// text, so typing is not lost when the body changes underneath.
        /// </summary>
        private void ValueBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!_isUpdatingFromSelection && _editBody is not null
                && sender is WP.ValueEditBox input)
            {
                _inputDrafts[input] = input.Text;
            }
        }

        private void ValueBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter and Escape are handled. Every other key passes through to the box.
            if (sender is not WP.ValueEditBox input
                || e.Key is not (System.Windows.Input.Key.Enter
                    or System.Windows.Input.Key.Escape))
            {
                return;
            }

            // Marked handled before any early return, so Enter or Escape never reaches other
            // handlers, even when nothing is applied.
            e.Handled = true;
            if (_isUpdatingFromSelection)
            {
                return;
            }

            // If the editable body has changed or become read-only since editing began, the view
            // is refreshed instead of applying the typed value to a different body.
            if (!ReferenceEquals(GetEditableBody(), _editBody) || _editBody is null)
            {
                RefreshFromSelection();
                return;
            }

            if (e.Key == System.Windows.Input.Key.Escape)
            {
                RestoreInput(input);
                return;
            }

            // Enter with no draft, or with text equal to what the toolbar last displayed, counts
            // as no change. The box is simply restored, and no undo step is made.
            if (!_inputDrafts.ContainsKey(input) || (_displayTexts.TryGetValue(input, out var displayText)
                    && input.Text == displayText))
            {
                RestoreInput(input);
                return;
            }

            // Text that does not parse, or falls outside the box's MinValue and MaxValue, marks
            // the box as an error. The draft stays so the user can correct it.
            if (!TransformToolbarValueEditBox.TryReadNumber(input.Text, out var newValue)
                || newValue < input.MinValue || newValue > input.MaxValue)
            {
                input.EvaluationError = true;
                return;
            }

            // A rejected change keeps the draft and flags the box. ApplyValueChange has already
            // refreshed the other boxes by this point.
            if (!ApplyValueChange(input, newValue))
            {
                input.EvaluationError = true;
            }
        }

        /// <summary>
        /// A ± step is applied at once, as Enter applies typed text.
        /// </summary>
        private void ValueBox_DraftStepped(object sender, EventArgs e)
        {
            // Runs when a ± step alters the text. The stepped text is parsed and applied at once,
            // with the same scope check as Enter.
            if (sender is not WP.ValueEditBox input || _isUpdatingFromSelection)
            {
                return;
            }

            if (!ReferenceEquals(GetEditableBody(), _editBody) || _editBody is null)
            {
                RefreshFromSelection();
                return;
            }

            if (!TransformToolbarValueEditBox.TryReadNumber(input.Text, out var newValue)
                || !ApplyValueChange(input, newValue))
            {
                input.EvaluationError = true;
            }
        }

        /// <summary>
        /// Writes the last shown value back into the box, formatted to the box's precision in
        /// invariant culture; for example, precision 2 turns 12.5 into "12.50". The guard stops
        /// TextChanged from recording this write as a new draft.
        /// </summary>
        private void RestoreInput(WP.ValueEditBox input)
        {
            _inputDrafts.Remove(input);
            _isUpdatingFromSelection = true;
            try
            {
                input.EvaluationError = false;
                input.Value = GetLastValueForBox(input);
                input.Text = input.Value.ToString("F" + input.Precision, System.Globalization.CultureInfo.InvariantCulture);
            }
            finally
            {
                _isUpdatingFromSelection = false;
            }
        }

        /// <summary>
        /// Maps each box to its last-value field by reference. Any box not matched earlier falls
        /// through to the rotation centre Y value.
        /// </summary>
        private double GetLastValueForBox(WP.ValueEditBox box) =>
            box == RefPointXBox ? _lastRefPointX:
            box == RefPointYBox ? _lastRefPointY:
            box == WidthBox ? _lastWidth:
            box == HeightBox ? _lastHeight:
            box == ScaleXBox ? _lastScaleX:
            box == ScaleYBox ? _lastScaleY:
            box == AngleBox ? _lastAngle:
            box == RotationCenterXBox ? _lastRotCenterX: _lastRotCenterY;

        /// <summary>
        /// Returns true when the value is accepted and false when the box should show an error. The
        /// body must still be the editable scope body, and the workspace document's undo handler
        /// must be the current core one. Each geometry branch builds an apply action. A null action
        /// means nothing needs to change, yet the input still counts as accepted.
        /// </summary>
        private bool ApplyValueChange(WP.ValueEditBox input, double value)
        {
            Body body = GetEditableBody();
            var document = _targetWorkspace?.Model;
            if (body is null || !ReferenceEquals(body, _editBody)
                || !ReferenceEquals(document?.UndoHandler, CoreContext.Current?.UndoHandler))
            {
                return false;
            }

            // Setting the rotation centre changes no geometry and makes no undo step. It only
            // stores the pivot in mm, marks it as custom and refreshes so the boxes show it.
            if (ReferenceEquals(input, RotationCenterXBox) || ReferenceEquals(input, RotationCenterYBox))
            {
                double mm = DisplayUnitToMm(value);
                if (!double.IsFinite(mm))
                {
                    return false;
                }

                _rotationCenter = new Pnt(
                    ReferenceEquals(input, RotationCenterXBox) ? mm : _rotationCenter.X,
                    ReferenceEquals(input, RotationCenterYBox) ? mm : _rotationCenter.Y,
                    _rotationCenter.Z);
                _hasCustomRotationCenter = true;
                _inputDrafts.Remove(input);
                input.EvaluationError = false;
                RefreshFromSelection();
                return true;
            }

            Action apply = null;
            bool resizeFailed = false;
            // Moves the body so the chosen coordinate of its geometric centre lands on the target.
            // Example: centre X at 10 mm with inch units and 1 typed gives a target of 25.4 mm and
            // a shift of 15.4 mm along X only.
            if (ReferenceEquals(input, RefPointXBox) || ReferenceEquals(input, RefPointYBox))
            {
                double targetMm = DisplayUnitToMm(value);
                if (!double.IsFinite(targetMm))
                {
                    return false;
                }
                var current = GetGeometricCenter(body);
                var delta = ReferenceEquals(input, RefPointXBox)
                    ? new Vec(targetMm - current.X, 0, 0)
                    : new Vec(0, targetMm - current.Y, 0);
                if (!double.IsFinite(delta.X) || !double.IsFinite(delta.Y))
                {
                    return false;
                }

                // Shifts below 1e-10 are skipped, so typing the current value makes no undo step.
                if (delta.Magnitude() > 1e-10)
                {
                    var position = body.Position.Translated(delta);
                    apply = () => TransformUtils.SetTranslationPosition(body, position);
                }
            }
            else if (ReferenceEquals(input, AngleBox))
            {
                // IEEERemainder brings angles into the range −180 to 180, so 270 becomes −90. The
                // delta takes the short way round: current 170 and target −170 gives
                // remainder(−340, 360) = 20.
                double target = Math.IEEERemainder(value, 360);
                double delta = Math.IEEERemainder(target - GetRotationAngle(body.Rotation), 360);
                if (Math.Abs(delta) > 1e-10)
                {
                    // The position is turned by the delta about a Z axis through the rotation
                    // centre, so the body pivots there. The rotation itself is set outright to the
                    // target angle about Z.
                    Trsf transform = new();
                    transform.SetRotation(new Ax1(_rotationCenter, Dir.DZ), delta * Math.PI / 180);
                    var position = body.Position.Transformed(transform);
                    Quaternion rotation = new(Dir.DZ.ToVec(), target * Math.PI / 180);
                    apply = () =>
                    {
                        body.Position = position;
                        body.Rotation = rotation;
                    };
                }
            }
            else if (body.Shape is PathCurve path
                && path.Engraving?.Enable3D == true
                && path.Engraving.Model3D is CustomBackingModel backing
                && backing.HasChartMapping)
            {
                double sourceWidth = 0, sourceHeight = 0;
                ((IResizableShape)path).GetDimensions(out sourceWidth, out sourceHeight);
                double width = sourceWidth, height = sourceHeight;
                if (ReferenceEquals(input, WidthBox))
                {
                    width = DisplayUnitToMm(value);
                }
                else if (ReferenceEquals(input, HeightBox))
                {
                    height = DisplayUnitToMm(value);
                }
                else if (ReferenceEquals(input, ScaleXBox))
                {
                    width = _initialWidth * value;
                }
                else if (ReferenceEquals(input, ScaleYBox))
                {
                    height = _initialHeight * value;
                }
                else
                {
                    return false;
                }
                // With the aspect lock on, the other dimension follows the source ratio. Example:
                // source 40×20 and a typed width of 60 gives a height of 30.
                if (_isLockAspectRatio)
                {
                    if (ReferenceEquals(input, WidthBox) || ReferenceEquals(input, ScaleXBox))
                    {
                        height = sourceHeight * width / sourceWidth;
                    }
                    else
                    {
                        width = sourceWidth * height / sourceHeight;
                    }
                }
                // Non-finite sizes and sizes under 0.001 mm are refused before anything is
                // touched.
                if (!double.IsFinite(width) || !double.IsFinite(height) || width < 0.001 || height < 0.001)
                {
                    return false;
                }
                apply = () =>
                {
                    // The helper also returns false when nothing changes, so only a real size
                    // change that it refuses counts as failed.
                    resizeFailed = !TransformUtils.TryResizeMappedPathCurve(body, width, height)
                        && (Math.Abs(width - sourceWidth) > 1E-07 || Math.Abs(height - sourceHeight) > 1E-07);
                    // The body is redrawn inside the action whether or not the helper changed
                    // anything.
                    body.RaiseVisualChanged();
                    _targetController.Invalidate(false, false);
                };
            }
            else if (body.Shape is Core.Shapes.Primitives.Circle circle && circle.KeepAspectRatio)
            {
                bool dimensionX = ReferenceEquals(input, WidthBox) || ReferenceEquals(input, ScaleXBox);
                double sourceDimension = DisplayUnitToMm(dimensionX ? _lastWidth : _lastHeight);
                double requestedDimension;
                if (ReferenceEquals(input, WidthBox) || ReferenceEquals(input, HeightBox))
                {
                    requestedDimension = DisplayUnitToMm(value);
                }
                else if (ReferenceEquals(input, ScaleXBox))
                {
                    requestedDimension = _initialWidth * value;
                }
                else if (ReferenceEquals(input, ScaleYBox))
                {
                    requestedDimension = _initialHeight * value;
                }
                else
                {
                    return false;
                }

                if (!double.IsFinite(sourceDimension) || sourceDimension <= 0
                    || !double.IsFinite(requestedDimension) || requestedDimension < 0.001)
                {
                    return false;
                }

                double factor = requestedDimension / sourceDimension;
                IResizableShape resizable = circle;
                double sourceWidth = 0, sourceHeight = 0;
                resizable.GetDimensions(out sourceWidth, out sourceHeight);
                double width = sourceWidth * factor, height = sourceHeight * factor;
                if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
                {
                    return false;
                }

                // The geometric centre before the resize is stored. Afterwards the body is moved
                // back by the drift, so the circle grows about its own centre.
                if (Math.Abs(factor - 1) > 1E-07)
                {
                    var before = GetGeometricCenter(body);
                    apply = () =>
                    {
                        resizable.SetDimensions(width, height);
                        var move = new Vec(GetGeometricCenter(body), before);
                        if (move.Magnitude() > 1e-10)
                        {
                            body.Position = body.Position.Translated(move);
                        }
                    };
                }
            }
            else
            {
                // Fallback for any other resizable shape. Shapes that do not implement
                // IResizableShape cannot take width or scale edits.
                Shape shape = body.Shape;
                if (shape is not IResizableShape resizable)
                {
                    return false;
                }

                double sourceWidth = 0, sourceHeight = 0;
                // An ellipse's source size comes from its radii doubled, not from GetDimensions.
                if (shape is Core.Shapes.Ellipse sourceEllipse)
                {
                    sourceWidth = sourceEllipse.RadiusX * 2;
                    sourceHeight = sourceEllipse.RadiusY * 2;
                }
                else
                {
                    resizable.GetDimensions(out sourceWidth, out sourceHeight);
                }

                double width = sourceWidth, height = sourceHeight;
                if (ReferenceEquals(input, WidthBox))
                {
                    width = DisplayUnitToMm(value);
                }
                else if (ReferenceEquals(input, HeightBox))
                {
                    height = DisplayUnitToMm(value);
                }
                else if (ReferenceEquals(input, ScaleXBox))
                {
                    width = _initialWidth * value;
                }
                else if (ReferenceEquals(input, ScaleYBox))
                {
                    height = _initialHeight * value;
                }
                else
                {
                    return false;
                }

                // Either the toolbar lock or the shape's own KeepAspectRatio forces proportional
                // sizing. A zero source dimension is refused so the ratio never divides by zero.
                if (_isLockAspectRatio || resizable.KeepAspectRatio)
                {
                    if (ReferenceEquals(input, WidthBox) || ReferenceEquals(input, ScaleXBox))
                    {
                        if (sourceWidth <= 0)
                        {
                            return false;
                        }
                        height = sourceHeight * width / sourceWidth;
                    }
                    else
                    {
                        if (sourceHeight <= 0)
                        {
                            return false;
                        }
                        width = sourceWidth * height / sourceHeight;
                    }
                }
                if (!double.IsFinite(width) || !double.IsFinite(height) || width < 0.001 || height < 0.001)
                {
                    return false;
                }
                // The action is built only if a dimension really moves by more than 1e-7 mm.
                // Otherwise the edit is accepted without touching the document.
                if (Math.Abs(width - sourceWidth) > 1E-07
                    || Math.Abs(height - sourceHeight) > 1E-07)
                {
                    var center = GetGeometricCenter(body);
                    apply = () =>
                    {
                        // For rectangles and polygons, each of the four point property names is
                        // passed to AddPropertyChange before the size is set.
                        if (shape is Core.Shapes.Rectangle or Core.Shapes.Polygon)
                        {
                            foreach (var point in new[] { "Point0", "Point1", "Point2", "Point3" })
                            {
                                document.UndoHandler.AddPropertyChange(shape, point, null);
                            }
                        }
                        // An ellipse takes half the target size as its radii; for example, 30×10
                        // sets radii 15 and 5.
                        if (shape is Core.Shapes.Ellipse ellipse)
                        {
                            ellipse.RadiusX = width * 0.5;
                            ellipse.RadiusY = height * 0.5;
                        }
                        else
                        {
                            resizable.SetDimensions(width, height);
                        }
                        shape.Invalidate();
                        // The vector from the new centre back to the stored one moves the body, so
                        // resizing keeps the geometric centre in place.
                        var move = new Vec(GetGeometricCenter(body), center);
                        if (move.Magnitude() > 1e-10)
                        {
                            body.Position = body.Position.Translated(move);
                        }
                    };
                }
            }

            // The guard stays on while the change runs, so body and shape events raised by apply
            // do not refresh the boxes partway through.
            _isUpdatingFromSelection = true;
            try
            {
                if (apply is not null)
                {
                    var undo = document.UndoHandler;
                    // A positive result before apply is committed on its own, so changes already
                    // pending stay apart from this edit. After apply, a positive result commits
                    // the toolbar's change and leads to marking unsaved and redrawing; otherwise
                    // none of these happen.
                    if (undo.CreatePendingCheckpoint() > 0)
                    {
                        undo.Commit();
                    }
                    apply();
                    if (undo.CreatePendingCheckpoint() > 0)
                    {
                        undo.Commit();
                        document.MarkAsUnsaved();
                        body.RaiseVisualChanged();
                        _targetController.Invalidate(false, false);
                    }
                }
                // A refused mapped resize reports failure. The draft is kept, and the finally
                // block still refreshes the other boxes.
                if (resizeFailed)
                {
                    return false;
                }
                _inputDrafts.Remove(input);
                input.EvaluationError = false;
                return true;
            }
            catch (Core.Auxiliary.SurfaceMappingException ex)
            {
                Trace.TraceWarning("Mapped artwork transform: {0}", ex);
                Core.Messages.Error(ex.Message, null, null);
                return false;
            }
            finally
            {
                _isUpdatingFromSelection = false;
                RefreshFromSelection();
            }
        }
        /// <summary>
        /// Text typed but not yet applied, per box. It survives refreshes and is cleared by a scope
        /// reset or a ruler unit change.
        /// </summary>
        private readonly Dictionary<WP.ValueEditBox, string> _inputDrafts = new();
        /// <summary>
        /// Text the toolbar last wrote into each box. Enter compares against it to tell a real edit
        /// from an unchanged value.
        /// </summary>
        private readonly Dictionary<WP.ValueEditBox, string> _displayTexts = new();

        /// <summary>
        /// Wires all nine boxes to the same three handlers. The cast holds because TransformInputs
        /// builds a TransformToolbarValueEditBox array.
        /// </summary>
        public MainWindowTransformToolbar()
        {
            InitializeComponent();

            foreach (var input in TransformInputs())
            {
                input.TextChanged += ValueBox_TextChanged;
                input.PreviewKeyDown += ValueBox_PreviewKeyDown;
                ((TransformToolbarValueEditBox)input).DraftStepped += ValueBox_DraftStepped;
            }

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            DragGrip.LostMouseCapture += DragGrip_LostMouseCapture;
        }
        /// <summary>
        /// Loaded can fire again without Unloaded in between. A non-null context means
        /// subscriptions already exist, so hooking twice is avoided.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_observedContext is not null)
            {
                return;
            }

            // With no current context, nothing is hooked and the fields keep their XAML defaults
            // until a later Loaded.
            _observedContext = InteractiveContext.Current;
            if (_observedContext is null)
            {
                return;
            }

            // Shape, access and layer events are static, so they are removed again on Unloaded;
            // otherwise the static event would keep this control reachable.
            _observedContext.PropertyChanged += Context_PropertyChanged;
            Shape.ShapeChanged += OnShapeChanged;
            UserAccessRuntime.Changed += AccessChanged;
            Layer.InteractivityChanged += LayerInteractivityChanged;
            AttachWorkspace(_observedContext.WorkspaceController);
            RefreshFromSelection();
        }

        /// <summary>
        /// Clearing the context first makes RefreshAvailability return early. AttachWorkspace(null)
        /// then unhooks the controller, workspace and scale action, and releases the edited body.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_observedContext is not null)
            {
                _observedContext.PropertyChanged -= Context_PropertyChanged;
            }

            _observedContext = null;
            Shape.ShapeChanged -= OnShapeChanged;
            UserAccessRuntime.Changed -= AccessChanged;
            Layer.InteractivityChanged -= LayerInteractivityChanged;
            AttachWorkspace(null);
        }

        private void Context_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A workspace or controller swap moves all per-workspace hooks to the new controller
            // before the boxes are refreshed.
            if (e.PropertyName is nameof(InteractiveContext.Workspace)
                or nameof(InteractiveContext.WorkspaceController))
            {
                AttachWorkspace(_observedContext?.WorkspaceController);
                RefreshFromSelection();
            }
        }

        /// <summary>
        /// Moves all subscriptions from the old controller and workspace to the new ones, and drops
        /// the edit scope so no hook stays on a body from the old workspace. The ruler unit is
        /// copied from the new workspace; with none, the previous unit is kept.
        /// </summary>
        private void AttachWorkspace(WorkspaceController controller)
        {
            if (ReferenceEquals(_targetController, controller))
            {
                return;
            }

            if (_targetController is not null)
            {
                _targetController.Selection.SelectionChanged -= OnSelectionChanged;
                _targetController.PropertyChanged -= WorkspaceController_PropertyChanged;
            }

            if (_targetWorkspace is not null)
            {
                _targetWorkspace.PropertyChanged -= Workspace_PropertyChanged;
            }
            UnsubscribeFromBoxScaleAction();

            _targetController = controller;
            _targetWorkspace = controller?.Workspace;
            ResetEditScope(null);
            if (_targetController is not null)
            {
                _targetController.Selection.SelectionChanged += OnSelectionChanged;
                _targetController.PropertyChanged += WorkspaceController_PropertyChanged;
            }

            if (_targetWorkspace is not null)
            {
                _targetWorkspace.PropertyChanged += Workspace_PropertyChanged;
                _currentRulerUnit = _targetWorkspace.RulerUnit;
            }
            SubscribeToBoxScaleAction();
        }

        /// <summary>
        /// Ignores events from any controller that is no longer the attached one.
        /// </summary>
        private void WorkspaceController_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!ReferenceEquals(sender, _targetController))
            {
                return;
            }
            // A running tool makes the body read-only, so the enabled state has to change.
            if (e.PropertyName == nameof(WorkspaceController.CurrentTool))
            {
                RefreshFromSelection();
            }
            // A new editor may carry a different scale action, so the subscription is rebuilt.
            if (e.PropertyName == nameof(WorkspaceController.CurrentEditor))
            {
                UnsubscribeFromBoxScaleAction();
                SubscribeToBoxScaleAction();
            }
        }

        /// <summary>
        /// On a ruler unit change, drafts typed in the old unit are dropped. The unit is synced
        /// before the refresh so every value converts with the new one.
        /// </summary>
        private void Workspace_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (ReferenceEquals(sender, _targetWorkspace) && e.PropertyName == nameof(Workspace.RulerUnit))
            {
                _inputDrafts.Clear();
                _currentRulerUnit = _targetWorkspace.RulerUnit; // 同步单位
                RefreshFromSelection();
            }
        }

        /// <summary>
        /// Resets the scope to the new selection and the box type to OBB, and drops the old scale
        /// action before refreshing. Subscribing to the new editor's action is deferred to
        /// ContextIdle, and the captured version makes that callback do nothing if the scope
        /// changed again or the toolbar unloaded meanwhile.
        /// </summary>
        private void OnSelectionChanged(SelectionManager selectionManager)
        {
            if (!ReferenceEquals(selectionManager, _targetController?.Selection))
            {
                return;
            }

            ResetEditScope(GetScopeBody());
            _currentBoundingBoxType = BoxScaleLiveAction.BoundingBoxType.OBB;
            UnsubscribeFromBoxScaleAction();
            RefreshFromSelection();
            int version = _editScopeVersion;
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            {
                if (_observedContext is not null && version == _editScopeVersion)
                {
                    SubscribeToBoxScaleAction();
                }
            });
        }

        /// <summary>
        /// ShapeChanged is static, so changes are filtered to the edited body's own shape and
        /// self-made changes are skipped.
        /// </summary>
        private void OnShapeChanged(Shape shape)
        {
            if (!_isUpdatingFromSelection &&
                ReferenceEquals(shape, _editBody?.Shape))
            {
                RefreshFromSelection();
            }
        }

        /// <summary>
        /// 将内部 mm 值转换为当前显示单位
        /// </summary>
        private double MmToDisplayUnit(double mmValue)
        {
            // Example: 50.8 mm is shown as 2 in inch units. Any other unit is shown as millimetres
            // unchanged.
            if (_currentRulerUnit == Workspace.RulerUnits.Inch)
            {
                return mmValue / MmToInchFactor;
            }
            
            return mmValue;
        }

        /// <summary>
        /// 将当前显示单位的值转换为内部 mm 值
        /// </summary>
        private double DisplayUnitToMm(double displayValue)
        {
            // Inverse of MmToDisplayUnit: 2 typed in inch units becomes 50.8 mm.
            if (_currentRulerUnit == Workspace.RulerUnits.Inch)
            {
                return displayValue * MmToInchFactor;
            }
            
            return displayValue;
        }

        /// <summary>
        /// Finds the private _ScaleAction field on the current editor by reflection. For an editor
        /// type named BodyEditor, it goes through that editor's private _ShapePanel and its
        /// SelectedEditor first. If any step is missing, the method returns without touching the
        /// subscription or the box type.
        /// </summary>
        private void SubscribeToBoxScaleAction()
        {
            var context = InteractiveContext.Current;
            // Only the editor of the controller this toolbar is attached to is looked at.
            if (_observedContext is null || _targetController is null
                || !ReferenceEquals(context?.WorkspaceController, _targetController))
            {
                return;
            }

            var editor = context?.WorkspaceController?.CurrentEditor;

            if (editor == null)
                return;

            Editor targetEditor = null;

            // 处理 BodyEditor 的情况
            if (editor.GetType().Name == "BodyEditor")
            {
                // 使用反射获取 BodyEditor 的 _ShapePanel
                var shapePanelField = editor.GetType().GetField("_ShapePanel",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                if (shapePanelField != null)
                {
                    var shapePanel = shapePanelField.GetValue(editor);
                    if (shapePanel != null)
                    {
                        // 获取 SelectedEditor 属性
                        var selectedEditorProperty = shapePanel.GetType().GetProperty("SelectedEditor");
                        if (selectedEditorProperty != null)
                        {
                            targetEditor = selectedEditorProperty.GetValue(shapePanel) as Editor;
                        }
                    }
                }
            }
            else
            {
                // 对于其他编辑器类型，直接使用当前编辑器
                targetEditor = editor;
            }

            if (targetEditor == null)
                return;

            // 使用反射获取 _ScaleAction 字段
            var scaleActionField = targetEditor.GetType().GetField("_ScaleAction",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

            if (scaleActionField != null)
            {
                var scaleAction = scaleActionField.GetValue(targetEditor);

                // A value that is not a BoxScaleLiveAction, null included, leaves the current
                // subscription as it is.
                if (scaleAction is not BoxScaleLiveAction)
                {
                    return;
                }

                // A new handler is attached only when the action instance differs from the one
                // already held, so repeated calls for the same editor do nothing.
                if (scaleAction != null && scaleAction != _activeBoxScaleAction)
                {
                    UnsubscribeFromBoxScaleAction();

                    _activeBoxScaleAction = scaleAction;

                    // 尝试通过反射订阅事件
                    var eventInfo = scaleAction.GetType().GetEvent("BoxTypeChanged");
                    if (eventInfo != null)
                    {
                        // The handler is found by name and bound to the event's own delegate type,
                        // so OnBoxTypeChanged's signature must match that type.
                        var handlerMethod = this.GetType().GetMethod("OnBoxTypeChanged",
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                        if (handlerMethod != null)
                        {
                            var handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, handlerMethod);
                            eventInfo.AddEventHandler(scaleAction, handler);
                        }
                    }

                    // 获取当前包围盒类型
                    var boxProperty = scaleAction.GetType().GetProperty("BoxType");
                    // The current BoxType is read right away, so the boxes match the action before
                    // any change event arrives.
                    if (boxProperty != null)
                    {
                        var boundingBoxType = boxProperty.GetValue(scaleAction);
                        if (boundingBoxType != null)
                        {
                            _currentBoundingBoxType = (BoxScaleLiveAction.BoundingBoxType)boundingBoxType;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A fresh delegate for the same target and method is built. Removal works because .NET
        /// delegates compare equal by target and method.
        /// </summary>
        private void UnsubscribeFromBoxScaleAction()
        {
            if (_activeBoxScaleAction != null)
            {
                var eventInfo = _activeBoxScaleAction.GetType().GetEvent("BoxTypeChanged");
                if (eventInfo != null)
                {
                    var handlerMethod = this.GetType().GetMethod("OnBoxTypeChanged",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                    if (handlerMethod != null)
                    {
                        var handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, handlerMethod);
                        eventInfo.RemoveEventHandler(_activeBoxScaleAction, handler);
                    }
                }
                // Cleared even when the event or method could not be found, so the next subscribe
                // always starts clean.
                _activeBoxScaleAction = null;
            }
        }

        /// <summary>
        /// Called through the reflected subscription whenever the scale action switches box type.
        /// </summary>
        private void OnBoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType args)
        {
            _currentBoundingBoxType = args;
            RefreshFromSelection();
        }

        /// <summary>
        /// Rebuilds every box from the current selection. It reads InteractiveContext.Current
        /// rather than the stored controller and confirms the body through the scope check. Every
        /// early return clears and disables the fields. The finally block always reformats the
        /// texts and replays drafts.
        /// </summary>
        private void RefreshFromSelection()
        {
            _isUpdatingFromSelection = true;
            try
            {
                var workspaceController = InteractiveContext.Current?.WorkspaceController;
                var entities = workspaceController?.Selection?.SelectedEntities;
                ResetEditScope(GetScopeBody());
                if (workspaceController == null || entities == null || entities.Count == 0)
                {
                    ClearAllFields();
                    SetFieldsEnabled(false);
                    return;
                }

                // 单选模式，直接使用选中的对象
                if (entities.Count != 1)
                {
                    ClearAllFields();
                    SetFieldsEnabled(false);
                    return;
                }

                var body = entities[0] as Body;
                if (body == null)
                {
                    ClearAllFields();
                    SetFieldsEnabled(false);
                    return;
                }

                // Rejects a selection that is not the current scope body, for example when the
                // context, controller or document no longer match the attached ones.
                if (body.Shape is null || body.Shape.ShapeType is not ShapeType.Sketch || body != _editBody)
                {
                    ClearAllFields();
                    SetFieldsEnabled(false);
                    return;
                }

                // Marks every box as having a target, which ClearAllFields reverses.
                foreach (var input in TransformInputs())
                {
                    input.SetCurrentValue(TransformToolbarValueEditBox.HasTargetValuesProperty, true);
                }

                // A read-only scope still shows its values but keeps the boxes disabled.
                SetFieldsEnabled(GetEditableBody() is not null);

                // Size comes from one of three places: a lightweight world box, a bare Shape2D
                // position, or a BRep bounding box as a last resort.
                if (LightweightBoundsHelper.TryGetWorldBox(body, out var worldBox))
                {
                    var bMin = worldBox.CornerMin();
                    var bMax = worldBox.CornerMax();
                    double minX = bMin.X, maxX = bMax.X;
                    double minY = bMin.Y, maxY = bMax.Y;

                    // Centre of the world box; for example, corners (0,0) and (40,20) give the
                    // reference point (20,10).
                    var center = new Pnt((minX + maxX) * 0.5, (minY + maxY) * 0.5, (bMin.Z + bMax.Z) * 0.5);

                    double displayX = MmToDisplayUnit(center.X);
                    double displayY = MmToDisplayUnit(center.Y);

                    RefPointXBox.Value = displayX;
                    RefPointYBox.Value = displayY;

                    _lastRefPointX = displayX;
                    _lastRefPointY = displayY;

                    var rot = body.Rotation;
                    double angle = GetRotationAngle(rot);
                    AngleBox.Value = angle;
                    _lastAngle = angle;

                    double worldWidth = maxX - minX;
                    double worldHeight = maxY - minY;
                    double localWidth = 0, localHeight = 0;
                    bool hasShapeDims = TryGetShapeDimensions(body.Shape, out localWidth, out localHeight);

                    // Under OBB with known shape dimensions, the shape's own size replaces the
                    // world extents. A rotated circle is the exception and keeps world extents.
                    // Example: a 40×20 rectangle at 45° has a world box of about 42.4×42.4 but
                    // shows 40×20 here.
                    if (_currentBoundingBoxType == BoxScaleLiveAction.BoundingBoxType.OBB && hasShapeDims)
                    {
                        if (Math.Abs(angle) < 0.001 || body.Shape is not Core.Shapes.Primitives.Circle)
                        {
                            worldWidth = localWidth;
                            worldHeight = localHeight;
                        }
                    }

                    // The baseline is taken only once per scope, so later refreshes measure scale
                    // against the size first seen.
                    if (_initialWidth <= 0) _initialWidth = worldWidth;
                    if (_initialHeight <= 0) _initialHeight = worldHeight;

                    double displayWidth = MmToDisplayUnit(worldWidth);
                    double displayHeight = MmToDisplayUnit(worldHeight);

                    WidthBox.Value = displayWidth;
                    HeightBox.Value = displayHeight;
                    _lastWidth = displayWidth;
                    _lastHeight = displayHeight;

                    // The 1e-9 floor keeps scale finite when the baseline is zero.
                    double scaleX = worldWidth / Math.Max(_initialWidth, 1e-9);
                    double scaleY = worldHeight / Math.Max(_initialHeight, 1e-9);
                    ScaleXBox.Value = scaleX;
                    ScaleYBox.Value = scaleY;
                    _lastScaleX = scaleX;
                    _lastScaleY = scaleY;

                    RefreshRotationCenter(center);

                }
                else if (body.Shape is Shape2D)
                {
                    var position = body.Position;
                    RefPointXBox.Value = MmToDisplayUnit(position.X);
                    RefPointYBox.Value = MmToDisplayUnit(position.Y);
                    WidthBox.Value = 0;
                    HeightBox.Value = 0;
                    ScaleXBox.Value = 1;
                    ScaleYBox.Value = 1;
                    AngleBox.Value = GetRotationAngle(body.Rotation);
                    _lastRefPointX = RefPointXBox.Value;
                    _lastRefPointY = RefPointYBox.Value;
                    _lastWidth = _lastHeight = 0;
                    _lastScaleX = _lastScaleY = 1;
                    _lastAngle = AngleBox.Value;
                    RefreshRotationCenter(position);
                }
                else
                {
                    // 普通形状处理
                    var brep = body.GetTransformedBRep(false);
                    // The same BRep is passed on, so the centre fallback does not build it a
                    // second time.
                    var center = GetGeometricCenter(body, brep);

                    double displayX = MmToDisplayUnit(center.X);
                    double displayY = MmToDisplayUnit(center.Y);
                    RefPointXBox.Value = displayX;
                    RefPointYBox.Value = displayY;
                    _lastRefPointX = displayX;
                    _lastRefPointY = displayY;

                    var rot = body.Rotation;
                    double angle = GetRotationAngle(rot);
                    AngleBox.Value = angle;
                    _lastAngle = angle;

                    var shape = body.Shape;
                    double currentWidth = 0, currentHeight = 0;

                    if (TryGetShapeDimensions(shape, out currentWidth, out currentHeight))
                    {
                        // === 情况一：形状本身有参数 ===
                        if (_currentBoundingBoxType != BoxScaleLiveAction.BoundingBoxType.OBB)
                        {
                            if (TryGetAABBDimensions(brep, out double visualWidth, out double visualHeight))
                            {
                                currentWidth = visualWidth;
                                currentHeight = visualHeight;
                            }
                        }
                        else
                        {
                            // Under OBB, an unrotated body keeps its parameter size. A rotated one
                            // uses the BRep's oriented box when it can be measured.
                            if (!(Math.Abs(angle) < 0.001))
                            {
                                if (TryGetOBBDimensions(brep, out double obbWidth, out double obbHeight))
                                {
                                    currentWidth = obbWidth;
                                    currentHeight = obbHeight;
                                }
                            }
                        }

                        if (_initialWidth <= 0) _initialWidth = currentWidth;
                        if (_initialHeight <= 0) _initialHeight = currentHeight;

                        double displayWidth = MmToDisplayUnit(currentWidth);
                        double displayHeight = MmToDisplayUnit(currentHeight);
                        WidthBox.Value = displayWidth;
                        HeightBox.Value = displayHeight;
                        _lastWidth = displayWidth;
                        _lastHeight = displayHeight;

                        double scaleX = currentWidth / Math.Max(_initialWidth, 1e-9);
                        double scaleY = currentHeight / Math.Max(_initialHeight, 1e-9);
                        ScaleXBox.Value = scaleX;
                        ScaleYBox.Value = scaleY;
                        _lastScaleX = scaleX;
                        _lastScaleY = scaleY;
                    }
                    else
                    {
                        // === 情况二：无参数 ===
                        bool success = false;

                        // With no size parameters, the box type alone picks the measurement. If
                        // measuring fails, the size and scale boxes and the baseline are not
                        // written.
                        if (_currentBoundingBoxType == BoxScaleLiveAction.BoundingBoxType.OBB)
                        {
                            success = TryGetOBBDimensions(brep, out currentWidth, out currentHeight);
                        }
                        else
                        {
                            success = TryGetAABBDimensions(brep, out currentWidth, out currentHeight);
                        }

                        if (success)
                        {
                            if (_initialWidth <= 0) _initialWidth = currentWidth;
                            if (_initialHeight <= 0) _initialHeight = currentHeight;

                            double displayWidth = MmToDisplayUnit(currentWidth);
                            double displayHeight = MmToDisplayUnit(currentHeight);
                            WidthBox.Value = displayWidth;
                            HeightBox.Value = displayHeight;
                            _lastWidth = displayWidth;
                            _lastHeight = displayHeight;

                            double scaleX = currentWidth / Math.Max(_initialWidth, 1e-9);
                            double scaleY = currentHeight / Math.Max(_initialHeight, 1e-9);
                            ScaleXBox.Value = scaleX;
                            ScaleYBox.Value = scaleY;
                            _lastScaleX = scaleX;
                            _lastScaleY = scaleY;
                        }
                    }

                    RefreshRotationCenter(center);
                }
            }
            finally
            {
                // Each box's text is rebuilt from its Value at its precision in invariant culture
                // and recorded as displayed text. Then drafts are written over it, so pending
                // typing survives. The guard is cleared last, so these writes never become drafts.
                foreach (var input in TransformInputs())
                {
                    _displayTexts[input] = input.Value.ToString("F" + input.Precision, System.Globalization.CultureInfo.InvariantCulture);
                    input.Text = _displayTexts[input];
                }
                foreach (var draft in _inputDrafts)
                {
                    draft.Key.Text = draft.Value;
                }
                _isUpdatingFromSelection = false;
            }
        }

        /// <summary>
        /// 尝试使用形状自身的参数（无视旋转）
        /// </summary>
        private bool TryGetShapeDimensions(Shape shape, out double width, out double height)
        {
            width = 0; height = 0;
            if (shape == null) return false;

            // 处理两个维度都有的形状（如矩形、多边形）
            var type = shape.GetType();
            var dimX = type.GetProperty("DimensionX");
            var dimY = type.GetProperty("DimensionY");

            if (dimX != null && dimY != null)
            {
                width = (double)dimX.GetValue(shape);
                height = (double)dimY.GetValue(shape);
                return true;
            }

            var radiusX = type.GetProperty("RadiusX") ?? type.GetProperty("Radius");
            var radiusY = type.GetProperty("RadiusY") ?? type.GetProperty("Radius");

            if (radiusX != null)
            {
                // 如果形状有半径属性（圆、椭圆）
                double rx = (double)radiusX.GetValue(shape);
                double ry = (radiusY != null) ? (double)radiusY.GetValue(shape) : rx;
                width = rx * 2;
                height = ry * 2;
                return true;
            }
            if (shape is Shape2D shape2D
                && shape is IResizableShape
                && LightweightBoundsHelper.TryGetShapeLocalBounds(shape2D, out double minX, out double minY, out double maxX, out double maxY))
            {
                width = maxX - minX;
                height = maxY - minY;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Width and height are the oriented box's half sizes along its own X and Y axes, doubled.
        /// An empty box or any exception reports failure.
        /// </summary>
        private bool TryGetOBBDimensions(TopoDS_Shape brep, out double width, out double height)
        {
            width = 0; height = 0;
            if (brep == null || brep.IsNull()) return false;

            try
            {
                var xOBB = new Bnd_OBB();
                BRepBndLib.AddOBB(brep, xOBB);

                if (xOBB.IsVoid()) return false;

                width = xOBB.XHSize() * 2;
                height = xOBB.YHSize() * 2;
                return true;
            }
            catch (Exception)
            {
                return false;            }
        }

        /// <summary>
        /// Width and height are the world X and Y extents of the axis-aligned box. Z is read but
        /// not used.
        /// </summary>
        private bool TryGetAABBDimensions(TopoDS_Shape brep, out double width, out double height)
        {
            width = 0; height = 0;
            if (brep == null || brep.IsNull()) return false;

            try
            {

                // 形状复杂（如大位图）导致 BndLib 失败时，回退到基本 Box 膨胀算法
                var xBox = new Bnd_Box();
                try
                {
                    BRepBndLib.AddClose(brep, xBox);
                }
                catch
                {
                    BRepBndLib.Add(brep, xBox);
                }

                if (xBox.IsVoid()) return false;

                double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                xBox.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

                width = xMax - xMin;
                height = yMax - yMin;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns the rotation into a frame at the origin and measures its X direction in the XY
        /// plane with Atan2, in degrees from −180 to 180. Example: an X direction of (0,1) gives
        /// 90. Only turning about Z shows up in the result.
        /// </summary>
        private double GetRotationAngle(Quaternion rotation)
        {
            var axis = rotation.ToAx3(Pnt.Origin);
            var x = axis.XDirection;
            return Math.Atan2(x.Y, x.X) * 180 / Math.PI;
        }

        /// <summary>
        /// Tries the lightweight world centre first. A Shape2D then uses its position. Otherwise
        /// the centre comes from the given or freshly built BRep's bounding box, and the position
        /// is the final fallback.
        /// </summary>
        private Pnt GetGeometricCenter(Body body, TopoDS_Shape brep = null)
        {
            Pnt center = default;
            if (LightweightBoundsHelper.TryGetWorldCenter(body, out center))
            {
                return center;
            }

            if (body?.Shape is Shape2D)
            {
                return body.Position;
            }

            brep ??= body.GetTransformedBRep(false);
            if (brep != null && !brep.IsNull())
            {
                var xBox = new Bnd_Box();
                BRepBndLib.Add(brep, xBox);
                if (!xBox.IsVoid())
                {
                    double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                    xBox.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
                    return new Pnt((xMin + xMax) / 2, (yMin + yMax) / 2, (zMin + zMax) / 2);
                }
            }

            return body.Position;
        }

        /// <summary>
        /// Shows neutral defaults and drops the baseline, so the next body shown takes a fresh one.
        /// The last-value fields keep their old contents.
        /// </summary>
        private void ClearAllFields()
        {
            foreach (var input in TransformInputs())
            {
                input.SetCurrentValue(TransformToolbarValueEditBox.HasTargetValuesProperty, false);
            }
            RefPointXBox.Value = RefPointYBox.Value = 0;
            WidthBox.Value = HeightBox.Value = 0;
            ScaleXBox.Value = ScaleYBox.Value = 1;
            AngleBox.Value = 0;
            RotationCenterXBox.Value = RotationCenterYBox.Value = 0;

            _initialWidth = _initialHeight = 0;
        }

        /// <summary>
        /// The centre-objects button follows its command's CanExecute, separately from the enabled
        /// flag passed in.
        /// </summary>
        private void SetFieldsEnabled(bool enabled)
        {
            RefPointXBox.IsEnabled = enabled;
            RefPointYBox.IsEnabled = enabled;
            WidthBox.IsEnabled = enabled;
            HeightBox.IsEnabled = enabled;
            ScaleXBox.IsEnabled = enabled;
            ScaleYBox.IsEnabled = enabled;
            AngleBox.IsEnabled = enabled;
            RotationCenterXBox.IsEnabled = enabled;
            RotationCenterYBox.IsEnabled = enabled;
            CenterObjectButton.IsEnabled = ((WP.RelayCommand)WorkspaceCommands.CenterObjectsInWorkArea).CanExecute();
        }

        /// <summary>
        /// Only stored here. ApplyValueChange reads it at the moment a width, height or scale
        /// change is applied.
        /// </summary>
        private void LockAspectRatioCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            _isLockAspectRatio = LockAspectRatioCheckBox.IsChecked == true;
        }
   
        #region Drag and Floating
        
        /// <summary>
        /// Drag state. The start point is local to the control, while the start screen position and
        /// toolbar size are taken in DIPs at press time and reused for preview and float placement.
        /// </summary>
        private bool _isDragging;
        private Point _dragStartPoint;
        private FloatingToolbarWindow _floatingWindow;
        private bool _isFloating = false;
        private const double DockThreshold = 60; // 停靠区域阈值
        private ToolbarDragPreviewWindow _dragPreviewWindow;
        private double _toolbarWidth;
        private double _toolbarHeight;
        private Point _dragStartScreenPos;
        
        #region Drag and Floating
        
        /// <summary>
        /// Captures the mouse so moves and release are still seen outside the grip. When floating,
        /// the size comes from the floating window, since this control is collapsed then.
        /// </summary>
        private void DragGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            
            _isDragging = true;
            _dragStartPoint = e.GetPosition(this);
            
            // 保存拖动开始时的屏幕位置和工具栏尺寸（WPF 逻辑坐标）
            _dragStartScreenPos = DpiHelper.PointToScreenDip(this, _dragStartPoint);
            if (_isFloating && _floatingWindow != null)
            {
                _toolbarWidth = _floatingWindow.ActualWidth;
                _toolbarHeight = _floatingWindow.ActualHeight;
            }
            else
            {
                _toolbarWidth = this.ActualWidth;
                _toolbarHeight = this.ActualHeight;
            }
            
            DragGrip.CaptureMouse();
            e.Handled = true;
        }
        
        private void DragGrip_MouseMove(object sender, MouseEventArgs e)
        {
            // Leaving the button up without a matching up event, such as after focus loss, cancels
            // the drag instead of leaving it stuck.
            if (!_isDragging || e.LeftButton != MouseButtonState.Pressed)
            {
                if (_isDragging && e.LeftButton != MouseButtonState.Pressed)
                {
                    CancelDrag();
                }
                return;
            }
            
            var currentPoint = e.GetPosition(this);
            var delta = currentPoint - _dragStartPoint;
            
            // 启动预览窗口
            if (_dragPreviewWindow == null && (Math.Abs(delta.X) > 10 || Math.Abs(delta.Y) > 10))
            {
                StartDragPreview();
            }
            
            if (_dragPreviewWindow != null)
            {
                // WPF DIP 屏幕坐标
                var screenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
                UpdateDragPreview(screenPos);
            }
        }
        
        private void DragGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;
            
            // WPF DIP 屏幕坐标
            var screenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
            FinishDrag(screenPos);
            e.Handled = true;
        }
        
        /// <summary>
        /// 启动拖动预览
        /// </summary>
        private void StartDragPreview()
        {
            // The preview is owned by the main window and first centred on the press point at the
            // toolbar's size.
            _dragPreviewWindow = new ToolbarDragPreviewWindow
            {
                Owner = MainWindow.Current
            };
            
            _dragPreviewWindow.SetSize(_toolbarWidth, _toolbarHeight);
            _dragPreviewWindow.SetMode(ToolbarDragPreviewWindow.PreviewMode.FreeDrag);
            _dragPreviewWindow.SetPosition(
                _dragStartScreenPos.X - _toolbarWidth / 2,
                _dragStartScreenPos.Y - _toolbarHeight / 2);
            _dragPreviewWindow.Show();
        }
        
        /// <summary>
        /// 更新拖动预览（优化：直接使用屏幕坐标和屏幕矩形）
        /// </summary>
        private void UpdateDragPreview(System.Windows.Point screenPos)
        {
            // For the None and Bottom dock positions, the main window is asked for a horizontal
            // dock rectangle, and a non-empty one switches the preview to dock mode. Anything else
            // returns to free drag, centred on the cursor.
            if (_dragPreviewWindow == null) return;
            
            var mainWindow = MainWindow.Current;
            
            var dockPos = mainWindow?.GetDockPosition(screenPos)
                          ?? MainWindow.ToolbarDockPosition.None;
            
            // 上下停靠
            if (dockPos == MainWindow.ToolbarDockPosition.None
                || dockPos == MainWindow.ToolbarDockPosition.Bottom)
            {
                var previewRect = mainWindow?.GetHorizontalDockPreviewRectWithSize(
                    screenPos, _toolbarWidth, _toolbarHeight, dockPos, this);
                
                if (previewRect.HasValue && previewRect != System.Windows.Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(previewRect.Value);
                    return;
                }
            }
            
            // 其他情况：重置预览窗口为自由拖动模式
            _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
            _dragPreviewWindow.SetPosition(
                screenPos.X - _toolbarWidth / 2,
                screenPos.Y - _toolbarHeight / 2);
        }
        
        /// <summary>
        /// 完成拖动（优化：直接使用屏幕坐标）
        /// </summary>
        private void FinishDrag(System.Windows.Point screenPos)
        {
            // Without a preview (the move stayed under the threshold), only capture is released.
            _isDragging = false;
            DragGrip.ReleaseMouseCapture();
            
            if (_dragPreviewWindow != null)
            {
                bool isInDockArea = IsInDockArea(screenPos);
                bool isDockMode = _dragPreviewWindow.CurrentMode == ToolbarDragPreviewWindow.PreviewMode.DockPreview;
                
                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;
                
                // Docking needs both a dock-area position and a preview in dock mode. A dock-area
                // position with a free-drag preview changes nothing.
                if (isInDockArea && isDockMode)
                {
                    // 停靠：浮动窗口停靠时设置 Visibility，主窗口重排
                    if (_isFloating)
                        StopFloatingAtPosition(screenPos);                    else
                    {
                        var mainWindow = MainWindow.Current;
                        mainWindow?.DockToolbarAtPosition(this, screenPos);
                        mainWindow?.UpdateToolbarRowsVisibility();
                    }
                }
                else if (!isInDockArea)
                {
                    // 浮动
                    if (!_isFloating)
                    {
                        StartFloatingAtPosition(screenPos);
                    }
                    else if (_floatingWindow != null)
                    {
                        // 已浮动，更新位置
                        _floatingWindow.Left = screenPos.X - _toolbarWidth / 2;
                        _floatingWindow.Top = screenPos.Y - _toolbarHeight / 2;
                    }
                }
            }
        }
        
        /// <summary>
        /// Losing capture mid-drag cancels it. CancelDrag clears _isDragging before releasing
        /// capture, so the LostMouseCapture it raises does not cancel again.
        /// </summary>
        private void DragGrip_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                CancelDrag();
            }
        }
        
        private void CancelDrag()
        {
            _isDragging = false;
            DragGrip.ReleaseMouseCapture();
            if (_dragPreviewWindow != null)
            {
                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;
            }
        }
        
        /// <summary>
        /// Only the None and Bottom positions reported by the main window count as a dock area
        /// here.
        /// </summary>
        private bool IsInDockArea(System.Windows.Point screenPos)
        {
            var mainWindow = MainWindow.Current;
            if (mainWindow == null) return false;
            
            // 使用屏幕坐标判断停靠区域
            var dockPos = mainWindow.GetDockPosition(screenPos);
            return dockPos == MainWindow.ToolbarDockPosition.None 
                || dockPos == MainWindow.ToolbarDockPosition.Bottom;
        }
        
        /// <summary>
        /// 在指定屏幕位置开始浮动（优化：接受屏幕坐标）
        /// </summary>
        private void StartFloatingAtPosition(System.Windows.Point screenPos)
        {
            // Moves ToolbarContent out of its panel into a new floating window centred on the drop
            // point, then collapses this control so the main window can rearrange its toolbar
            // rows.
            if (_isFloating) return;
            
            _isFloating = true;
            _floatingWindow = new FloatingToolbarWindow
            {
                Title = Strings.WTitle_TransformToolbar,
                Owner = MainWindow.Current,
                Left = screenPos.X - _toolbarWidth / 2,
                Top = screenPos.Y - _toolbarHeight / 2
            };
            
            var content = ToolbarContent;
            if (content.Parent is Panel parent)
                parent.Children.Remove(content);            _floatingWindow.SetContent(content);
            _floatingWindow.Closed += FloatingWindow_Closed;
            _floatingWindow.RequestDock += FloatingWindow_RequestDock;
            this.Visibility = Visibility.Collapsed;
            MainWindow.Current?.UpdateToolbarRowsVisibility();
            _floatingWindow.Show();
        }
        
        /// <summary>
        /// 浮动窗口请求停靠
        /// </summary>
        private void FloatingWindow_RequestDock(object sender, DockRequestEventArgs e)
        {
            // An automatic dock stops floating and lets the main window place the toolbar, using
            // the current width or, if that is zero, the width taken at drag start.
            if (e.IsAutoDock)
            {
                var width = this.ActualWidth > 0 ? this.ActualWidth : _toolbarWidth;
                StopFloating();
                MainWindow.Current?.DockToolbarAuto(this, width);
            }
            else if (_floatingWindow != null)
            {
                StopFloatingAtPosition(e.DockPosition);
            }
            else
            {
                StopFloating();
            }
        }

        /// <summary>
        /// 在指定屏幕位置停止浮动并停靠（优化：接受屏幕坐标）
        /// </summary>
        private void StopFloatingAtPosition(System.Windows.Point screenPos)
        {
            // Puts the content back into the grip's parent panel if it is not there, and unhooks
            // the window before closing it so FloatingWindow_Closed does not run. It then shows
            // the control and docks it at the drop point.
            if (!_isFloating || _floatingWindow == null) return;

            _isFloating = false;

            if (_floatingWindow.GetContent() is StackPanel content)
            {
                if (DragGrip.Parent is Panel parent && !parent.Children.Contains(content))
                    parent.Children.Add(content);
            }

            _floatingWindow.Closed -= FloatingWindow_Closed;
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
            _floatingWindow.Close();
            _floatingWindow = null;

            // 恢复 Visibility，停靠回主窗口
            this.Visibility = Visibility.Visible;
            MainWindow.Current?.DockToolbarAtPosition(this, screenPos);
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        /// 重置工具栏到初始停靠状态（必要时先停止浮动）
        /// </summary>
        public void Reset()
        {
            // A public entry point: stops floating if needed, makes the toolbar visible and sets
            // it horizontal.
            if (_isFloating)
                StopFloating();

            this.Visibility = Visibility.Visible;

            MainWindow.SetToolbarOrientation(this, Orientation.Horizontal);
        }

        /// <summary>
        /// 停止浮动
        /// </summary>
        private void StopFloating()
        {
            // Same return of content and unhooking as StopFloatingAtPosition, but without placing
            // the toolbar at a position.
            if (!_isFloating || _floatingWindow == null) return;

            _isFloating = false;

            if (_floatingWindow.GetContent() is StackPanel content)
            {
                if (DragGrip.Parent is Panel parent && !parent.Children.Contains(content))
                    parent.Children.Add(content);
            }

            _floatingWindow.Closed -= FloatingWindow_Closed;
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
            _floatingWindow.Close();
            _floatingWindow = null;

            this.Visibility = Visibility.Visible;
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        /// Runs only when the user closes the floating window, since programmatic closes unhook
        /// first. The content goes back into the panel, but this control stays collapsed.
        /// </summary>
        private void FloatingWindow_Closed(object sender, EventArgs e)
        {
            if (_isFloating)
            {
                _isFloating = false;

                if (_floatingWindow?.GetContent() is StackPanel content)
                {
                    if (DragGrip.Parent is Panel parent && !parent.Children.Contains(content))
                        parent.Children.Add(content);
                }

                _floatingWindow = null;

                this.Visibility = Visibility.Collapsed;
                MainWindow.Current?.UpdateToolbarRowsVisibility();
            }
        }

        #endregion
        #endregion
    }
}
