using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public partial class MainWindowDimensionToolbar : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts with the millimetre label so the unit text is filled before any workspace is
        /// known; _UpdateUnitString replaces it once a workspace is subscribed.
        /// </summary>
        private string _UnitString = Tr.T("Common_Millimeter");

        /// <summary>
        /// Bound from the XAML through DataContext = this. The setter raises PropertyChanged only
        /// when the text really differs, so repeated _UpdateUnitString calls for the same unit
        /// cause no rebinding.
        /// </summary>
        public string UnitString
        {
            get => _UnitString;
            set
            {
                if (_UnitString != value)
                {
                    _UnitString = value;
                    OnPropertyChanged(nameof(UnitString));
                }
            }
        }

        /// <summary>
        /// Implements INotifyPropertyChanged for the bindings; UnitString is the only property that
        /// raises it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Holds the Tag of the checked Move anchor radio button. Every anchor calculation only
        /// looks for the substrings "Left", "Right", "Top" and "Bottom", so "MiddleCenter" or any
        /// other text means the centre on both axes.
        /// </summary>
        private string _CurrentAnchorTag = "MiddleCenter";
        private Trsf _CurrentTransformation = Trsf.Identity;
        private string _CurrentRotateAnchorTag = "MiddleCenter";
        private string _CurrentSkewAnchorTag = "MiddleCenter";
        private string _CurrentScaleAnchorTag = "MiddleCenter";
        /// <summary>
        /// World-space axis-aligned box around all selected bodies, rebuilt by _UpdateState and by
        /// _UpdateRotateAnchorPoint. The move, skew, scale and mirror anchor updaters and the
        /// default skew and mirror centres all read it. A void box means there is nothing to
        /// measure, and the anchors then fall back to the origin.
        /// </summary>
        private Bnd_Box _CurrentSelectionBounds = null;
        private Pnt _CurrentAnchorPoint = Pnt.Origin;
        /// <summary>
        /// Bodies whose PropertyChanged this control is attached to; kept so the handlers can be
        /// detached later even after the selection itself has changed.
        /// </summary>
        private readonly List<InteractiveEntity> _SubscribedEntities = new();
        private Body _CurrentBody = null;
        private Pnt _CurrentRotateAnchorPoint = Pnt.Origin;
        private Pnt _CurrentSkewAnchorPoint = Pnt.Origin;
        private Pnt _CurrentScaleAnchorPoint = Pnt.Origin;
        /// <summary>
        /// Width and height of the selection in millimetres, captured by _UpdateState. The scale
        /// edit handlers derive every ratio against these two values, so they must stay in
        /// millimetres and never in display units.
        /// </summary>
        private double _ScaleOriginalWidth = 0.0;
        private double _ScaleOriginalHeight = 0.0;
        /// <summary>
        /// Re-entrancy guard for the scale panel: while true, the four scale ValueChanged handlers
        /// return at once, so writing one box from code does not start a chain of recalculations
        /// through the others.
        /// </summary>
        private bool _IsScaleUpdating = false;
        /// <summary>
        /// Background-priority _UpdateState queued by a selection change. It is aborted when a
        /// newer selection change arrives or when the control unloads, so a burst of selection
        /// events leads to a single refresh.
        /// </summary>
        private DispatcherOperation _PendingSelectionStateUpdate = null;
        /// <summary>
        /// Copy of the live box action's BoxType. In _UpdateState it decides whether the scale
        /// panel shows axis-aligned or oriented sizes; it stays OBB until
        /// _SubscribeToBoxScaleAction reads the real value.
        /// </summary>
        private BoxScaleLiveAction.BoundingBoxType _currentBoundingBoxType = BoxScaleLiveAction.BoundingBoxType.OBB;
        /// <summary>
        /// The BoxScaleLiveAction currently hooked through reflection, kept as object and compared
        /// by reference so the same action is never subscribed twice.
        /// </summary>
        private object _activeBoxScaleAction;
        /// <summary>
        /// Workspace whose PropertyChanged is hooked, kept so the handler can be removed from the
        /// old workspace when the context switches to another one or the control unloads.
        /// </summary>
        private Workspace _SubscribedWorkspace;
        private Pnt _CurrentMirrorAnchorPoint = Pnt.Origin;
        private string _CurrentMirrorAnchorTag = "MiddleCenter";
        /// <summary>
        /// Guard that stops the two mirror ratio handlers from re-entering each other while one
        /// copies its value into the other box.
        /// </summary>
        private bool _IsMirrorRatioUpdating = false;

        /// <summary>
        /// Sets DataContext to the control itself so XAML bindings such as UnitString resolve here.
        /// All external subscriptions are made in Loaded and undone in Unloaded, so a control that
        /// is unloaded and loaded again resubscribes cleanly.
        /// </summary>
        public MainWindowDimensionToolbar()
        {
            InitializeComponent();
            DataContext = this;

            Loaded += _OnLoaded;
            Unloaded += _OnUnloaded;
        }

        #region Events & Subscription
        /// <summary>
        /// Hooks everything only when a selection manager exists; otherwise nothing is subscribed
        /// and _UpdateState does not run. The order matters: body and workspace subscriptions and
        /// the box-type fetch come before _UpdateState, which reads the state they set up.
        /// </summary>
        private void _OnLoaded(object sender, RoutedEventArgs e)
        {
            if (InteractiveContext.Current?.WorkspaceController?.Selection != null)
            {
                InteractiveContext.Current.WorkspaceController.Selection.SelectionChanged += _OnSelectionChanged;
                _SubscribeToSelectedEntities();

                InteractiveContext.Current.PropertyChanged += _OnContextPropertyChanged;
                InteractiveContext.Current.WorkspaceController.PropertyChanged += _OnWorkspaceControllerPropertyChanged;

                _UpdateWorkspaceSubscription();
                _SubscribeToBoxScaleAction();

                _UpdateState();
                
                // Attach to ValueEditBox changes for the Scale and Mirror panels
                var dpd = DependencyPropertyDescriptor.FromProperty(TELVIBEX.Presentation.ValueEditBox.ValueProperty, typeof(TELVIBEX.Presentation.ValueEditBox));
                // Handlers added through a DependencyPropertyDescriptor stay attached until
                // removed with the same element and delegate, which _OnUnloaded does for all six
                // boxes.
                dpd.AddValueChanged(ScaleLength, ScaleLength_ValueChanged);
                dpd.AddValueChanged(ScaleWidth, ScaleWidth_ValueChanged);
                dpd.AddValueChanged(ScaleRatioX, ScaleRatioX_ValueChanged);
                dpd.AddValueChanged(ScaleRatioY, ScaleRatioY_ValueChanged);
                dpd.AddValueChanged(MirrorRatioX, MirrorRatioX_ValueChanged);
                dpd.AddValueChanged(MirrorRatioY, MirrorRatioY_ValueChanged);
            }
        }

        private void _OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The queued selection refresh is aborted first so it cannot run against a control
            // that has already been unloaded.
            _PendingSelectionStateUpdate?.Abort();
            _PendingSelectionStateUpdate = null;
            
            // Remove Scale and Mirror panel event handlers
            var dpd = DependencyPropertyDescriptor.FromProperty(TELVIBEX.Presentation.ValueEditBox.ValueProperty, typeof(TELVIBEX.Presentation.ValueEditBox));
            // Removes exactly the six value-change hooks that _OnLoaded added, pairing each edit
            // box with the same handler.
            dpd.RemoveValueChanged(ScaleLength, ScaleLength_ValueChanged);
            dpd.RemoveValueChanged(ScaleWidth, ScaleWidth_ValueChanged);
            dpd.RemoveValueChanged(ScaleRatioX, ScaleRatioX_ValueChanged);
            dpd.RemoveValueChanged(ScaleRatioY, ScaleRatioY_ValueChanged);
            dpd.RemoveValueChanged(MirrorRatioX, MirrorRatioX_ValueChanged);
            dpd.RemoveValueChanged(MirrorRatioY, MirrorRatioY_ValueChanged);
            
            // Detaches from the box scale action before the context checks, since that
            // subscription does not depend on the context still existing.
            _UnsubscribeFromBoxScaleAction();
            // The remaining context, controller, workspace, selection and body subscriptions are
            // only removed when a context is still present.
            if (InteractiveContext.Current != null)
            {
                InteractiveContext.Current.PropertyChanged -= _OnContextPropertyChanged;
                if (InteractiveContext.Current.WorkspaceController != null)
                {
                    InteractiveContext.Current.WorkspaceController.PropertyChanged -= _OnWorkspaceControllerPropertyChanged;
                }
                if (_SubscribedWorkspace != null)
                {
                    _SubscribedWorkspace.PropertyChanged -= _OnWorkspacePropertyChanged;
                    _SubscribedWorkspace = null;
                }
                if (InteractiveContext.Current.WorkspaceController?.Selection != null)
                    InteractiveContext.Current.WorkspaceController.Selection.SelectionChanged -= _OnSelectionChanged;
                _UnsubscribeFromSelectedEntities();
            }
        }

        /// <summary>
        /// A workspace switch needs both a new workspace subscription and a full refresh. A change
        /// of "UnitSystem" only changes the unit label, because the numeric conversion follows the
        /// workspace's RulerUnit instead.
        /// </summary>
        private void _OnContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InteractiveContext.Workspace))
            {
                _UpdateWorkspaceSubscription();
                _UpdateState();
            }
            else if (e.PropertyName == "UnitSystem")
            {
                _UpdateUnitString();
            }
        }

        /// <summary>
        /// Compares by reference so a notification about the same workspace never adds the handler
        /// twice. The unit label is refreshed only when the workspace really changes, including a
        /// change to or from none.
        /// </summary>
        private void _UpdateWorkspaceSubscription()
        {
            var newWorkspace = InteractiveContext.Current?.Workspace;
            if (!ReferenceEquals(_SubscribedWorkspace, newWorkspace))
            {
                if (_SubscribedWorkspace != null)
                    _SubscribedWorkspace.PropertyChanged -= _OnWorkspacePropertyChanged;

                _SubscribedWorkspace = newWorkspace;

                if (_SubscribedWorkspace != null)
                    _SubscribedWorkspace.PropertyChanged += _OnWorkspacePropertyChanged;

                _UpdateUnitString();
            }
        }

        /// <summary>
        /// Only RulerUnit matters here: the label changes, and _UpdateState rewrites the numeric
        /// fields through _ToDisplayUnits in the new unit.
        /// </summary>
        private void _OnWorkspacePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Workspace.RulerUnit))
            {
                _UpdateUnitString();
                _UpdateState();
            }
        }

        /// <summary>
        /// Millimetre and inch get their own localized labels. Any other ruler unit shows its enum
        /// name, and no workspace at all falls back to the millimetre label.
        /// </summary>
        private void _UpdateUnitString()
        {
            var workspace = InteractiveContext.Current?.Workspace;
            if (workspace != null)
            {
                if (workspace.RulerUnit == Workspace.RulerUnits.mm)
                {
                    UnitString = Tr.T("Common_Millimeter");
                }
                else if (workspace.RulerUnit == Workspace.RulerUnits.inch)
                {
                    UnitString = Tr.T("Common_Inch");
                }
                else
                {
                    // The numbers themselves are converted only for inch in _ToDisplayUnits, so
                    // for any other ruler unit the boxes keep showing millimetre values next to
                    // this label.
                    UnitString = workspace.RulerUnit.ToString();
                }
            }
            else
            {
                UnitString = Tr.T("Common_Millimeter");
            }
        }

        /// <summary>
        /// Detaches from the previous bodies first, so calling it repeatedly never doubles a
        /// handler. Only Body entities are watched, because only their Position, Rotation and Shape
        /// changes are acted upon.
        /// </summary>
        private void _SubscribeToSelectedEntities()
        {
            _UnsubscribeFromSelectedEntities();

            var selected = InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities;
            if (selected != null)
            {
                foreach (var entity in selected)
                {
                    if (entity is Body body)
                    {
                        body.PropertyChanged += _OnEntityPropertyChanged;
                        _SubscribedEntities.Add(body);
                    }
                }
            }
        }

        private void _UnsubscribeFromSelectedEntities()
        {
            foreach (var entity in _SubscribedEntities)
            {
                entity.PropertyChanged -= _OnEntityPropertyChanged;
            }
            _SubscribedEntities.Clear();
        }

        /// <summary>
        /// Reacts only to position, rotation and shape changes. The refresh is posted to the
        /// dispatcher instead of run inline, so it happens after the body has finished its current
        /// change.
        /// </summary>
        private void _OnEntityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Body.Position) || 
                e.PropertyName == nameof(Body.Rotation) || 
                e.PropertyName == nameof(Body.Shape))
            {
                Dispatcher.BeginInvoke(() =>
                {
                    // Rechecks at dispatch time that the sender is still selected, so a body
                    // deselected in the meantime does not trigger a refresh of the new selection.
                    if (InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities.Contains(sender as InteractiveEntity) == true)
                    {
                        _UpdateState();
                    }
                });
            }
        }

        /// <summary>
        /// Resubscribes to the new bodies at once, but defers both the state refresh and the
        /// box-scale subscription to the dispatcher. Background priority runs before ContextIdle,
        /// so the refresh happens first. The box type read afterwards only updates
        /// _currentBoundingBoxType, which the next _UpdateState then uses.
        /// </summary>
        private void _OnSelectionChanged(SelectionManager selectionManager)
        {
            _SubscribeToSelectedEntities();

            // A refresh still pending from an earlier selection change is dropped, so only the
            // latest selection is measured.
            _PendingSelectionStateUpdate?.Abort();
            _PendingSelectionStateUpdate = Dispatcher.BeginInvoke(
                () =>
                {
                    // Clears the field before refreshing so a selection change raised during the
                    // refresh does not try to abort the operation that is already running.
                    _PendingSelectionStateUpdate = null;
                    _UpdateState();
                },
                System.Windows.Threading.DispatcherPriority.Background);

            // Subscribe to the BoxScaleLiveAction after selection change to get current box type
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _SubscribeToBoxScaleAction();
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        #endregion

        #region State Update
        /// <summary>
        /// Central refresh. When transforming is not allowed, it clears the bounds and disables
        /// every panel. Otherwise it enables the panels only if every selected entity is a
        /// line-shaped Body, rebuilds the world bounds, and, unless the user is typing in a move,
        /// rotate or skew box, recomputes the anchors and reloads the scale panel sizes with ratios
        /// reset to 1.
        /// </summary>
        private void _UpdateState()
        {
            var workspaceController = InteractiveContext.Current?.WorkspaceController;
            var selected = workspaceController?.Selection?.SelectedEntities;
            if (!_CanTransformCurrentSelection(workspaceController) || selected == null)
            {
                // An empty box, not null, so the anchor updaters see a void box and fall back to
                // the origin.
                _CurrentSelectionBounds = new Bnd_Box();
                // In relative mode the offsets the user typed are kept; only absolute coordinates
                // are reset to zero.
                if (RelativeCheck.IsChecked == false)
                {
                    ValX.Value = 0.0;
                    ValY.Value = 0.0;
                }
                MovePanel.IsEnabled = false;
                if (RotatePanel != null) RotatePanel.IsEnabled = false;
                if (SkewPanel != null) SkewPanel.IsEnabled = false;
                if (MirrorPanel != null) MirrorPanel.IsEnabled = false;
                if (ScalePanel != null) ScalePanel.IsEnabled = false;
                return;
            }

            // Enable panels only when every selected entity is a Body of shape type A_Line
            bool isValidForMove = true;
            // The first entity that is not a Body with a line shape turns the flag off and stops
            // the loop. With an empty selection the loop does not run and the flag stays true.
            foreach (var entity in selected)
            {
                var body = entity as Body;
                if (body == null || body.Shape == null || body.Shape.ShapeType != ShapeType.Line)         
                {
                    isValidForMove = false;
                    break;
                }
            }

            MovePanel.IsEnabled = isValidForMove;
            if (RotatePanel != null) RotatePanel.IsEnabled = isValidForMove;
            if (SkewPanel != null) SkewPanel.IsEnabled = isValidForMove;
            if (MirrorPanel != null) MirrorPanel.IsEnabled = isValidForMove;
            if (ScalePanel != null) ScalePanel.IsEnabled = isValidForMove;

            // A fresh box on each call keeps bounds from accumulating across updates; only Body
            // entities add to it, through _AddBodyWorldBounds.
            _CurrentSelectionBounds = new Bnd_Box();
            _CurrentTransformation = Trsf.Identity;
            _CurrentBody = null;
            foreach (var entity in selected)
            {
                if (entity is Body body)
                {
                    _AddBodyWorldBounds(body, _CurrentSelectionBounds);
                }
            }

            // Do not overwrite user input while they are typing in the X/Y boxes.
            if (ValX.IsKeyboardFocusWithin || 
                ValY.IsKeyboardFocusWithin || 
                RotAngle.IsKeyboardFocusWithin || 
                RotCenterX.IsKeyboardFocusWithin || 
                RotCenterY.IsKeyboardFocusWithin ||
                SkewHorX.IsKeyboardFocusWithin || 
                SkewVerY.IsKeyboardFocusWithin)
            {
                // Returning here keeps the typed text intact, while the panel enabled state and
                // _CurrentSelectionBounds have already been refreshed, so an apply still measures
                // the current selection. The scale and mirror boxes are not in this focus check.
                return;
            }

            // The anchor updaters read _CurrentSelectionBounds built above;
            // _UpdateRotateAnchorPoint rebuilds that box once more from the selection before using
            // it.
            _UpdateAnchorPoint();
            _UpdateRotateAnchorPoint();
            _UpdateSkewAnchorPoint();
            _UpdateScaleAnchorPoint();

            // ScalePanel: Update Length and Width from selected entity and box type
            // Never restore original values - only update ratio to 1.0 and dimensions based on box type
            if (!_IsScaleUpdating)
            {
                // Width and height here are world millimetres. Only a single selected Body gets
                // shape-aware sizes; a selection of several entities goes straight to the combined
                // bounds below.
                double width = 0.0, height = 0.0;
                bool hasDimensions = false;

                // First, try to get dimensions from the selected entity directly
                var entities = InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities;
                // Indexes the selection directly, so this branch relies on SelectedEntities
                // supporting Count and an indexer.
                if (entities != null && entities.Count == 1)
                {
                    if (entities[0] is Body body)
                    {
                        // Try to get shape-based dimensions first (for geometric entities)
                        if (_TryGetShapeDimensions(body.Shape, out double shapeWidth, out double shapeHeight))
                        {
                            // Apply box type logic to shape dimensions:
                            // - AABB mode: use current axis-aligned bounding box dimensions (handles rotation)
                            // - OBB mode: use shape's nominal dimensions for zero-angle objects
                            //              use rotated bounding box dimensions for rotated objects
                            if (_currentBoundingBoxType == BoxScaleLiveAction.BoundingBoxType.AABB)
                            {
                                // AABB mode: use axis-aligned bounding box dimensions directly (handles rotation)
                                double aabbWidth, aabbHeight;
                                // In AABB mode a rotated shape reports the size of its world
                                // axis-aligned box, so a 40 by 10 rectangle turned by 90° shows 10
                                // by 40.
                                if (_TryGetAABBDimensions(body, out aabbWidth, out aabbHeight))
                                {
                                    width = aabbWidth;
                                    height = aabbHeight;
                                }
                                else
                                {
                                    // Fallback to shape dimensions
                                    width = shapeWidth;
                                    height = shapeHeight;
                                }
                            }
                            else // OBB mode
                            {
                                var rotation = body.Rotation;
                                // _GetRotationAngle gives degrees, and anything within 0.001° of
                                // zero counts as unrotated; for example a body turned by 30° about
                                // Z gives 30 and takes the rotated branch.
                                double rotationAngle = Math.Abs(_GetRotationAngle(rotation));
                                bool isZeroAngle = rotationAngle <= 0.001;

                                if (isZeroAngle)
                                {
                                    // Zero angle: use shape's nominal dimensions (nominal position)
                                    width = shapeWidth;
                                    height = shapeHeight;
                                }
                                else
                                {
                                    // Rotated: use rotated bounding box dimensions
                                    double obbWidth, obbHeight;
                                    if (_TryGetOBBDimensions(body, out obbWidth, out obbHeight))
                                    {
                                        width = obbWidth;
                                        height = obbHeight;
                                    }
                                    else
                                    {
                                        // Fallback to shape dimensions
                                        width = shapeWidth;
                                        height = shapeHeight;
                                    }
                                }
                            }
                            // Set after any of the branches above, because each of them ends with
                            // usable sizes, either measured or the shape's nominal values.
                            hasDimensions = true;
                        }
                        else
                        {
                            // If no shape dimensions, use bounding box
                            // For OBB mode with no shape dimensions, use the current OBB dimensions
                            if (_currentBoundingBoxType == BoxScaleLiveAction.BoundingBoxType.OBB)
                            {
                                // Without DimensionX/DimensionY or a radius property, the size
                                // comes straight from the body's oriented or axis-aligned box, and
                                // a failed measurement leaves hasDimensions false so the combined
                                // bounds below are used.
                                hasDimensions = _TryGetOBBDimensions(body, out width, out height);
                            }
                            else
                            {
                                hasDimensions = _TryGetAABBDimensions(body, out width, out height);
                            }
                        }
                    }
                }

                // Fallback to _CurrentSelectionBounds if no dimensions from entity
                if (!hasDimensions && _CurrentSelectionBounds != null && !_CurrentSelectionBounds.IsVoid())
                {
                    double minX = 0.0, minY = 0.0, minZ = 0.0, maxX = 0.0, maxY = 0.0, maxZ = 0.0;
                    _CurrentSelectionBounds.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
                    width = Math.Max(maxX - minX, 1e-9);
                    height = Math.Max(maxY - minY, 1e-9);
                    hasDimensions = true;
                }

                // Update Length and Width from selected entity AABB/OBB and box type
                // Always update based on current box type, never restore original values
                if (hasDimensions)
                {
                    // Stores the millimetre sizes and writes the boxes with the guard raised, so
                    // the value-change handlers do not recompute ratios from half-updated boxes.
                    // For example, 50.8 mm is shown as 2 in inch mode.
                    _ScaleOriginalWidth = width;
                    _ScaleOriginalHeight = height;
                    _IsScaleUpdating = true;
                    ScaleLength.Value = _ToDisplayUnits(_ScaleOriginalWidth);
                    ScaleWidth.Value = _ToDisplayUnits(_ScaleOriginalHeight);
                    // Always set ratio to 1.0 when selection changes
                    ScaleRatioX.Value = 1.0;
                    ScaleRatioY.Value = 1.0;
                    _IsScaleUpdating = false;
                }
            }
        }

        /// <summary>
        /// Static check shared by _UpdateState and every _Do method. It fails when there is no
        /// controller, when any tool is active, or when the user lacks EditDrawing permission;
        /// otherwise the controller's SelectionCommandState must report both CanAlign and
        /// AllSketchBodies.
        /// </summary>
        private static bool _CanTransformCurrentSelection(TELVIBEX.Interaction.WorkspaceController workspaceController)
        {
            if (workspaceController == null ||
                workspaceController.CurrentTool != null ||
                !UserAccessRuntime.HasPermission(UserPermission.EditDrawing))
            {
                return false;
            }

            var state = workspaceController.SelectionCommandState;
            return state.CanAlign && state.AllSketchBodies;
        }
        #endregion

        #region Move Panel
        /// <summary>
        /// Rewrites ValX/ValY so the boxes switch between absolute anchor coordinates and the
        /// relative offset form for the same anchor.
        /// </summary>
        private void RelativeCheck_Changed(object sender, RoutedEventArgs e)
        {
            _UpdateAnchorPoint();
        }

        /// <summary>
        /// Only the button becoming checked matters. A missing or non-string Tag falls back to
        /// "MiddleCenter", and _UpdateAnchorPoint copes with bounds that are still null or void.
        /// </summary>
        private void Anchor_Checked(object sender, RoutedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb != null && rb.IsChecked == true)
            {
                _CurrentAnchorTag = rb.Tag as string ?? "MiddleCenter";
                _UpdateAnchorPoint();
            }
        }

        /// <summary>
        /// 将毫米值转换为当前显示单位（mm 或 inch）。
        /// </summary>
        /// <param name="mmValue">毫米值</param>
        /// <returns>转换后的显示值</returns>
        private double _ToDisplayUnits(double mmValue)
        {
            var workspace = InteractiveContext.Current?.Workspace;
            // Only inch divides by 25.4; every other ruler unit, and a missing workspace, leaves
            // the value in millimetres. For example, 50.8 mm becomes 2.
            if (workspace != null && workspace.RulerUnit == Workspace.RulerUnits.inch)
            {
                return mmValue / 25.4;
            }
            return mmValue;
        }

        /// <summary>
        /// 将当前显示单位的值转换为毫米值（内部计算使用 mm）。
        /// </summary>
        /// <param name="displayValue">显示单位的值</param>
        /// <returns>毫米值</returns>
        private double _FromDisplayUnits(double displayValue)
        {
            var workspace = InteractiveContext.Current?.Workspace;
            // Inverse of _ToDisplayUnits for the same unit test: 2 typed in inch mode becomes 50.8
            // mm, and every other unit passes through unchanged.
            if (workspace != null && workspace.RulerUnit == Workspace.RulerUnits.inch)
            {
                return displayValue * 25.4;
            }
            return displayValue;
        }

        /// <summary>
        /// Places the Move anchor on _CurrentSelectionBounds according to the tag, with Z always at
        /// the box middle. Absolute mode shows the anchor coordinates. Relative mode shows twice
        /// the anchor's offset from the box centre, which is the box's full signed width or height.
        /// Because _DoTransform takes relative values as the displacement, applying without edits
        /// moves the selection by one box size towards the chosen side.
        /// </summary>
        private void _UpdateAnchorPoint()
        {
            // With no measured selection, the anchor is the origin and ValX/ValY are left as they
            // are.
            if (_CurrentSelectionBounds == null || _CurrentSelectionBounds.IsVoid())
            {
                _CurrentAnchorPoint = Pnt.Origin;
                return;
            }

            double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
            _CurrentSelectionBounds.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

            string tag = _CurrentAnchorTag;
            double px = 0, py = 0, pz = 0;

            // Z is always centered by default
            pz = (zMin + zMax) / 2.0;

            // "Left" is tested before "Right" and "Top" before "Bottom". For example, with bounds
            // x 10..30 and y 0..20, "TopRight" gives (30, 20), "MiddleLeft" gives (10, 10) and
            // "MiddleCenter" gives (20, 10).
            if (tag.Contains("Left")) px = xMin;
            else if (tag.Contains("Right")) px = xMax;
            else px = (xMin + xMax) / 2.0;

            if (tag.Contains("Top")) py = yMax;
            else if (tag.Contains("Bottom")) py = yMin;
            else py = (yMin + yMax) / 2.0;

            _CurrentAnchorPoint = new Pnt(px, py, pz);

            if (RelativeCheck.IsChecked == true)
            {
                double cx = (xMin + xMax) / 2.0;
                double cy = (yMin + yMax) / 2.0;
                // With the bounds above and "TopRight", the centre is (20, 10), so relative mode
                // shows (20, 20), while "MiddleCenter" shows (0, 0).
                ValX.Value = _ToDisplayUnits((_CurrentAnchorPoint.X - cx) * 2.0);
                ValY.Value = _ToDisplayUnits((_CurrentAnchorPoint.Y - cy) * 2.0);
            }
            else
            {
                ValX.Value = _ToDisplayUnits(_CurrentAnchorPoint.X);
                ValY.Value = _ToDisplayUnits(_CurrentAnchorPoint.Y);
            }
        }

        /// <summary>
        /// Both boxes are parsed from their current text before the move, so a value that was typed
        /// but not yet committed is still used.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            UpdateBindingSource(ValX);
            UpdateBindingSource(ValY);
            _DoTransform(false);
        }

        /// <summary>
        /// Same as Apply but with isCopy set, so _DoTransform duplicates the selection and moves
        /// the copies even when the offset is zero.
        /// </summary>
        private void ApplyCopy_Click(object sender, RoutedEventArgs e)
        {
            UpdateBindingSource(ValX);
            UpdateBindingSource(ValY);
            _DoTransform(true);
        }

        /// <summary>
        /// Rewrites the rotate centre boxes between absolute coordinates and the doubled relative
        /// offset for the same anchor.
        /// </summary>
        private void RotateRelativeCheck_Changed(object sender, RoutedEventArgs e)
        {
            _UpdateRotateAnchorPoint();
        }

        /// <summary>
        /// Records the rotate anchor tag, falling back to "MiddleCenter", and recomputes the centre
        /// shown in RotCenterX/RotCenterY.
        /// </summary>
        private void RotateAnchor_Checked(object sender, RoutedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb != null && rb.IsChecked == true)
            {
                _CurrentRotateAnchorTag = rb.Tag as string ?? "MiddleCenter";
                _UpdateRotateAnchorPoint();
            }
        }

        /// <summary>
        /// Parses the angle and both centre boxes from their text before rotating the selection in
        /// place.
        /// </summary>
        private void RotateApply_Click(object sender, RoutedEventArgs e)
        {
            UpdateBindingSource(RotAngle);
            UpdateBindingSource(RotCenterX);
            UpdateBindingSource(RotCenterY);
            _DoRotate(false);
        }

        private void RotateApplyCopy_Click(object sender, RoutedEventArgs e)
        {
            UpdateBindingSource(RotAngle);
            UpdateBindingSource(RotCenterX);
            UpdateBindingSource(RotCenterY);
            _DoRotate(true);
        }

        /// <summary>
        /// Computes the skew anchor from the shared bounds with the same tag rules as the Move
        /// anchor, but writes no edit box. _DoSkew uses it only when UseSkewAnchorCheck is checked.
        /// </summary>
        private void _UpdateSkewAnchorPoint()
        {
            if (_CurrentSelectionBounds == null || _CurrentSelectionBounds.IsVoid())
            {
                _CurrentSkewAnchorPoint = Pnt.Origin;
                return;
            }

            double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
            _CurrentSelectionBounds.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

            string tag = _CurrentSkewAnchorTag;
            double px = 0, py = 0, pz = 0;
            pz = (zMin + zMax) / 2.0;

            if (tag.Contains("Left")) px = xMin;
            else if (tag.Contains("Right")) px = xMax;
            else px = (xMin + xMax) / 2.0;

            if (tag.Contains("Top")) py = yMax;
            else if (tag.Contains("Bottom")) py = yMin;
            else py = (yMin + yMax) / 2.0;

            _CurrentSkewAnchorPoint = new Pnt(px, py, pz);
        }

        /// <summary>
        /// Enables or disables every radio button in group "SkewAnchor" anywhere inside SkewPanel's
        /// visual tree, so the anchor choice is only editable while the anchor option is on.
        /// </summary>
        private void UseSkewAnchorCheck_Changed(object sender, RoutedEventArgs e)
        {
            bool isEnabled = UseSkewAnchorCheck.IsChecked == true;
            if (SkewPanel != null)
            {
                foreach (var rb in FindVisualChildren<RadioButton>(SkewPanel))
                {
                    if (rb.GroupName == "SkewAnchor")
                    {
                        rb.IsEnabled = isEnabled;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the skew anchor tag, falling back to "MiddleCenter", and recomputes the point at
        /// once from the current bounds.
        /// </summary>
        private void SkewAnchor_Checked(object sender, RoutedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb != null && rb.IsChecked == true)
            {
                _CurrentSkewAnchorTag = rb.Tag as string ?? "MiddleCenter";
                _UpdateSkewAnchorPoint();
            }
        }

        /// <summary>
        /// Enter in a skew box applies the skew in place. Only the sender box is parsed here; the
        /// other box's current Value is used as it is.
        /// </summary>
        private void ValueEditBox_Skew_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                var vb = sender as ValueEditBox;
                if (vb != null)
                {
                    UpdateBindingSource(vb);
                    _DoSkew(false);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Both skew angles are parsed from their text before the skew is applied in place.
        /// </summary>
        private void SkewApply_Click(object sender, RoutedEventArgs e)
        {
            UpdateBindingSource(SkewHorX);
            UpdateBindingSource(SkewVerY);
            _DoSkew(false);
        }

        private void SkewApplyCopy_Click(object sender, RoutedEventArgs e)
        {
            UpdateBindingSource(SkewHorX);
            UpdateBindingSource(SkewVerY);
            _DoSkew(true);
        }

        /// <summary>
        /// Skews the selection by two angles in degrees around one centre. It passes the linear map
        /// to _ApplyDimensionSelection, with ApplySkewTransform as the per-body fallback, and then
        /// puts the live box into rotate mode at the same centre.
        /// </summary>
        private void _DoSkew(bool isCopy)
        {
            var workspaceController = InteractiveContext.Current?.WorkspaceController;
            if (!_CanTransformCurrentSelection(workspaceController))
            {
                return;
            }

            var selection = workspaceController.Selection.SelectedEntities;
            double skewHorX = SkewHorX.Value;
            double skewVerY = SkewVerY.Value;

            // A skew of zero on both axes does nothing unless a copy was asked for; a copy is
            // still duplicated with no skew.
            if (Math.Abs(skewHorX) < 1e-6 && Math.Abs(skewVerY) < 1e-6 && !isCopy)
            {
                return;
            }

            // The tangent grows without limit towards 90°, so angles of 89.9° or more on either
            // axis are refused silently.
            if (Math.Abs(skewHorX) >= 89.9 || Math.Abs(skewVerY) >= 89.9)
            {
                return;
            }

            // Shear factors: 45° gives 1, so a point 10 units above the centre moves 10 units
            // along X.
            double tanX = Math.Tan(skewHorX * Math.PI / 180.0);
            double tanY = Math.Tan(skewVerY * Math.PI / 180.0);

            // The centre is the skew anchor when that option is on, otherwise the middle of the
            // selection bounds, and the origin only when no bounds are available.
            Pnt center = Pnt.Origin;
            if (UseSkewAnchorCheck.IsChecked == true)
            {
                center = _CurrentSkewAnchorPoint;
            }
            else if (_CurrentSelectionBounds != null && !_CurrentSelectionBounds.IsVoid())
            {
                double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                _CurrentSelectionBounds.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
                center = new Pnt((xMin + xMax) / 2.0, (yMin + yMax) / 2.0, (zMin + zMax) / 2.0);
            }

            // Relative to the centre, this maps (x, y) to (x + tanX·y, tanY·x + y), which is the
            // same shear ApplySkewTransform applies per point.
            Affine2D map = new Affine2D { M11 = 1.0, M12 = tanX, M21 = tanY, M22 = 1.0 };

            _ApplyDimensionSelection(selection, isCopy, center, map, entity =>
            {
                ApplySkewTransform(entity, tanX, tanY, center);
            });

            // Runs even when preparation in _ApplyDimensionSelection failed and nothing changed.
            _SwitchToBoxLiveActionRotateMode(center);
        }

        /// <summary>
        /// Applies a world shear around the centre to one body using one of two strategies. Shapes
        /// with writable double SkewAngle and SkewAngleY get the shear folded into those angles,
        /// and the body is then shifted so its anchor lands where the world shear would put it.
        /// Rectangle, PolyLine, Polygon and Sketch have their points sheared in world space
        /// instead. Any other shape, or a non-Body, is left unchanged.
        /// </summary>
        private void ApplySkewTransform(InteractiveEntity entity, double tanX, double tanY, Pnt center)
        {
            Body body = entity as Body;
            if (body == null || body.Shape == null) return;

            Shape shape = body.Shape;
            Type shapeType = shape.GetType();
            PropertyInfo skewXProp = shapeType.GetProperty("SkewAngle");
            PropertyInfo skewYProp = shapeType.GetProperty("SkewAngleY");

            // Requires both properties to exist, be writable and be of type double; a shape
            // meeting only part of this falls through to the point-based cases below.
            if (skewXProp != null && skewXProp.CanWrite && skewYProp != null && skewYProp.CanWrite && skewXProp.PropertyType == typeof(double) && skewYProp.PropertyType == typeof(double))
            {
                string typeName = shapeType.Name;
                // For these five type names, the stored skew angles are treated as radians; for
                // every other type they are treated as degrees.
                bool isAngularPrimitive = (typeName == "BezierCurve" || typeName == "ArcCurve" ||
                                           typeName == "EllipticArc" || typeName == "FreehandCurve" ||
                                           typeName == "ImageGeneratedShape");

                // Without the anchor option, the base box centre is the reference point.
                string localAnchorTag = UseSkewAnchorCheck.IsChecked == true ? (_CurrentSkewAnchorTag ?? "MiddleCenter") : "MiddleCenter";
                // The anchor comes from the shape's private base box in its local coordinates, and
                // is null when the shape has no such box.
                Pnt2d? baseLocalAnchor = _GetShapeBaseBoxAnchor(shape, localAnchorTag);

                // Without a base box, the anchor is the shear centre itself, so the compensation
                // below only cancels whatever drift the angle change causes.
                Pnt anchorBeforeSkew = center;
                if (baseLocalAnchor.HasValue)
                {
                    Pnt2d ba = baseLocalAnchor.Value;
                    anchorBeforeSkew = new Pnt(ba.X, ba.Y, 0).Transformed(body.GetTransformation());
                }

                double oldSkewX = (double)skewXProp.GetValue(shape);
                double oldSkewY = (double)skewYProp.GetValue(shape);
                // Converts the stored angle to radians for the tangent; angular primitives are
                // already in radians.
                double rAngle = isAngularPrimitive ? oldSkewX : oldSkewX * Math.PI / 180.0;
                double rAngleY = isAngularPrimitive ? oldSkewY : oldSkewY * Math.PI / 180.0;
                
                // Shears compose by adding tangents, not angles. For example, 30° plus 15° gives
                // tan 0.577 + 0.268 = 0.845, and the new angle is about 40.2°, not 45°.
                double newSkewX = Math.Tan(rAngle) + tanX;
                double newSkewY = Math.Tan(rAngleY) + tanY;

                // Atan keeps the result inside (-90°, 90°), so repeated skews can approach a right
                // angle but never reach it.
                double newAngle = Math.Atan(newSkewX);
                double newAngleY = Math.Atan(newSkewY);

                double newDegreesX = isAngularPrimitive ? newAngle : newAngle * 180.0 / Math.PI;
                double newDegreesY = isAngularPrimitive ? newAngleY : newAngleY * 180.0 / Math.PI;

                skewXProp.SetValue(shape, newDegreesX);
                skewYProp.SetValue(shape, newDegreesY);
                shape.Invalidate();

                // Stays equal to anchorBeforeSkew unless both base box anchors can be read, and
                // then no compensation happens beyond the world shear term.
                Pnt anchorAfterSkew = anchorBeforeSkew;
                if (baseLocalAnchor.HasValue)
                {
                    Pnt2d ba = baseLocalAnchor.Value;
                    // Models the shape's own skew as a shear about the base box's bottom-left
                    // corner in local space. A point at offset (xRel, yRel) from that corner goes
                    // to (xRel + yRel·tanX, yRel + xRel·tanY). Both the old and new angles are run
                    // through it, so the before and after anchors are consistent.
                    var bottomLeftAnchor = _GetShapeBaseBoxAnchor(shape, "BottomLeft");
                    if (bottomLeftAnchor.HasValue)
                    {
                        double effTanX = newSkewX;
                        double effTanY = newSkewY;
                        Pnt2d b = bottomLeftAnchor.Value;
                        
                        // For example, anchor (10, 10) with corner (0, 0), old tanX 0 and new tanX
                        // 0.5: the old local point is (10, 10) and the new one (15, 10).
                        double xRel = ba.X - b.X;
                        double yRel = ba.Y - b.Y;
                        
                        double newXRel = b.X + xRel + yRel * effTanX;
                        double newYRel = b.Y + yRel + xRel * effTanY;
                        
                        double oldXRel = b.X + xRel + yRel * Math.Tan(rAngle);
                        double oldYRel = b.Y + yRel + xRel * Math.Tan(rAngleY);
                        anchorBeforeSkew = new Pnt(oldXRel, oldYRel, 0).Transformed(body.GetTransformation());
                        anchorAfterSkew = new Pnt(newXRel, newYRel, 0).Transformed(body.GetTransformation());
                    }
                }

                // Target = anchorBefore sheared about the centre, that is anchorBefore plus
                // (tanX·(anchorY − centreY), tanY·(anchorX − centreX)). The body shifts by target
                // minus anchorAfter. With centre (0, 0), anchor (10, 10) and tanX 0.5, the target
                // X is 15; if the shape already moved the anchor to 15, no shift is needed.
                body.Position = new Pnt(
                    body.Position.X + anchorBeforeSkew.X + tanX * (anchorBeforeSkew.Y - center.Y) - anchorAfterSkew.X,
                    body.Position.Y + anchorBeforeSkew.Y + tanY * (anchorBeforeSkew.X - center.X) - anchorAfterSkew.Y,
                    body.Position.Z);

                body.RaiseVisualChanged();
                return;
            }

            // Map local points through world space, skew them around the center and map them back.
            Trsf trsf = body.GetTransformation();
            Trsf invTrsf = trsf.Inverted();
            // Shears in world space so the result does not depend on the body's rotation: p' = p +
            // (tanX·dy, tanY·dx) relative to the centre, with Z kept. Mapping back through the
            // inverse leaves the body's position and rotation unchanged. For example, centre (0,
            // 0) and point (0, 10) with tanX 0.5 give (5, 10).
            Func<Pnt2d, Pnt2d> skewMap = (pLocal) => {
                Pnt pWorld = new Pnt(pLocal.X, pLocal.Y, 0).Transformed(trsf);
                double dx = pWorld.X - center.X;
                double dy = pWorld.Y - center.Y;
                double newX = pWorld.X + dy * tanX;
                double newY = pWorld.Y + dx * tanY;
                Pnt pWorldNew = new Pnt(newX, newY, pWorld.Z);
                Pnt pLocalNew = pWorldNew.Transformed(invTrsf);
                return new Pnt2d(pLocalNew.X, pLocalNew.Y);
            };

            // Each of the four corners goes through the shear independently, so a rectangle
            // generally becomes a parallelogram.
            if (shape is Rectangle rectShape)
            {
                rectShape.Point0 = skewMap(rectShape.Point0);
                rectShape.Point1 = skewMap(rectShape.Point1);
                rectShape.Point2 = skewMap(rectShape.Point2);
                rectShape.Point3 = skewMap(rectShape.Point3);
                return;
            }

            PolyLine polyShape = shape as PolyLine;
            if (polyShape != null)
            {
                if (polyShape.Points != null && polyShape.Points.Count > 0)
                {
                    // The list is replaced by a new collection through the setter rather than
                    // edited in place; a null or empty list is kept, but the visual change is
                    // still raised.
                    polyShape.Points = new ObservableCollection<Pnt2d>(polyShape.Points.Select(p => skewMap(p)));
                }
                body.RaiseVisualChanged();
                return;
            }

            // Builds its own map from the same body transformation and applies the same shear to
            // the four defining points.
            if (shape is Polygon polyGonShape)
            {
                Trsf trsf2 = body.GetTransformation();
                Trsf invTrsf2 = trsf2.Inverted();
                Func<Pnt2d, Pnt2d> skewMap2 = (pLocal) => {
                    Pnt pWorld = new Pnt(pLocal.X, pLocal.Y, 0).Transformed(trsf2);
                    double dx = pWorld.X - center.X;
                    double dy = pWorld.Y - center.Y;
                    double newX = pWorld.X + dy * tanX;
                    double newY = pWorld.Y + dx * tanY;
                    Pnt pWorldNew = new Pnt(newX, newY, pWorld.Z);
                    Pnt pLocalNew = pWorldNew.Transformed(invTrsf2);
                    return new Pnt2d(pLocalNew.X, pLocalNew.Y);
                };

                polyGonShape.Point0 = skewMap2(polyGonShape.Point0);
                polyGonShape.Point1 = skewMap2(polyGonShape.Point1);
                polyGonShape.Point2 = skewMap2(polyGonShape.Point2);
                polyGonShape.Point3 = skewMap2(polyGonShape.Point3);

                body.RaiseVisualChanged();
                return;
            }

            if (shape is Sketch sketchShape)
            {
                Trsf trsf3 = body.GetTransformation();
                Trsf invTrsf3 = trsf3.Inverted();
                Dictionary<int, Pnt2d> newPts = new Dictionary<int, Pnt2d>();
                foreach (var kv in sketchShape.Points)
                {
                    Pnt2d pLocal = kv.Value;
                    Pnt pWorld = new Pnt(pLocal.X, pLocal.Y, 0).Transformed(trsf3);
                    double dx = pWorld.X - center.X;
                    double dy = pWorld.Y - center.Y;
                    // Written as centre + dx + dy·tanX, which equals the other maps' pWorld.X +
                    // dy·tanX; the result is a new dictionary keyed by the same point ids,
                    // assigned in one step.
                    double newX = center.X + dx + dy * tanX;
                    double newY = center.Y + dy + dx * tanY;
                    Pnt pWorldNew = new Pnt(newX, newY, pWorld.Z);
                    Pnt pLocalNew = pWorldNew.Transformed(invTrsf3);
                    newPts[kv.Key] = new Pnt2d(pLocalNew.X, pLocalNew.Y);
                }
                sketchShape.Points = newPts;
                return;
            }
        }
        #endregion

        #region Input Helpers
        /// <summary>
        /// Parses the text with the invariant culture and NumberStyles.Float, so "1.5" is accepted
        /// while "1,5" fails and leaves Value unchanged. A null box is ignored.
        /// </summary>
        private void UpdateBindingSource(ValueEditBox editBox)
        {
             if (editBox == null) return;
             
             // Force parse from text
             if (double.TryParse(editBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
             {
                 // Writing Value can raise the scale or mirror value-change handlers registered in
                 // _OnLoaded, which may in turn rewrite related boxes.
                 editBox.Value = val;
             }
             
             // If Value is data-bound, the binding source is updated as well so it matches what
             // the transform will read.
             var bindingExpr = editBox.GetBindingExpression(ValueEditBox.ValueProperty);
             if (bindingExpr != null)
             {
                 bindingExpr.UpdateSource();
             }
        }

        /// <summary>
        /// Enter in a box wired to this handler parses that box and rotates the selection in place;
        /// marking the key handled keeps the Enter from being processed further.
        /// </summary>
        private void ValueEditBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                var vb = sender as ValueEditBox;
                if (vb != null)
                {
                    UpdateBindingSource(vb);
                    _DoRotate(false);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Enter in a Move box parses that box only and moves the selection in place; the other
        /// coordinate keeps its current Value.
        /// </summary>
        private void ValueEditBox_Move_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                var vb = sender as ValueEditBox;
                if (vb != null)
                {
                    UpdateBindingSource(vb);
                    _DoTransform(false);
                    e.Handled = true;
                }
            }
        }
        #endregion

        #region UI Mode Switch
        /// <summary>
        /// Shows exactly one panel, chosen by the clicked button's Name, and collapses the others;
        /// an unknown name changes nothing. Hidden panels keep their values and enabled state.
        /// </summary>
        private void ModeButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                if (btn.Name == "MoveButton")
                {
                    if (MovePanel != null) MovePanel.Visibility = Visibility.Visible;
                    if (RotatePanel != null) RotatePanel.Visibility = Visibility.Collapsed;
                    if (SkewPanel != null) SkewPanel.Visibility = Visibility.Collapsed;
                    if (MirrorPanel != null) MirrorPanel.Visibility = Visibility.Collapsed;
                    if (ScalePanel != null) ScalePanel.Visibility = Visibility.Collapsed;
                }
                else if (btn.Name == "RotateButton")
                {
                    if (MovePanel != null) MovePanel.Visibility = Visibility.Collapsed;
                    if (RotatePanel != null) RotatePanel.Visibility = Visibility.Visible;
                    if (SkewPanel != null) SkewPanel.Visibility = Visibility.Collapsed;
                    if (MirrorPanel != null) MirrorPanel.Visibility = Visibility.Collapsed;
                    if (ScalePanel != null) ScalePanel.Visibility = Visibility.Collapsed;
                }
                else if (btn.Name == "SkewButton")
                {
                    if (MovePanel != null) MovePanel.Visibility = Visibility.Collapsed;
                    if (RotatePanel != null) RotatePanel.Visibility = Visibility.Collapsed;
                    if (SkewPanel != null) SkewPanel.Visibility = Visibility.Visible;
                    if (MirrorPanel != null) MirrorPanel.Visibility = Visibility.Collapsed;
                    if (ScalePanel != null) ScalePanel.Visibility = Visibility.Collapsed;
                }
                else if (btn.Name == "MirrorButton")
                {
                    if (MovePanel != null) MovePanel.Visibility = Visibility.Collapsed;
                    if (RotatePanel != null) RotatePanel.Visibility = Visibility.Collapsed;
                    if (SkewPanel != null) SkewPanel.Visibility = Visibility.Collapsed;
                    if (MirrorPanel != null) MirrorPanel.Visibility = Visibility.Visible;
                    if (ScalePanel != null) ScalePanel.Visibility = Visibility.Collapsed;
                }
                else if (btn.Name == "ScaleButton")
                {
                    if (MovePanel != null) MovePanel.Visibility = Visibility.Collapsed;
                    if (RotatePanel != null) RotatePanel.Visibility = Visibility.Collapsed;
                    if (SkewPanel != null) SkewPanel.Visibility = Visibility.Collapsed;
                    if (MirrorPanel != null) MirrorPanel.Visibility = Visibility.Collapsed;
                    if (ScalePanel != null) ScalePanel.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Unlike the other anchor updaters, it rebuilds _CurrentSelectionBounds from the live
        /// selection first, so it is also correct when called from a rotate anchor button outside
        /// _UpdateState. The other panels then share that rebuilt box. The boxes show either the
        /// anchor or twice its offset from the centre, and _DoRotate halves the offset back, so
        /// applying without edits rotates about the anchor.
        /// </summary>
        private void _UpdateRotateAnchorPoint()
        {
            var workspaceController = InteractiveContext.Current?.WorkspaceController;
            var selected = workspaceController?.Selection?.SelectedEntities;

            // No selection leaves a void box, and the rotate anchor falls back to the origin.
            if (selected == null || selected.Count == 0)
                _CurrentSelectionBounds = new Bnd_Box();
            else
            {
                _CurrentSelectionBounds = new Bnd_Box();
                foreach (var entity in selected)
                {
                    if (entity is Body body)
                        _AddBodyWorldBounds(body, _CurrentSelectionBounds);
                }
            }

            if (_CurrentSelectionBounds == null || _CurrentSelectionBounds.IsVoid())
            {
                _CurrentRotateAnchorPoint = Pnt.Origin;
                return;
            }

            double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
            _CurrentSelectionBounds.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

            string tag = _CurrentRotateAnchorTag;
            double x = 0, y = 0, z = (zMin + zMax) / 2.0;

            if (tag.Contains("Left")) x = xMin;
            else if (tag.Contains("Right")) x = xMax;
            else x = (xMin + xMax) / 2.0;

            if (tag.Contains("Top")) y = yMax;
            else if (tag.Contains("Bottom")) y = yMin;
            else y = (yMin + yMax) / 2.0;

            _CurrentRotateAnchorPoint = new Pnt(x, y, z);

            // For example, bounds x 0..40 with a "Right" tag give anchor X 40 and centre 20, so
            // relative mode shows 40 in RotCenterX.
            if (RotateRelativeCheck.IsChecked == true)
            {
                double cx = (xMin + xMax) / 2.0;
                double cy = (yMin + yMax) / 2.0;
                RotCenterX.Value = _ToDisplayUnits((_CurrentRotateAnchorPoint.X - cx) * 2.0);
                RotCenterY.Value = _ToDisplayUnits((_CurrentRotateAnchorPoint.Y - cy) * 2.0);
            }
            else
            {
                RotCenterX.Value = _ToDisplayUnits(_CurrentRotateAnchorPoint.X);
                RotCenterY.Value = _ToDisplayUnits(_CurrentRotateAnchorPoint.Y);
            }
        }

        /// <summary>
        /// Puts the editor's live box action into rotate mode, optionally at a given centre. The
        /// action is found by reflection in a private "_ScaleAction" field of the current editor,
        /// or of the SelectedEditor inside a BodyEditor's "_ShapePanel". A missing link anywhere in
        /// this chain ends the method silently.
        /// </summary>
        private void _SwitchToBoxLiveActionRotateMode(Pnt? rotationCenter = null)
        {
            var workspaceController = InteractiveContext.Current?.WorkspaceController;
            if (workspaceController == null)
                return;

            var editor = workspaceController.CurrentEditor;
            if (editor == null)
                return;

            // Find BoxScaleLiveAction in the editor
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // Looks for the field on the current editor first; only when it is missing and the
            // editor's type name is "BodyEditor" is the shape panel searched.
            var boxScaleField = editor.GetType().GetField("_ScaleAction", flags);

            // If not found directly, check if it's a BodyEditor with a selected editor
            if (boxScaleField == null && editor.GetType().Name == "BodyEditor")
            {
                // Each reflection step below returns quietly on null, so a change to these private
                // names makes the method do nothing rather than fail.
                var shapePanelField = editor.GetType().GetField("_ShapePanel", flags);
                if (shapePanelField != null)
                {
                    var shapePanel = shapePanelField.GetValue(editor);
                    if (shapePanel != null)
                    {
                        var selectedEditorProp = shapePanel.GetType().GetProperty("SelectedEditor");
                        if (selectedEditorProp != null)
                        {
                            var selectedEditor = selectedEditorProp.GetValue(shapePanel);
                            if (selectedEditor != null)
                            {
                                boxScaleField = selectedEditor.GetType().GetField("_ScaleAction", flags);
                                if (boxScaleField != null)
                                {
                                    // The editor variable is switched to the object that declares
                                    // the field, so the GetValue call below reads the field from
                                    // the right instance.
                                    editor = selectedEditor as Editor;
                                }
                            }
                        }
                    }
                }
            }

            if (boxScaleField != null)
            {
                // A field holding another type, or null, leaves the box action unchanged.
                var boxScale = boxScaleField.GetValue(editor) as BoxScaleLiveAction;
                if (boxScale != null)
                {
                    // Switch to Rotate mode
                    if (boxScale.CurrentMode != BoxScaleLiveAction.OperationMode.Rotate)
                    {
                        var modeProp = typeof(BoxScaleLiveAction).GetProperty("CurrentMode");
                        if (modeProp != null)
                        {
                            modeProp.SetValue(boxScale, BoxScaleLiveAction.OperationMode.Rotate);
                        }
                    }

                    // Set rotation center if provided
                    if (rotationCenter.HasValue)
                    {
                        // Prefers a writable RotationCenter property and only falls back to the
                        // private "_RotationCenter" field when there is none.
                        var rotCenterProp = typeof(BoxScaleLiveAction).GetProperty("RotationCenter");
                        if (rotCenterProp != null && rotCenterProp.CanWrite)
                        {
                            // Just set it directly without checking current value to ensure visual update
                            rotCenterProp.SetValue(boxScale, rotationCenter.Value);
                        }
                        else
                        {
                            var rotCenterField = typeof(BoxScaleLiveAction).GetField("_RotationCenter", flags);
                            if (rotCenterField != null)
                            {
                                rotCenterField.SetValue(boxScale, rotationCenter.Value);
                            }
                        }
                    }

                    // Invalidate to update the box appearance
                    workspaceController.Invalidate(false, false);
                }
            }
        }
        #endregion

        #region Scale Panel Handlers
        /// <summary>
        /// Places the scale centre on the shared bounds with the same tag rules as the other
        /// anchors, without touching any edit box; _DoScale uses the point as its fixed centre.
        /// </summary>
        private void _UpdateScaleAnchorPoint()
        {
            if (_CurrentSelectionBounds == null || _CurrentSelectionBounds.IsVoid())
            {
                _CurrentScaleAnchorPoint = Pnt.Origin;
                return;
            }

            double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
            _CurrentSelectionBounds.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

            string tag = _CurrentScaleAnchorTag;
            double px = 0, py = 0, pz = 0;
            pz = (zMin + zMax) / 2.0;

            if (tag.Contains("Left")) px = xMin;
            else if (tag.Contains("Right")) px = xMax;
            else px = (xMin + xMax) / 2.0;

            if (tag.Contains("Top")) py = yMax;
            else if (tag.Contains("Bottom")) py = yMin;
            else py = (yMin + yMax) / 2.0;

            _CurrentScaleAnchorPoint = new Pnt(px, py, pz);
        }

        /// <summary>
        /// Stores the scale anchor tag, falling back to "MiddleCenter", and recomputes the scale
        /// centre from the current bounds.
        /// </summary>
        private void ScaleAnchor_Checked(object sender, RoutedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb != null && rb.IsChecked == true)
            {
                _CurrentScaleAnchorTag = rb.Tag as string ?? "MiddleCenter";
                _UpdateScaleAnchorPoint();
            }
        }


        /// <summary>
        /// A typed length becomes a ratio against the stored millimetre width. For example,
        /// original 40 mm and 60 typed give 1.5, and with Equal Ratio the width becomes the
        /// original height times 1.5. A width of 1e-9 or less gives ratio 1.
        /// </summary>
        private void ScaleLength_ValueChanged(object sender, EventArgs e)
        {
            if (_IsScaleUpdating) return;

            _IsScaleUpdating = true;

            // Convert display units to internal mm
            double newLength = _FromDisplayUnits(ScaleLength.Value);
            double ratio = Math.Abs(_ScaleOriginalWidth) > 1e-9 ? newLength / _ScaleOriginalWidth : 1.0;
            ScaleRatioX.Value = ratio;

            // If Equal Ratio is checked, also update Width ratio
            if (EqualRatioCheck.IsChecked == true)
            {
                ScaleRatioY.Value = ratio;
                ScaleWidth.Value = _ToDisplayUnits(_ScaleOriginalHeight * ratio);
            }

            _IsScaleUpdating = false;
        }

        /// <summary>
        /// Mirror of the length handler for the vertical size: the typed width sets the Y ratio
        /// against the stored height and, with Equal Ratio, drives the X ratio and length too.
        /// </summary>
        private void ScaleWidth_ValueChanged(object sender, EventArgs e)
        {
            if (_IsScaleUpdating) return;

            _IsScaleUpdating = true;

            // Convert display units to internal mm
            double newWidth = _FromDisplayUnits(ScaleWidth.Value);
            double ratio = Math.Abs(_ScaleOriginalHeight) > 1e-9 ? newWidth / _ScaleOriginalHeight : 1.0;
            ScaleRatioY.Value = ratio;

            // If Equal Ratio is checked, also update Length ratio
            if (EqualRatioCheck.IsChecked == true)
            {
                ScaleRatioX.Value = ratio;
                ScaleLength.Value = _ToDisplayUnits(_ScaleOriginalWidth * ratio);
            }

            _IsScaleUpdating = false;
        }

        /// <summary>
        /// A typed ratio becomes a length. For example, ratio 0.5 on a 40 mm original shows 20, or
        /// about 0.787 in inch mode; with Equal Ratio the Y side follows.
        /// </summary>
        private void ScaleRatioX_ValueChanged(object sender, EventArgs e)
        {
            if (_IsScaleUpdating) return;

            _IsScaleUpdating = true;

            double ratio = ScaleRatioX.Value;
            ScaleLength.Value = _ToDisplayUnits(_ScaleOriginalWidth * ratio);

            // If Equal Ratio is checked, also update Width
            if (EqualRatioCheck.IsChecked == true)
            {
                ScaleRatioY.Value = ratio;
                ScaleWidth.Value = _ToDisplayUnits(_ScaleOriginalHeight * ratio);
            }

            _IsScaleUpdating = false;
        }

        /// <summary>
        /// A typed Y ratio rewrites the width box and, with Equal Ratio, the X ratio and length as
        /// well.
        /// </summary>
        private void ScaleRatioY_ValueChanged(object sender, EventArgs e)
        {
            if (_IsScaleUpdating) return;

            _IsScaleUpdating = true;

            double ratio = ScaleRatioY.Value;
            ScaleWidth.Value = _ToDisplayUnits(_ScaleOriginalHeight * ratio);

            // If Equal Ratio is checked, also update Length
            if (EqualRatioCheck.IsChecked == true)
            {
                ScaleRatioX.Value = ratio;
                ScaleLength.Value = _ToDisplayUnits(_ScaleOriginalWidth * ratio);
            }

            _IsScaleUpdating = false;
        }

        /// <summary>
        /// Turning the lock on makes the Y side follow the current X ratio; turning it off leaves
        /// both ratios as they are.
        /// </summary>
        private void EqualRatio_Checked(object sender, RoutedEventArgs e)
        {
            if (EqualRatioCheck.IsChecked == true)
            {
                // Sync Width ratio to Length ratio
                _IsScaleUpdating = true;
                double ratio = ScaleRatioX.Value;
                ScaleRatioY.Value = ratio;
                ScaleWidth.Value = _ToDisplayUnits(_ScaleOriginalHeight * ratio);
                _IsScaleUpdating = false;
            }
        }

        /// <summary>
        /// All four boxes are parsed in this order. Each parse can raise a handler that rewrites
        /// the others, so the ratio boxes, parsed last, decide the final ratios that _DoScale
        /// reads.
        /// </summary>
        private void ScaleApply_Click(object sender, RoutedEventArgs e)
        {
            UpdateBindingSource(ScaleLength);
            UpdateBindingSource(ScaleWidth);
            UpdateBindingSource(ScaleRatioX);
            UpdateBindingSource(ScaleRatioY);
            _DoScale(false);
        }

        private void ScaleApplyCopy_Click(object sender, RoutedEventArgs e)
        {
            UpdateBindingSource(ScaleLength);
            UpdateBindingSource(ScaleWidth);
            UpdateBindingSource(ScaleRatioX);
            UpdateBindingSource(ScaleRatioY);
            _DoScale(true);
        }

        /// <summary>
        /// Scales the selection around the scale anchor point by the two ratio boxes, which are
        /// plain factors where 1 means unchanged. A ratio at or near zero aborts. There is no early
        /// exit for ratio 1, so applying with unchanged values still runs the transform and
        /// commits.
        /// </summary>
        private void _DoScale(bool isCopy)
        {
            var workspaceController = InteractiveContext.Current?.WorkspaceController;
            if (!_CanTransformCurrentSelection(workspaceController))
            {
                return;
            }

            var selection = workspaceController.Selection.SelectedEntities;
            double scaleX = ScaleRatioX.Value;
            double scaleY = ScaleRatioY.Value;

            if (Math.Abs(scaleX) < 1e-9 || Math.Abs(scaleY) < 1e-9)
            {
                return;
            }

            var center = _CurrentScaleAnchorPoint;

            // The scale matrix is used by the drawing-transform preparation; ApplyScaleTransform
            // is the per-body fallback when a body has no prepared drawing transform.
            _ApplyDimensionSelection(selection, isCopy, center, Affine2D.Scale(scaleX, scaleY), entity =>
            {
                ApplyScaleTransform(entity, scaleX, scaleY, center);
            });
        }

        // Spiral capacity failures and invalid arguments are reported to the user and nothing is transformed.
        private void _ApplyDimensionSelection(IEnumerable<InteractiveEntity> selection, bool copy, Pnt anchor, Affine2D map, Action<InteractiveEntity> apply)
        {
            // Works in two phases: every body's drawing transform is prepared before anything is
            // copied or changed. So a false result from TryPrepare, or any of the caught
            // exceptions, abandons the whole operation with no partial change; a false result
            // shows no message.
            var workspaceController = InteractiveContext.Current.WorkspaceController;
            var bodies = selection.OfType<Body>().ToList();
            var drawingTransforms = new List<Action<Body>>(bodies.Count);
            try
            {
                // Prepare the drawing transforms before copying or changing any shape.
                foreach (Body body in bodies)
                {
                    // A null applyDrawing is still added, which marks that body for the per-body
                    // fallback in the second phase.
                    if (!DimensionDrawingTransform.TryPrepare(body, anchor, map, out Action<Body> applyDrawing))
                    {
                        return;
                    }

                    drawingTransforms.Add(applyDrawing);
                }
            }
            catch (SpiralGeometryCapacityException)
            {
                Messages.Error(Tr.T("Spiral_GenerationCapacity"));
                return;
            }
            catch (ArgumentException e)
            {
                // Argument and invalid-operation failures show the exception's own message to the
                // user.
                Messages.Error(e.Message);
                return;
            }
            catch (InvalidOperationException e)
            {
                Messages.Error(e.Message);
                return;
            }

            // One processing scope covers the duplication, every body change and the undo commit.
            using (new ProcessingScope(null, "Transform Objects"))
            {
                // When copying, duplicate first and transform the new bodies.
                List<Body> targets = bodies;
                if (copy)
                {
                    // The copies are found as selected bodies whose Guid is not among the
                    // originals. They are paired with originals and prepared transforms by their
                    // position in the list, so targets[i] uses bodies[i] and drawingTransforms[i].
                    HashSet<Guid> originalIds = bodies.Select(body => body.Guid).ToHashSet();
                    WorkspaceCommands.DuplicateEntity.Execute();
                    targets = workspaceController.Selection.SelectedEntities.OfType<Body>().Where(body => !originalIds.Contains(body.Guid)).ToList();
                    for (int i = 0; i < targets.Count; i++)
                    {
                        // The duplicate's polygon fields are reset first and then overwritten with
                        // the original's values, so the copy ends up with the original's polygon
                        // state.
                        _FixDuplicatedPolygon(targets[i].Shape);
                        _CopySkewAngleFromOriginal(bodies[i].Shape, targets[i].Shape);
                    }
                }

                // Each target either runs its prepared drawing transform followed by a visual
                // refresh, or falls back to the shape-specific apply action.
                for (int i = 0; i < targets.Count; i++)
                {
                    Action<Body> applyDrawing = drawingTransforms[i];
                    if (applyDrawing != null)
                    {
                        applyDrawing(targets[i]);
                        targets[i].RaiseVisualChanged();
                    }
                    else
                    {
                        apply(targets[i]);
                    }
                }
                // After the commit, _UpdateState remeasures the changed selection and resets the
                // scale ratios to 1 with the new sizes.
                InteractiveContext.Current.UndoHandler.Commit();
                workspaceController.Invalidate(false, false);
                _UpdateState();
            }
        }

        /// <summary>
        /// Scales one body around the centre. Shapes with writable double ScaleX and ScaleY
        /// multiply those factors and then shift the body so the anchor goes to centre + s·(anchor
        /// − centre). Rectangles, polygons, polylines, freehand curves and sketches scale their
        /// points in world space; arcs scale their radii and move their box centre. Other shapes
        /// are untouched.
        /// </summary>
        private void ApplyScaleTransform(InteractiveEntity entity, double scaleX, double scaleY, Pnt center, bool skipPositionCompensation = false)
        {
            Body body = entity as Body;
            if (body == null || body.Shape == null) return;

            Shape shape = body.Shape;
            Type shapeType = shape.GetType();
            PropertyInfo scaleXProp = shapeType.GetProperty("ScaleX");
            PropertyInfo scaleYProp = shapeType.GetProperty("ScaleY");

            // Both properties must be writable doubles; otherwise the shape falls through to the
            // type-specific cases.
            if (scaleXProp != null && scaleXProp.CanWrite && scaleYProp != null && scaleYProp.CanWrite && scaleXProp.PropertyType == typeof(double) && scaleYProp.PropertyType == typeof(double))
            {
                string localAnchorTag = _CurrentScaleAnchorTag ?? "MiddleCenter";
                // The anchor is measured on this body's own world box, not on the whole selection,
                // using the current scale anchor tag.
                Pnt anchorBeforeScale = _GetEntityAnchorPoint(entity, localAnchorTag);

                double oldScaleX = (double)scaleXProp.GetValue(shape);
                double oldScaleY = (double)scaleYProp.GetValue(shape);
                // Factors multiply the existing ones, so scaling by 2 twice gives 4.
                scaleXProp.SetValue(shape, oldScaleX * scaleX);
                scaleYProp.SetValue(shape, oldScaleY * scaleY);
                shape.Invalidate();

                Pnt anchorAfterScale = _GetEntityAnchorPoint(entity, localAnchorTag);
                if (!skipPositionCompensation)
                {
                    // For example, with centre (0, 0), anchor before (10, 0) and sx 2, the target
                    // is (20, 0); if the shape grew about its middle and put the anchor at (15,
                    // 0), the body moves +5 in X.
                    body.Position = new Pnt(
                        body.Position.X + center.X + scaleX * (anchorBeforeScale.X - center.X) - anchorAfterScale.X,
                        body.Position.Y + center.Y + scaleY * (anchorBeforeScale.Y - center.Y) - anchorAfterScale.Y,
                        body.Position.Z);
                }

                body.RaiseVisualChanged();
                return;
            }

            if (shape is Rectangle || shape is Polygon)
            {
                Trsf trsf = body.GetTransformation();
                Trsf invTrsf = trsf.Inverted();

                // Map local points to world space and scale each one around center.
                Func<Pnt2d, Pnt2d> scaleMap = (pLocal) => {
                    // Each point goes to world space, moves to centre + s·(p − centre), and comes
                    // back through the inverse transform, so the body's own position and rotation
                    // stay unchanged.
                    Pnt pWorld = new Pnt(pLocal.X, pLocal.Y, 0).Transformed(trsf);
                    double dx = pWorld.X - center.X;
                    double dy = pWorld.Y - center.Y;
                    double newX = center.X + dx * scaleX;
                    double newY = center.Y + dy * scaleY;
                    Pnt pWorldNew = new Pnt(newX, newY, pWorld.Z);
                    Pnt pLocalNew = pWorldNew.Transformed(invTrsf);
                    return new Pnt2d(pLocalNew.X, pLocalNew.Y);
                };

                Rectangle rectShape = shape as Rectangle;
                if (rectShape != null)
                {
                    rectShape.Point0 = scaleMap(rectShape.Point0);
                    rectShape.Point1 = scaleMap(rectShape.Point1);
                    rectShape.Point2 = scaleMap(rectShape.Point2);
                    rectShape.Point3 = scaleMap(rectShape.Point3);
                }
                else
                {
                    Polygon polyShape = shape as Polygon;
                    if (polyShape != null)
                    {
                        polyShape.Point0 = scaleMap(polyShape.Point0);
                        polyShape.Point1 = scaleMap(polyShape.Point1);
                        polyShape.Point2 = scaleMap(polyShape.Point2);
                        polyShape.Point3 = scaleMap(polyShape.Point3);
                    }
                }

                return;
            }

            // Replaces the polyline's point list with the scaled copy; an empty or null list is
            // kept, but the visual change is still raised.
            PolyLine polyLine = shape as PolyLine;
            if (polyLine != null)
            {
                Trsf trsf = body.GetTransformation();
                Trsf invTrsf = trsf.Inverted();

                Func<Pnt2d, Pnt2d> scaleMap = (pLocal) => {
                    Pnt pWorld = new Pnt(pLocal.X, pLocal.Y, 0).Transformed(trsf);
                    double dx = pWorld.X - center.X;
                    double dy = pWorld.Y - center.Y;
                    double newX = center.X + dx * scaleX;
                    double newY = center.Y + dy * scaleY;
                    Pnt pWorldNew = new Pnt(newX, newY, pWorld.Z);
                    Pnt pLocalNew = pWorldNew.Transformed(invTrsf);
                    return new Pnt2d(pLocalNew.X, pLocalNew.Y);
                };

                if (polyLine.Points != null && polyLine.Points.Count > 0)
                {
                    polyLine.Points = new ObservableCollection<Pnt2d>(polyLine.Points.Select(p => scaleMap(p)));   
                }
                body.RaiseVisualChanged();
                return;
            }

            // Freehand points are already 3D, so they are transformed directly and keep their
            // world Z.
            FreehandCurve freehandCurve = shape as FreehandCurve;
            if (freehandCurve != null)
            {
                Trsf trsf = body.GetTransformation();
                Trsf invTrsf = trsf.Inverted();

                Func<Pnt, Pnt> scaleMapPnt = (pLocal) => {
                    Pnt pWorld = pLocal.Transformed(trsf);
                    double dx = pWorld.X - center.X;
                    double dy = pWorld.Y - center.Y;
                    double newX = center.X + dx * scaleX;
                    double newY = center.Y + dy * scaleY;
                    Pnt pWorldNew = new Pnt(newX, newY, pWorld.Z);
                    return pWorldNew.Transformed(invTrsf);
                };

                if (freehandCurve.Points != null && freehandCurve.Points.Length > 0)
                {
                    freehandCurve.Points = freehandCurve.Points.Select(p => scaleMapPnt(p)).ToArray();
                }
                body.RaiseVisualChanged();
                return;
            }

            // Radii are scaled by absolute value, so a negative factor cannot produce a negative
            // radius. The body is then moved so its world box centre lands where scaling about the
            // centre would carry it: centre (0, 0), old box centre (10, 5) and factors 2 give (20,
            // 10).
            ArcCurve arcCurve = shape as ArcCurve;
            EllipticArc ellipticArc = shape as EllipticArc;
            if (arcCurve != null || ellipticArc != null)
            {
                Pnt arcCenterBefore = _GetEntityWorldCenter(entity);
                if (arcCurve != null)
                {
                    arcCurve.RadiusX = Math.Abs(arcCurve.RadiusX * scaleX);
                    arcCurve.RadiusY = Math.Abs(arcCurve.RadiusY * scaleY);
                }
                else
                {
                    ellipticArc.RadiusX = Math.Abs(ellipticArc.RadiusX * scaleX);
                    ellipticArc.RadiusY = Math.Abs(ellipticArc.RadiusY * scaleY);
                }
                shape.Invalidate();
                Pnt arcCenterAfter = _GetEntityWorldCenter(entity);
                body.Position = new Pnt(
                    body.Position.X + center.X + scaleX * (arcCenterBefore.X - center.X) - arcCenterAfter.X,
                    body.Position.Y + center.Y + scaleY * (arcCenterBefore.Y - center.Y) - arcCenterAfter.Y,
                    body.Position.Z);
                body.RaiseVisualChanged();
                return;
            }

            // Rebuilds the sketch's point dictionary with every point scaled in world space,
            // keeping the point ids.
            Sketch sketchShape = shape as Sketch;
            if (sketchShape != null)
            {
                Trsf trsf5 = body.GetTransformation();
                Trsf invTrsf5 = trsf5.Inverted();

                Dictionary<int, Pnt2d> scaledPts = new Dictionary<int, Pnt2d>();
                foreach (var kv in sketchShape.Points)
                {
                    Pnt2d pLocal = kv.Value;
                    Pnt pWorld = new Pnt(pLocal.X, pLocal.Y, 0).Transformed(trsf5);
                    double dx = pWorld.X - center.X;
                    double dy = pWorld.Y - center.Y;
                    double newX = center.X + dx * scaleX;
                    double newY = center.Y + dy * scaleY;
                    Pnt pWorldNew = new Pnt(newX, newY, pWorld.Z);
                    Pnt pLocalNew = pWorldNew.Transformed(invTrsf5);
                    scaledPts[kv.Key] = new Pnt2d(pLocalNew.X, pLocalNew.Y);
                }
                sketchShape.Points = scaledPts;
                return;
            }
        }

        /// <summary>
        /// Same editor and box-action lookup as _SwitchToBoxLiveActionRotateMode, but it sets Scale
        /// mode and assigns BoxType = AABB directly. A missing link in the chain ends the method
        /// silently.
        /// </summary>
        private void _SwitchToBoxLiveActionAABBMode()
        {
            var workspaceController = InteractiveContext.Current?.WorkspaceController;
            if (workspaceController == null)
                return;

            var editor = workspaceController.CurrentEditor;
            if (editor == null)
                return;

            // Find BoxScaleLiveAction in the editor
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var boxScaleField = editor.GetType().GetField("_ScaleAction", flags);

            // If not found directly, check if it's a BodyEditor with a selected editor
            if (boxScaleField == null && editor.GetType().Name == "BodyEditor")
            {
                var shapePanelField = editor.GetType().GetField("_ShapePanel", flags);
                if (shapePanelField != null)
                {
                    var shapePanel = shapePanelField.GetValue(editor);
                    if (shapePanel != null)
                    {
                        var selectedEditorProp = shapePanel.GetType().GetProperty("SelectedEditor");
                        if (selectedEditorProp != null)
                        {
                            var selectedEditor = selectedEditorProp.GetValue(shapePanel);
                            if (selectedEditor != null)
                            {
                                boxScaleField = selectedEditor.GetType().GetField("_ScaleAction", flags);
                                if (boxScaleField != null)
                                {
                                    editor = selectedEditor as Editor;
                                }
                            }
                        }
                    }
                }
            }

            if (boxScaleField != null)
            {
                var boxScale = boxScaleField.GetValue(editor) as BoxScaleLiveAction;
                if (boxScale != null)
                {
                    // Switch to Scale mode
                    if (boxScale.CurrentMode != BoxScaleLiveAction.OperationMode.Scale)
                    {
                        var modeProp = typeof(BoxScaleLiveAction).GetProperty("CurrentMode");
                        if (modeProp != null)
                        {
                            modeProp.SetValue(boxScale, BoxScaleLiveAction.OperationMode.Scale);
                        }
                    }

                    // Switch to AABB mode
                    boxScale.BoxType = BoxScaleLiveAction.BoundingBoxType.AABB;

                    // Invalidate to update the box appearance
                    workspaceController.Invalidate(false, false);
                }
            }
        }
        #endregion

        #region Rotate
        /// <summary>
        /// Rotates the selection about a vertical axis through a centre taken from the rotate
        /// boxes. The bounds are measured fresh here rather than taken from
        /// _CurrentSelectionBounds. The angle box is in degrees and there is no early exit for
        /// zero. Afterwards the live box switches to rotate mode at the same centre.
        /// </summary>
        private void _DoRotate(bool isCopy)
        {
            var workspaceController = InteractiveContext.Current?.WorkspaceController;
            if (!_CanTransformCurrentSelection(workspaceController))
            {
                return;
            }

            var selection = workspaceController.Selection.SelectedEntities;
            double angle = RotAngle.Value * Math.PI / 180.0;
            Pnt center = Pnt.Origin;

            Bnd_Box tempBounds = new Bnd_Box();
            foreach (var entity in selection)
            {
                if (entity is Body body) _AddBodyWorldBounds(body, tempBounds);
            }

            // Nothing measurable (no bodies, or a void box) means no rotation and no mode switch.
            if (tempBounds.IsVoid()) return;

            double txMin = 0, tyMin = 0, tzMin = 0, txMax = 0, tyMax = 0, tzMax = 0;
            tempBounds.Get(ref txMin, ref tyMin, ref tzMin, ref txMax, ref tyMax, ref tzMax);

            double zCenter = (tzMin + tzMax) / 2.0;

            if (RotateRelativeCheck.IsChecked == true)
            {
                double cx = (txMin + txMax) / 2.0;
                double cy = (tyMin + tyMax) / 2.0;
                // Relative mode halves the displayed value to undo the doubling done when it was
                // shown. For example, bounds x 0..40 and RotCenterX 40 give offset 20, so the
                // centre X is 40, the right edge.
                double offsetX = _FromDisplayUnits(RotCenterX.Value) / 2.0;
                double offsetY = _FromDisplayUnits(RotCenterY.Value) / 2.0;
                center = new Pnt(cx + offsetX, cy + offsetY, zCenter);
            }
            else
            {
                // Absolute mode takes the typed coordinates as the centre, converted to
                // millimetres; Z is always the middle of the bounds.
                double cx = _FromDisplayUnits(RotCenterX.Value);
                double cy = _FromDisplayUnits(RotCenterY.Value);
                center = new Pnt(cx, cy, zCenter);
            }

            // The axis runs along DZ through the centre, so only the XY arrangement changes.
            Ax1 rotationAxis = new Ax1(center, Dir.DZ);

            // A copy duplicates first and rotates only the new bodies; the original selection
            // stays where it was.
            if (isCopy)
            {
                using (new ProcessingScope(null, "Rotate Copy Objects"))
                {
                    List<Guid> originalGuids = selection.Select(e => e.Guid).ToList();
                    WorkspaceCommands.DuplicateEntity.Execute();
                    var newSelection = InteractiveContext.Current.WorkspaceController.Selection.SelectedEntities;
                    if (newSelection != null && newSelection.Any())
                    {
                        // Copies are told apart from the originals by Guid, so only entities
                        // created by the duplicate command are rotated.
                        var copiedEntities = newSelection.Where(c => !originalGuids.Contains(c.Guid)).ToList();
                        if (copiedEntities.Any())
                        {
                            foreach (var entity in copiedEntities)
                            {
                                if (entity is Body body) TransformUtils.Rotate(body, rotationAxis, angle);
                            }
                            InteractiveContext.Current.UndoHandler.Commit();
                            InteractiveContext.Current.WorkspaceController.Invalidate(false, false);
                            // The copies become the selection, so the next operation acts on them.
                            InteractiveContext.Current.WorkspaceController.Selection.SelectEntities(copiedEntities);
                        }
                    }
                }
            }
            else
            {
                // In-place rotation turns every selected Body, then commits and refreshes the
                // panel values.
                using (new ProcessingScope(null, "Rotate Objects"))
                {
                    foreach (var entity in selection)
                    {
                        if (entity is Body body) TransformUtils.Rotate(body, rotationAxis, angle);
                    }
                    InteractiveContext.Current.UndoHandler.Commit();
                    InteractiveContext.Current.WorkspaceController.Invalidate(false, false);
                    _UpdateState();
                }
            }

            _SwitchToBoxLiveActionRotateMode(center);
        }
        #endregion

        #region Move
        /// <summary>
        /// Moves the selection so the chosen anchor of its fresh bounds reaches the typed point, or
        /// by the typed offset in relative mode. A displacement under 1e-6 on both axes does
        /// nothing unless copying. Afterwards the live box goes back to scale mode with an
        /// axis-aligned box.
        /// </summary>
        private void _DoTransform(bool isCopy)
        {
            var workspaceController = InteractiveContext.Current?.WorkspaceController;
            if (!_CanTransformCurrentSelection(workspaceController))
            {
                return;
            }

            var selection = workspaceController.Selection.SelectedEntities;
            double dx = 0, dy = 0;

            Bnd_Box tempBounds = new Bnd_Box();
            foreach (var entity in selection)
            {
                if (entity is Body body) _AddBodyWorldBounds(body, tempBounds);
            }

            // No measurable selection means no move and no mode switch.
            if (tempBounds.IsVoid()) return;

            double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
            tempBounds.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

            double startX = 0, startY = 0;
            string tag = _CurrentAnchorTag;

            // Same tag rules as _UpdateAnchorPoint, applied to bounds measured now rather than the
            // stored ones.
            if (tag.Contains("Left")) startX = xMin;
            else if (tag.Contains("Right")) startX = xMax;
            else startX = (xMin + xMax) / 2.0;

            if (tag.Contains("Top")) startY = yMax;
            else if (tag.Contains("Bottom")) startY = yMin;
            else startY = (yMin + yMax) / 2.0;

            Pnt anchorPoint = new Pnt(startX, startY, (zMin + zMax) / 2.0);

            // Relative mode uses the typed values directly as the displacement in millimetres.
            if (RelativeCheck.IsChecked == true)
            {
                dx = _FromDisplayUnits(ValX.Value);
                dy = _FromDisplayUnits(ValY.Value);
            }
            else
            {
                double inputX = _FromDisplayUnits(ValX.Value);
                double inputY = _FromDisplayUnits(ValY.Value);
                // Absolute mode moves the anchor onto the typed point. For example, bounds x
                // 10..30 with a "Left" anchor at 10 and 50 typed give dx 40.
                dx = inputX - anchorPoint.X;
                dy = inputY - anchorPoint.Y;
            }

            if (Math.Abs(dx) < 1e-6 && Math.Abs(dy) < 1e-6 && !isCopy) return;

            Vec translationVec = new Vec(dx, dy, 0);

            // The copy path duplicates and then moves every Body in the resulting selection, so it
            // relies on that selection holding only the copies.
            if (isCopy)
            {
                using (new ProcessingScope(null, "Move Objects"))
                {
                    WorkspaceCommands.DuplicateEntity.Execute();
                    var newSelection = InteractiveContext.Current.WorkspaceController.Selection.SelectedEntities;
                    if (newSelection != null && newSelection.Any())
                    {
                        foreach (var entity in newSelection)
                        {
                            if (entity is Body body) body.Position = body.Position.Translated(translationVec);
                        }
                        InteractiveContext.Current.UndoHandler.Commit();
                        InteractiveContext.Current.WorkspaceController.Invalidate(false, false);
                        InteractiveContext.Current.WorkspaceController.Selection.SelectEntities(newSelection);
                    }
                }
                // Refreshes after the copy scope has ended, whether or not any copy was made.
                _UpdateState();
            }
            else
            {
                using (new ProcessingScope(null, "Move Objects"))
                {
                    // Try the relief stock translation first, otherwise move each body.
                    var movable = selection.OfType<Body>().ToArray();
                    // Relief stock translation is tried first for the whole set; only when it
                    // reports false is each body's Position shifted by the same vector.
                    if (!TransformUtils.TryTranslateReliefStock(movable, translationVec, out bool supported))
                    {
                        foreach (var body in movable)
                        {
                            body.Position = body.Position.Translated(translationVec);
                        }
                    }
                }
                InteractiveContext.Current.UndoHandler.Commit();
                InteractiveContext.Current.WorkspaceController.Invalidate(false, false);
                _UpdateState();
            }

            // Switch the Box scale action back to AABB mode after move operation
            _SwitchToBoxLiveActionAABBMode();
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Walks the visual tree depth first and lazily, yielding every descendant of type T,
        /// including those nested inside other matches; a null root yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                        yield return (T)child;
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                        yield return childOfChild;
                }
            }
        }

        /// <summary>
        /// A tool change matters because any active tool disables transforming. An editor change
        /// resubscribes to the new editor's box action at ContextIdle, after higher-priority
        /// dispatcher work has finished.
        /// </summary>
        private void _OnWorkspaceControllerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WorkspaceController.CurrentTool))
            {
                _UpdateState();
            }
            else if (e.PropertyName == nameof(WorkspaceController.CurrentEditor))
            {
                // Editor changed, re-subscribe to BoxScaleLiveAction
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _SubscribeToBoxScaleAction();
                }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// Finds the live box action of the current editor: for a "BodyEditor" it looks in the
        /// shape panel's SelectedEditor, and otherwise in the editor itself. It hooks
        /// BoxTypeChanged by reflection and reads BoxType once. With no editor, the previous
        /// subscription is kept; the same action as before is left untouched.
        /// </summary>
        private void _SubscribeToBoxScaleAction()
        {
            var editor = InteractiveContext.Current?.WorkspaceController?.CurrentEditor;
            if (editor == null)
                return;

            Editor actualEditor = null;
            // In this method a BodyEditor's own "_ScaleAction" field is never checked, only the
            // sub-editor's.
            if (editor.GetType().Name == "BodyEditor")
            {
                var shapePanelField = editor.GetType().GetField("_ShapePanel", BindingFlags.NonPublic | BindingFlags.Instance);
                if (shapePanelField != null)
                {
                    var shapePanel = shapePanelField.GetValue(editor);
                    if (shapePanel != null)
                    {
                        var selectedEditorProp = shapePanel.GetType().GetProperty("SelectedEditor");
                        if (selectedEditorProp != null)
                        {
                            actualEditor = selectedEditorProp.GetValue(shapePanel) as Editor;
                        }
                    }
                }
            }
            else
            {
                actualEditor = editor;
            }

            if (actualEditor == null)
                return;

            var boxScaleField = actualEditor.GetType().GetField("_ScaleAction", BindingFlags.NonPublic | BindingFlags.Instance);
            if (boxScaleField != null)
            {
                var boxScaleObj = boxScaleField.GetValue(actualEditor);
                if (boxScaleObj is BoxScaleLiveAction boxScale)
                {
                    // Unsubscribe from previous action
                    if (_activeBoxScaleAction != boxScaleObj)
                    {
                        // The old action is released before the new one is stored and hooked, so
                        // at most one action ever calls back into this control.
                        _UnsubscribeFromBoxScaleAction();
                        _activeBoxScaleAction = boxScaleObj;

                        var eventInfo = boxScaleObj.GetType().GetEvent("BoxTypeChanged");
                        if (eventInfo != null)
                        {
                            var method = GetType().GetMethod("_OnBoxTypeChanged", BindingFlags.NonPublic | BindingFlags.Instance);
                            if (method != null)
                            {
                                // The event's handler type must match _OnBoxTypeChanged's
                                // signature (BoxScaleLiveAction, BoundingBoxType);
                                // Delegate.CreateDelegate throws ArgumentException when it cannot
                                // bind.
                                var handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, method);
                                eventInfo.AddEventHandler(boxScaleObj, handler);
                            }
                        }

                        // Initial fetch
                        var prop = boxScaleObj.GetType().GetProperty("BoxType");
                        // The initial read lets the scale panel use the right box type before any
                        // BoxTypeChanged event arrives.
                        if (prop != null)
                        {
                            var val = prop.GetValue(boxScaleObj);
                            if (val != null) _currentBoundingBoxType = (BoxScaleLiveAction.BoundingBoxType)val;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the handler added in _SubscribeToBoxScaleAction and forgets the action.
        /// </summary>
        private void _UnsubscribeFromBoxScaleAction()
        {
            if (_activeBoxScaleAction != null)
            {
                var eventInfo = _activeBoxScaleAction.GetType().GetEvent("BoxTypeChanged");
                if (eventInfo != null)
                {
                    var method = GetType().GetMethod("_OnBoxTypeChanged", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (method != null)
                    {
                        // A newly created delegate for the same target and method compares equal
                        // to the one added, so RemoveEventHandler detaches it.
                        var handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, method);
                        eventInfo.RemoveEventHandler(_activeBoxScaleAction, handler);
                    }
                }
                _activeBoxScaleAction = null;
            }
        }

        /// <summary>
        /// The name is looked up as a string by reflection, so renaming the method or changing its
        /// parameters silently stops box-type updates. The field changes at once, while the refresh
        /// is queued on the dispatcher.
        /// </summary>
        private void _OnBoxTypeChanged(BoxScaleLiveAction sender, BoxScaleLiveAction.BoundingBoxType args)
        {
            _currentBoundingBoxType = args;

            // Defer the update to avoid re-entrancy issues or conflicts with property invalidation
            // AND ensuring it happens AFTER any selection-based updates that might differ from this one.
            Dispatcher.BeginInvoke(new Action(() => {
                _UpdateState();
            }));
        }

        /// <summary>
        /// Reads nominal sizes by property name. A DimensionX/DimensionY pair is taken as width and
        /// height; otherwise RadiusX or Radius and RadiusY or Radius give diameters, for example
        /// Radius 5 gives 10 by 10. The properties are cast to double, so they must be of that
        /// type.
        /// </summary>
        private bool _TryGetShapeDimensions(TELVIBEX.Core.Shapes.Shape shape, out double width, out double height)
        {
            width = 0.0;
            height = 0.0;
            if (shape == null) return false;

            var type = shape.GetType();
            var dimXProp = type.GetProperty("DimensionX");
            var dimYProp = type.GetProperty("DimensionY");

            // Both properties are needed; a shape with only one of them falls through to the
            // radius lookup.
            if (dimXProp != null && dimYProp != null)
            {
                width = (double)dimXProp.GetValue(shape);
                height = (double)dimYProp.GetValue(shape);
                return true;
            }
            // Also support RadiusX or Radius + RadiusY or Radius
            var radXProp = type.GetProperty("RadiusX") ?? type.GetProperty("Radius");
            // When only RadiusX exists, ry below falls back to rx, so the result is square.
            var radYProp = type.GetProperty("RadiusY") ?? type.GetProperty("Radius");     
            if (radXProp != null)
            {
                double rx = (double)radXProp.GetValue(shape);
                // For example, RadiusX 6 and RadiusY 3 give 12 by 6.
                double ry = radYProp != null ? (double)radYProp.GetValue(shape) : rx;       
                width = rx * 2.0;
                height = ry * 2.0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the oriented size. A 2D shape uses its local bounds, which ignore the body's
        /// rotation, and falls back to a 0.01 square that still counts as success. Other shapes are
        /// measured by an OBB from their transformed BRep, and any exception is treated as failure.
        /// </summary>
        private bool _TryGetOBBDimensions(TELVIBEX.Core.Topology.Body body, out double width, out double height)
        {
            width = 0;
            height = 0;
            // The local bounds of a 2D shape are the rotation-free box, which is what OBB mode
            // wants for a rotated body.
            if (body?.Shape is Shape2D shape2D)
            {
                // If lightweight bounds fail (e.g., FreehandCurve with null points),
                // fall back to a small default dimension.
                if (LightweightBoundsHelper.TryGetShapeLocalBounds(shape2D, out var x0, out var y0, out var x1, out var y1))
                {
                    width = x1 - x0;
                    height = y1 - y0;
                }
                else
                {
                    // Shape has no valid geometry yet; use minimal default
                    width = 0.01;
                    height = 0.01;
                }
                return true;
            }
            var shape = body.GetTransformedBRep(false);
            if (shape == null || shape.IsNull()) return false;
            try
            {
                var obb = new Bnd_OBB();
                BRepBndLib.AddOBB(shape, obb);
                if (obb.IsVoid()) return false;
                // The OBB reports half sizes along its own axes, so they are doubled into full
                // extents.
                width = obb.XHSize() * 2;
                height = obb.YHSize() * 2;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only grows the given box. It uses the lightweight world box when available; a 2D shape
        /// without one adds just its position, a single point. Other shapes add their transformed
        /// BRep, trying the closer AddClose first and falling back to Add when that throws.
        /// </summary>
        private static void _AddBodyWorldBounds(Body body, Bnd_Box box)
        {
            if (LightweightBoundsHelper.TryGetWorldBox(body, out var analytic))
            {
                box.Add(analytic.CornerMin());
                box.Add(analytic.CornerMax());
                return;
            }
            // For a 2D shape like this, the box can stay a single point, so width and height may
            // be zero.
            if (body?.Shape is Shape2D)
            {
                // 2D shapes without lightweight bounds contribute their position only.
                box.Add(body.Position);
                return;
            }

            var shape = body?.GetTransformedBRep(false);
            if (shape == null || shape.IsNull()) return;
            // A failure in AddClose falls back to the plain BRepBndLib.Add for the same shape.
            try { BRepBndLib.AddClose(shape, box); }
            catch { BRepBndLib.Add(shape, box); }
        }

        /// <summary>
        /// Returns the world axis-aligned size by the same three tiers as _AddBodyWorldBounds,
        /// except that a 2D shape without bounds reports a 0.01 square. Exceptions while measuring
        /// the BRep are treated as failure.
        /// </summary>
        private bool _TryGetAABBDimensions(TELVIBEX.Core.Topology.Body body, out double width, out double height)
        {
            width = 0;
            height = 0;
            if (LightweightBoundsHelper.TryGetWorldBox(body, out var bounds))
            {
                var min = bounds.CornerMin();
                var max = bounds.CornerMax();
                width = max.X - min.X;
                height = max.Y - min.Y;
                return true;
            }
            if (body?.Shape is Shape2D)
            {
                // 2D shapes without bounds get a minimal default size.
                width = 0.01;
                height = 0.01;
                return true;
            }
            var shape = body.GetTransformedBRep(false);
            if (shape == null || shape.IsNull()) return false;
            try
            {
                var bounds2 = new Bnd_Box();
                try { BRepBndLib.AddClose(shape, bounds2); }
                catch { BRepBndLib.Add(shape, bounds2); }
                if (bounds2.IsVoid()) return false;
                double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                bounds2.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
                width = xMax - xMin;
                height = yMax - yMin;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the direction of the body's local X axis within world XY, in degrees within
        /// (-180, 180]. For example, a 90° turn about Z gives xDir (0, 1) and therefore 90; any
        /// tilt out of the plane is ignored.
        /// </summary>
        private double _GetRotationAngle(Quaternion rotation)
        {
            var axes = rotation.ToAx3(Pnt.Origin);
            var xDir = axes.XDirection;
            return Math.Atan2(xDir.Y, xDir.X) * 180.0 / Math.PI;
        }
        #endregion

        #region Mirror
        /// <summary>
        /// With the lock on, a new X percentage is copied into Y; the guard keeps that write from
        /// bouncing back, and finally releases it even if the write throws.
        /// </summary>
        private void MirrorRatioX_ValueChanged(object sender, EventArgs e)
        {
            if (_IsMirrorRatioUpdating || MirrorLockRatio?.IsChecked != true || MirrorRatioY == null)
                return;

            _IsMirrorRatioUpdating = true;
            try
            {
                MirrorRatioY.Value = MirrorRatioX.Value;
            }
            finally
            {
                _IsMirrorRatioUpdating = false;
            }
        }

        /// <summary>
        /// Same as the X handler in the other direction: with the lock on, Y is copied into X under
        /// the guard.
        /// </summary>
        private void MirrorRatioY_ValueChanged(object sender, EventArgs e)
        {
            if (_IsMirrorRatioUpdating || MirrorLockRatio?.IsChecked != true || MirrorRatioX == null)
                return;

            _IsMirrorRatioUpdating = true;
            try
            {
                MirrorRatioX.Value = MirrorRatioY.Value;
            }
            finally
            {
                _IsMirrorRatioUpdating = false;
            }
        }

        /// <summary>
        /// Turning the lock on makes Y equal X immediately; turning it off changes nothing.
        /// </summary>
        private void MirrorLockRatio_Changed(object sender, RoutedEventArgs e)
        {
            if (MirrorLockRatio?.IsChecked != true || MirrorRatioX == null || MirrorRatioY == null)
                return;

            _IsMirrorRatioUpdating = true;
            try
            {
                MirrorRatioY.Value = MirrorRatioX.Value;
            }
            finally
            {
                _IsMirrorRatioUpdating = false;
            }
        }

        /// <summary>
        /// Enables the "MirrorAnchor" radio buttons inside MirrorPanel only while the anchor option
        /// is checked.
        /// </summary>
        private void UseMirrorAnchorCheck_Changed(object sender, RoutedEventArgs e)
        {
            bool isEnabled = UseMirrorAnchorCheck.IsChecked == true;
            if (MirrorPanel != null)
            {
                foreach (var rb in FindVisualChildren<RadioButton>(MirrorPanel))
                {
                    if (rb.GroupName == "MirrorAnchor")
                    {
                        rb.IsEnabled = isEnabled;
                    }
                }
            }
        }

        /// <summary>
        /// Records the mirror anchor tag, falling back to "MiddleCenter", and recomputes the mirror
        /// anchor point.
        /// </summary>
        private void MirrorAnchor_Checked(object sender, RoutedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb != null && rb.IsChecked == true)
            {
                _CurrentMirrorAnchorTag = rb.Tag as string ?? "MiddleCenter";
                _UpdateMirrorAnchorPoint();
            }
        }

        /// <summary>
        /// Uses the same tag rules as the other anchors. _UpdateState does not call it; it runs
        /// only when a mirror anchor button is checked, so the point reflects the bounds at that
        /// moment.
        /// </summary>
        private void _UpdateMirrorAnchorPoint()
        {
            if (_CurrentSelectionBounds == null || _CurrentSelectionBounds.IsVoid())
            {
                _CurrentMirrorAnchorPoint = Pnt.Origin;
                return;
            }

            double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
            _CurrentSelectionBounds.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

            string tag = _CurrentMirrorAnchorTag;
            double px, py;
            double pz = (zMin + zMax) / 2.0;

            if (tag.Contains("Left")) px = xMin;
            else if (tag.Contains("Right")) px = xMax;
            else px = (xMin + xMax) / 2.0;

            if (tag.Contains("Top")) py = yMax;
            else if (tag.Contains("Bottom")) py = yMin;
            else py = (yMin + yMax) / 2.0;

            _CurrentMirrorAnchorPoint = new Pnt(px, py, pz);
        }

        private void FlipHorizontal_Click(object sender, RoutedEventArgs e)
        {
            // Flip state is read when the mirror is applied
        }

        private void FlipVertical_Click(object sender, RoutedEventArgs e)
        {
            // Flip state is read when the mirror is applied
        }

        /// <summary>
        /// Mirror ratios are percentages, and the flip toggle buttons are read here at apply time.
        /// </summary>
        private void MirrorApply_Click(object sender, RoutedEventArgs e)
        {
            UpdateBindingSource(MirrorRatioX);
            UpdateBindingSource(MirrorRatioY);
            bool flipX = FlipHorizontalButton.IsChecked == true;
            bool flipY = FlipVerticalButton.IsChecked == true;
            _DoMirror(false, flipX, flipY);
        }

        private void MirrorApplyCopy_Click(object sender, RoutedEventArgs e)
        {
            UpdateBindingSource(MirrorRatioX);
            UpdateBindingSource(MirrorRatioY);
            bool flipX = FlipHorizontalButton.IsChecked == true;
            bool flipY = FlipVerticalButton.IsChecked == true;
            _DoMirror(true, flipX, flipY);
        }

        /// <summary>
        /// Mirrors or rescales the selection. The percentages become factors and a flip forces a
        /// factor negative. In-place mirroring works about one shared centre; a copy is duplicated
        /// in one undo step and mirrored in a second one.
        /// </summary>
        private void _DoMirror(bool isCopy, bool flipX, bool flipY)
        {
            var workspaceController = InteractiveContext.Current?.WorkspaceController;
            if (!_CanTransformCurrentSelection(workspaceController))
            {
                return;
            }

            var selection = workspaceController.Selection.SelectedEntities;
            // Percent to factor: 100 gives 1, 50 gives 0.5.
            double ratioX = MirrorRatioX.Value / 100.0;
            double ratioY = MirrorRatioY.Value / 100.0;

            // A flip keeps the magnitude but forces a negative sign, and 0% is treated as 100%.
            // For example, 50 with a horizontal flip gives -0.5, and 0 with a flip gives -1.
            if (flipX)
            {
                ratioX = -Math.Abs(ratioX == 0.0 ? 1.0 : ratioX);
            }
            if (flipY)
            {
                ratioY = -Math.Abs(ratioY == 0.0 ? 1.0 : ratioY);
            }

            // A factor near zero on either axis would collapse the shape, so the mirror is
            // refused.
            if (Math.Abs(ratioX) < 1e-6 || Math.Abs(ratioY) < 1e-6)
            {
                return;
            }

            // No flip, both factors at 1 and no copy means nothing to do.
            if (!flipX && !flipY && Math.Abs(ratioX - 1.0) < 1e-9 && Math.Abs(ratioY - 1.0) < 1e-9 && !isCopy)
            {
                return;
            }

            // The centre is the mirror anchor when that option is on, otherwise the middle of the
            // shared bounds, and the origin only when those are void.
            Pnt center = Pnt.Origin;
            if (UseMirrorAnchorCheck.IsChecked == true)
            {
                center = _CurrentMirrorAnchorPoint;
            }
            else if (_CurrentSelectionBounds != null && !_CurrentSelectionBounds.IsVoid())
            {
                double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                _CurrentSelectionBounds.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
                center = new Pnt((xMin + xMax) / 2.0, (yMin + yMax) / 2.0, (zMin + zMax) / 2.0);
            }

            // In the copy path without the anchor option, each copy mirrors about its own world
            // centre, so every copy flips in place.
            if (isCopy)
            {
                List<InteractiveEntity> newEntities;
                // Duplication and clean-up are committed on their own, before the mirror scope
                // below commits again.
                using (new ProcessingScope(null, "Mirror Copy: Duplicate"))
                {
                    List<Guid> originalGuids = selection.Select(en => en.Guid).ToList();
                    WorkspaceCommands.DuplicateEntity.Execute();
                    var dupSelection = InteractiveContext.Current.WorkspaceController.Selection.SelectedEntities;
                    // If the duplicate produced nothing, the scope is committed and the mirror
                    // stops.
                    if (dupSelection == null || !dupSelection.Any())
                    {
                        InteractiveContext.Current.UndoHandler.Commit();
                        return;
                    }
                    newEntities = dupSelection.Where(c => !originalGuids.Contains(c.Guid)).ToList();
                    if (!newEntities.Any())
                    {
                        InteractiveContext.Current.UndoHandler.Commit();
                        return;
                    }

                    // Fix duplicated shapes: reset properties
                    var originals = selection.OfType<Body>().ToList();
                    // Copies and originals are paired by list position, bounded by the shorter
                    // list; the copy's shape fields are reset and then restored from its original.
                    for (int i = 0; i < newEntities.Count && i < originals.Count; i++)
                    {
                        if (newEntities[i] is Body body && body.Shape != null)
                        {
                            _FixDuplicatedPolygon(body.Shape);
                            _CopySkewAngleFromOriginal(originals[i].Shape, body.Shape);
                            body.Shape.Invalidate();
                            body.RaiseVisualChanged();
                        }
                    }

                    // Called just before the first commit, while still inside the duplicate scope.
                    _CollapseToSketchIfNeeded(newEntities);
                    InteractiveContext.Current.UndoHandler.Commit();
                }

                // Apply the mirror in a separate scope.
                if (!newEntities.Any()) return;
                // The mirror of the copies runs in its own processing scope and ends by selecting
                // the copies.
                using (new ProcessingScope(null, "Mirror Copy Objects"))
                {
                    // With the anchor option, all copies mirror about the shared anchor; without
                    // it, each copy uses its own world box centre.
                    bool usePureMirror = UseMirrorAnchorCheck.IsChecked == true;
                    foreach (var entity in newEntities)
                    {
                        // Copies always go through the scale-based path (preferPureMirror false),
                        // never the body-level pure mirror.
                        Pnt entityCenter = usePureMirror ? center : _GetEntityWorldCenter(entity);
                        ApplyMirrorTransform(entity, ratioX, ratioY, entityCenter, preferPureMirror: false, skipPositionCompensation: false);
                    }
                    InteractiveContext.Current.UndoHandler.Commit();
                    InteractiveContext.Current.WorkspaceController.Invalidate(false, false);
                    InteractiveContext.Current.WorkspaceController.Selection.SelectEntities(newEntities);
                }
            }
            else
            {
                // In-place mirroring uses the shared centre and allows the body-level pure mirror
                // for a plain flip.
                using (new ProcessingScope(null, "Mirror Objects"))
                {
                    _CollapseToSketchIfNeeded(selection);

                    // Every selected entity is passed on; ApplyMirrorTransform ignores anything
                    // that is not a Body with a shape.
                    foreach (var entity in selection)
                    {
                        ApplyMirrorTransform(entity, ratioX, ratioY, center, preferPureMirror: true);
                    }
                    InteractiveContext.Current.UndoHandler.Commit();
                    InteractiveContext.Current.WorkspaceController.Invalidate(false, false);
                    _UpdateState();
                }
            }
        }

        /// <summary>
        /// Hook called before mirroring; it performs no conversion.
        /// </summary>
        private void _CollapseToSketchIfNeeded(IReadOnlyList<InteractiveEntity> entities)
        {
        }

        /// <summary>
        /// Resets the ratio, rotation and offset fields of a duplicated polygon whose
        /// points are shrunk or whose inner radius ratio differs from its default.
        /// </summary>
        private static void _FixDuplicatedPolygon(Shape shape)
        {
            if (shape is not Polygon poly) return;

            // Determine whether the polygon points are shrunk
            var vec1 = new Vec2d(poly.Point0, poly.Point1);
            var vec2 = new Vec2d(poly.Point0, poly.Point3);
            // For an unshrunk polygon, the edges from Point0 to Point1 and from Point0 to Point3
            // are perpendicular. A dot product above 1e-6 marks them as not perpendicular, for
            // example (0,0)→(10,0) against (0,0)→(0,10) gives 0 and is not shrunk.
            bool isShrunk = Math.Abs(vec1.Dot(vec2)) > 1e-6;

            double defaultInnerRatio = poly.DefaultInnerRadiusRatio;
            // Compares the effective inner radius ratio against the polygon's default, with a
            // tolerance of 1e-6.
            bool innerRatioMismatch = Math.Abs(poly.EffectiveInnerRadiusRatio - defaultInnerRatio) > 1e-6;

            if (isShrunk || innerRatioMismatch)
            {
                // Each private field is written only if it exists, and any exception is swallowed,
                // so a failure part way leaves the fields already written in their reset state.
                try
                {
                    var polyType = typeof(TELVIBEX.Core.Shapes.Polygon);
                    var bindingFlags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;

                    // Reset InnerRadiusRatio to -1
                    var innerRatioField = polyType.GetField("_InnerRadiusRatio", bindingFlags);
                    if (innerRatioField != null)
                    {
                        innerRatioField.SetValue(poly, -1.0);
                    }

                    // Reset OuterRadiusRatio to 1
                    var outerRatioField = polyType.GetField("_OuterRadiusRatio", bindingFlags);
                    if (outerRatioField != null)
                    {
                        outerRatioField.SetValue(poly, 1.0);
                    }

                    var rotAngleField = polyType.GetField("_RotationAngle", bindingFlags);
                    if (rotAngleField != null)
                    {
                        rotAngleField.SetValue(poly, 0.0);
                    }

                    var innerRotOffsetField = polyType.GetField("_InnerRotationOffset", bindingFlags);
                    if (innerRotOffsetField != null)
                    {
                        innerRotOffsetField.SetValue(poly, double.NaN);
                    }

                    var innerRatiosField = polyType.GetField("_InnerRadiusRatios", bindingFlags);
                    if (innerRatiosField != null)
                    {
                        innerRatiosField.SetValue(poly, null);
                    }

                    var innerRotOffsetsField = polyType.GetField("_InnerRotationOffsets", bindingFlags);
                    if (innerRotOffsetsField != null)
                    {
                        innerRotOffsetsField.SetValue(poly, null);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Writes one named field when the type declares it, and logs any failure to the console
        /// instead of throwing.
        /// </summary>
        private static void _ResetField(Type t, object instance, System.Reflection.BindingFlags flags, string fieldName, object defaultValue)
        {
            try
            {
                var f = t.GetField(fieldName, flags);
                if (f != null)
                {
                    f.SetValue(instance, defaultValue);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"_ResetField {fieldName} failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets an ellipse's CenterPoint / RimPoint1 / RimPoint2 from a center and a pair
        /// of conjugate semi-diameter vectors, using the Rytz construction to find the principal axes.
        /// </summary>
        private static void _ApplyRytzToEllipse(TELVIBEX.Core.Shapes.Ellipse ellipse,
            Pnt2d center, Vec2d v1, Vec2d v2)
        {
            // v1 and v2 are conjugate semi-diameters; their squared lengths and their dot product
            // are all the construction needs.
            double a2 = v1.SquareMagnitude(); // a_orig^2
            double b2 = v2.SquareMagnitude(); // b_orig^2
            double c = v1.Dot(v2);           // a_orig * b_orig * cos(θ)

            // Perpendicular conjugate vectors already are the principal semi-axes, so they are
            // used directly.
            if (Math.Abs(c) < 1e-9)
            {
                ellipse.CenterPoint = center;
                ellipse.RimPoint1 = center.Translated(v1);
                ellipse.RimPoint2 = center.Translated(v2);
                return;
            }

            double sumAB = a2 + b2;
            double absCross = Math.Abs(v1.Crossed(v2)); // a*b*sin(θ)
            // For conjugate semi-diameters, a² + b² equals |v1|² + |v2|² and a·b equals |v1 × v2|,
            // so a² and b² are the roots of λ² − Sλ + C² = 0. Max(0, …) absorbs rounding below
            // zero.
            double sqrtT = Math.Sqrt(Math.Max(0, sumAB * sumAB - 4 * absCross * absCross));

            // For example, v1 (1, 0) and v2 (1, 1) give S = 3 and C = 1, so the roots are 2.618
            // and 0.382 and the radii are 1.618 and 0.618, whose product equals the cross product
            // 1.
            double newAxisSq1 = (sumAB + sqrtT) / 2.0;
            double newAxisSq2 = (sumAB - sqrtT) / 2.0;
            double newRadX = Math.Sqrt(newAxisSq1);
            double newRadY = Math.Sqrt(Math.Max(0, newAxisSq2));

            double theta = 2.0 * c;
            double differenceAB = a2 - b2;
            // |v1·cosα + v2·sinα|² is largest where tan 2α = 2c / (a2 − b2), and Atan2 picks the
            // solution of that maximum.
            double alpha = 0.5 * Math.Atan2(theta, differenceAB);

            // Principal axis directions.
            Vec2d v_M = v1.Multiplied(Math.Cos(alpha)).Added(v2.Multiplied(Math.Sin(alpha)));
            // The minor direction is the same point a quarter turn later: α + 90° gives −v1·sinα +
            // v2·cosα.
            Vec2d v_m = v1.Multiplied(-Math.Sin(alpha)).Added(v2.Multiplied(Math.Cos(alpha)));

            // Scale to the computed axis lengths.
            if (newRadX > 1e-9)
                v_M = v_M.Normalized().Multiplied(newRadX);
            else
                v_M = new Vec2d(0, 0);

            // An axis of length 1e-9 or less becomes a zero vector, so its rim point sits on the
            // centre.
            if (newRadY > 1e-9)
                v_m = v_m.Normalized().Multiplied(newRadY);
            else
                v_m = new Vec2d(0, 0);

            // RimPoint1 receives the major semi-axis and RimPoint2 the minor one.
            ellipse.CenterPoint = center;
            ellipse.RimPoint1 = center.Translated(v_M);
            ellipse.RimPoint2 = center.Translated(v_m);
        }

        /// <summary>
        /// Mirrors or rescales one body by factors sx and sy around the centre. A plain flip goes
        /// to the body-level pure mirror when allowed, except for polygons and polylines. Otherwise
        /// shapes with ScaleX/ScaleY take absolute factors and toggle their mirror flags,
        /// point-based shapes reflect their points, and arcs and ellipses rescale their radii and
        /// then pure-mirror on a negative factor.
        /// </summary>
        private void ApplyMirrorTransform(InteractiveEntity entity, double sx, double sy, Pnt center, bool preferPureMirror = true, bool skipPositionCompensation = false)
        {
            Body body = entity as Body;
            if (body == null || body.Shape == null) return;

            // A pure mirror means both factors have magnitude 1 and at least one is negative; for
            // example sx −1 and sy 1 qualify, while −1 and 0.5 do not.
            bool isPureMirror = Math.Abs(Math.Abs(sx) - 1.0) < 1e-9 && Math.Abs(Math.Abs(sy) - 1.0) < 1e-9 && (sx < 0 || sy < 0);

            bool isPolygon = body.Shape is Polygon;
            bool isPolyLine = body.Shape is PolyLine;

            // Polygons and polylines skip the body-level mirror and reach the point mapping below,
            // which reflects their geometry directly.
            if (isPureMirror && preferPureMirror && !isPolygon && !isPolyLine)
            {
                ApplyPureMirror(body, sx < 0, sy < 0, center);
                return;
            }

            Shape shape = body.Shape;
            Type shapeType = shape.GetType();
            PropertyInfo scaleXProp = shapeType.GetProperty("ScaleX");
            PropertyInfo scaleYProp = shapeType.GetProperty("ScaleY");

            // Both properties must be writable doubles; the sign of each factor is then carried by
            // the mirror flags rather than by the scale values.
            if (scaleXProp != null && scaleXProp.CanWrite && scaleYProp != null && scaleYProp.CanWrite && scaleXProp.PropertyType == typeof(double) && scaleYProp.PropertyType == typeof(double))
            {
                // Without the anchor option, the shape's own box centre is the point kept in
                // place.
                string localAnchorTag = UseMirrorAnchorCheck.IsChecked == true ? (_CurrentMirrorAnchorTag ?? "MiddleCenter") : "MiddleCenter";
                Pnt anchorBeforeMirror = _GetEntityAnchorPoint(entity, localAnchorTag);

                double oldScaleX = (double)scaleXProp.GetValue(shape);
                double oldScaleY = (double)scaleYProp.GetValue(shape);
                scaleXProp.SetValue(shape, oldScaleX * Math.Abs(sx));
                scaleYProp.SetValue(shape, oldScaleY * Math.Abs(sy));

                // The flag is toggled rather than set, so mirroring the same axis twice returns
                // the shape to its first state.
                if (sx < 0 && shapeType.GetProperty("IsMirrored") is PropertyInfo mirrorProp && mirrorProp.CanWrite && mirrorProp.PropertyType == typeof(bool))
                {
                    bool cur = (bool)mirrorProp.GetValue(shape);
                    mirrorProp.SetValue(shape, !cur);
                }
                // IsFlippedY is toggled only for a negative Y factor and only when the shape has a
                // writable bool property of that name.
                if (sy < 0 && shapeType.GetProperty("IsFlippedY") is PropertyInfo flipYProp && flipYProp.CanWrite && flipYProp.PropertyType == typeof(bool))
                {
                    bool cur = (bool)flipYProp.GetValue(shape);
                    flipYProp.SetValue(shape, !cur);
                }

                // The anchor is measured again after the shape changed, so the shift below cancels
                // the shape's own movement.
                shape.Invalidate();
                Pnt anchorAfterMirror = _GetEntityAnchorPoint(entity, localAnchorTag);
                
                // Move the entity back so the anchor position stays unchanged
                if (!skipPositionCompensation)
                {
                    // Unlike scaling, the anchor is held where it was rather than mapped about the
                    // centre, so the body stays in place and mirrors about its own anchor.
                    body.Position = new Pnt(body.Position.X + anchorBeforeMirror.X - anchorAfterMirror.X, body.Position.Y + anchorBeforeMirror.Y - anchorAfterMirror.Y, body.Position.Z);
                }

                body.RaiseVisualChanged();
                return;
            }

            // Points are reflected in world space about the centre and mapped back to local space,
            // so a negative factor swaps sides around the centre while position and rotation stay
            // unchanged.
            if (shape is Rectangle || shape is Polygon)
            {
                Trsf trsf = body.GetTransformation();
                Trsf invTrsf = trsf.Inverted();

                // Each point becomes centre + s·(p − centre) on each axis; with sx −1 and centre X
                // 0, a point at X 10 goes to X −10.
                Func<Pnt2d, Pnt2d> mirrorMap = (pLocal) =>
                {
                    Pnt pWorld = new Pnt(pLocal.X, pLocal.Y, 0).Transformed(trsf);
                    double dx = pWorld.X - center.X;
                    double dy = pWorld.Y - center.Y;
                    double newX = center.X + dx * sx;
                    double newY = center.Y + dy * sy;
                    Pnt pWorldNew = new Pnt(newX, newY, pWorld.Z);
                    Pnt pLocalNew = pWorldNew.Transformed(invTrsf);
                    return new Pnt2d(pLocalNew.X, pLocalNew.Y);
                };

                Rectangle rectShape = shape as Rectangle;
                if (rectShape != null)
                {
                    rectShape.Point0 = mirrorMap(rectShape.Point0);
                    rectShape.Point1 = mirrorMap(rectShape.Point1);
                    rectShape.Point2 = mirrorMap(rectShape.Point2);
                    rectShape.Point3 = mirrorMap(rectShape.Point3);
                }
                else
                {
                    Polygon polyShape = shape as Polygon;
                    if (polyShape != null)
                    {
                        polyShape.Point0 = mirrorMap(polyShape.Point0);
                        polyShape.Point1 = mirrorMap(polyShape.Point1);
                        polyShape.Point2 = mirrorMap(polyShape.Point2);
                        polyShape.Point3 = mirrorMap(polyShape.Point3);
                    }
                }

                body.RaiseVisualChanged();
                return;
            }

            // Reflects every polyline point with the same world-space map; an empty or null list
            // is kept but still refreshed.
            PolyLine polyLine = shape as PolyLine;
            if (polyLine != null)
            {
                Trsf trsf = body.GetTransformation();
                Trsf invTrsf = trsf.Inverted();
                Func<Pnt2d, Pnt2d> mirrorMap = (pLocal) =>
                {
                    Pnt pWorld = new Pnt(pLocal.X, pLocal.Y, 0).Transformed(trsf);
                    double dx = pWorld.X - center.X;
                    double dy = pWorld.Y - center.Y;
                    double newX = center.X + dx * sx;
                    double newY = center.Y + dy * sy;
                    Pnt pWorldNew = new Pnt(newX, newY, pWorld.Z);
                    Pnt pLocalNew = pWorldNew.Transformed(invTrsf);
                    return new Pnt2d(pLocalNew.X, pLocalNew.Y);
                };

                if (polyLine.Points != null && polyLine.Points.Count > 0)
                {
                    polyLine.Points = new ObservableCollection<Pnt2d>(polyLine.Points.Select(p => mirrorMap(p)));
                }
                body.RaiseVisualChanged();
                return;
            }

            // Freehand points are 3D and are mapped directly, keeping their world Z.
            FreehandCurve freehandCurve = shape as FreehandCurve;
            if (freehandCurve != null)
            {
                Trsf trsf = body.GetTransformation();
                Trsf invTrsf = trsf.Inverted();
                Func<Pnt, Pnt> mirrorMapPnt = (pLocal) =>
                {
                    Pnt pWorld = pLocal.Transformed(trsf);
                    double dx = pWorld.X - center.X;
                    double dy = pWorld.Y - center.Y;
                    double newX = center.X + dx * sx;
                    double newY = center.Y + dy * sy;
                    Pnt pWorldNew = new Pnt(newX, newY, pWorld.Z);
                    return pWorldNew.Transformed(invTrsf);
                };

                if (freehandCurve.Points != null && freehandCurve.Points.Length > 0)
                {
                    freehandCurve.Points = freehandCurve.Points.Select(p => mirrorMapPnt(p)).ToArray();
                }
                body.RaiseVisualChanged();
                return;
            }

            // The radii take the factor's magnitude; a negative factor then hands the flip to the
            // body-level pure mirror, which also refreshes the body, so the method returns without
            // raising the visual change itself.
            ArcCurve arcCurve = shape as ArcCurve;
            if (arcCurve != null)
            {
                arcCurve.RadiusX = Math.Abs(arcCurve.RadiusX * sx);
                arcCurve.RadiusY = Math.Abs(arcCurve.RadiusY * sy);
                // Only the sign decides the pure mirror here, even when the factor's magnitude is
                // not 1.
                if (sx < 0 || sy < 0)
                {
                    ApplyPureMirror(body, sx < 0, sy < 0, center);
                    return;
                }
                body.RaiseVisualChanged();
                return;
            }

            // Same handling as ArcCurve: absolute radii first, then the body-level pure mirror for
            // a negative factor.
            EllipticArc ellipticArc = shape as EllipticArc;
            if (ellipticArc != null)
            {
                ellipticArc.RadiusX = Math.Abs(ellipticArc.RadiusX * sx);
                ellipticArc.RadiusY = Math.Abs(ellipticArc.RadiusY * sy);
                if (sx < 0 || sy < 0)
                {
                    ApplyPureMirror(body, sx < 0, sy < 0, center);
                    return;
                }
                body.RaiseVisualChanged();
                return;
            }

            // Rebuilds the sketch's point dictionary with every point reflected in world space,
            // keeping the point ids.
            Sketch sketchShape = shape as Sketch;
            if (sketchShape != null)
            {
                Trsf trsf6 = body.GetTransformation();
                Trsf invTrsf6 = trsf6.Inverted();
                Dictionary<int, Pnt2d> newPts6 = new Dictionary<int, Pnt2d>();
                foreach (var kv in sketchShape.Points)
                {
                    Pnt2d pLocal = kv.Value;
                    Pnt pWorld = new Pnt(pLocal.X, pLocal.Y, 0).Transformed(trsf6);
                    double dx = pWorld.X - center.X;
                    double dy = pWorld.Y - center.Y;
                    double newX = center.X + dx * sx;
                    double newY = center.Y + dy * sy;
                    Pnt pWorldNew = new Pnt(newX, newY, pWorld.Z);
                    Pnt pLocalNew = pWorldNew.Transformed(invTrsf6);
                    newPts6[kv.Key] = new Pnt2d(pLocalNew.X, pLocalNew.Y);
                }
                sketchShape.Points = newPts6;
                body.RaiseVisualChanged();
                return;
            }

            // Tested after all other shapes. An ellipse rescales its radii by magnitude and uses
            // the body-level mirror for the sign.
            Ellipse ellipse = shape as Ellipse;
            if (ellipse != null)
            {
                ellipse.RadiusX = Math.Abs(ellipse.RadiusX * sx);
                ellipse.RadiusY = Math.Abs(ellipse.RadiusY * sy);
                if (sx < 0 || sy < 0)
                {
                    ApplyPureMirror(body, sx < 0, sy < 0, center);
                    return;
                }
                body.RaiseVisualChanged();
                return;
            }
        }

        /// <summary>
        /// Applies a "pure mirror" to a Body without changing its shape's point data.
        /// Group2D shapes are flipped directly and the body moves as the mirror moves the centre of its world box.
        /// Other bodies keep their local geometry; their position is reflected and their rotation is flipped.
        /// </summary>
        private void ApplyPureMirror(Body body, bool flipX, bool flipY, Pnt center)
            => WorkspaceCommands.MirrorBody(body, flipX, flipY, center);

        /// <summary>
        /// Copies the original's internal state onto a duplicate of exactly the same runtime type.
        /// Polygon points are copied first, then any of the listed private fields that exist with
        /// the expected type. It runs after _FixDuplicatedPolygon, so fields reset there are
        /// overwritten with the original's values. Any failure is logged to the console and the
        /// remaining fields are skipped.
        /// </summary>
        private static void _CopySkewAngleFromOriginal(Shape orig, Shape clone)
        {
            // Different runtime types, or a null shape on either side, make the method return
            // without copying anything.
            if (orig == null || clone == null || orig.GetType() != clone.GetType()) return;
            try
            {
                Type t = orig.GetType();
                System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;

                // Special case for polygons: copy Point0-Point3 so the clone keeps
                // the original's geometry.
                if (orig is Polygon origPoly && clone is Polygon clonePoly)
                {
                    clonePoly.Point0 = origPoly.Point0;
                    clonePoly.Point1 = origPoly.Point1;
                    clonePoly.Point2 = origPoly.Point2;
                    clonePoly.Point3 = origPoly.Point3;
                }

                // Copy the skew/scale/angle/ratio fields from original to clone so the
                // duplicate preserves the current state.
                foreach (var fieldName in new[]
                {
                    "_SkewAngle", "_SkewAngleY", "_ScaleX", "_ScaleY",
                    "_RotationAngle", "_OuterRadiusRatio", "_InnerRadiusRatio",
                    "_InnerRotationOffset"
                })
                {
                    // A field is copied only if it exists and is declared as double; other types
                    // with the same name are skipped.
                    var f = t.GetField(fieldName, flags);
                    if (f != null && f.FieldType == typeof(double))
                    {
                        var val = f.GetValue(orig);
                        f.SetValue(clone, val);
                    }
                }
                // Copy int and double[] fields for shapes that have them
                foreach (var fieldName in new[] { "_Sides" })
                {
                    // _Sides is copied only when it is declared as int.
                    var f = t.GetField(fieldName, flags);
                    if (f != null && f.FieldType == typeof(int))
                    {
                        var val = f.GetValue(orig);
                        f.SetValue(clone, val);
                    }
                }
                foreach (var fieldName in new[] { "_InnerRadiusRatios", "_InnerRotationOffsets" })
                {
                    var f = t.GetField(fieldName, flags);
                    if (f != null && f.FieldType == typeof(double[]))
                    {
                        var val = f.GetValue(orig) as double[];
                        // The arrays are cloned so the duplicate does not share the original's
                        // array; a null array stays null.
                        f.SetValue(clone, val == null ? null : (double[])val.Clone());
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception part way leaves the fields copied so far in place.
                System.Console.WriteLine($"_CopySkewAngleFromOriginal failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns a point on the shape's private base box in local 2D coordinates. A null tag
        /// gives the centre, and a missing field, a false "_HasBaseBox2d" flag, a void box or any
        /// exception gives null.
        /// </summary>
        private static Pnt2d? _GetShapeBaseBoxAnchor(Shape shape, string tag)
        {
            if (shape == null) return null;
            try
            {
                var type = shape.GetType();
                System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
                var hasBaseField = type.GetField("_HasBaseBox2d", flags);
                var box2dField = type.GetField("_BaseBox2d", flags);
                
                // Both private fields must exist for the anchor to be computed.
                if (hasBaseField == null || box2dField == null) return null;

                bool has = (bool)hasBaseField.GetValue(shape);
                if (!has) return null;

                var box2d = box2dField.GetValue(shape) as Bnd_Box2d;
                if (box2d == null || box2d.IsVoid()) return null;

                double xMin = 0, yMin = 0, xMax = 0, yMax = 0;
                box2d.Get(ref xMin, ref yMin, ref xMax, ref yMax);

                // Same tag rules as the other anchors: "Left" before "Right" and "Top" before
                // "Bottom", otherwise the middle.
                double px = tag != null && tag.Contains("Left") ? xMin : tag != null && tag.Contains("Right") ? xMax : (xMin + xMax) / 2.0;
                double py = tag != null && tag.Contains("Top") ? yMax : tag != null && tag.Contains("Bottom") ? yMin : (yMin + yMax) / 2.0;

                return new Pnt2d(px, py);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Measures one entity's world box and places the anchor on it by tag, with Z at the box
        /// middle and a null tag meaning the centre. A Body with a void box returns its Position,
        /// and a non-Body returns the origin.
        /// </summary>
        private Pnt _GetEntityAnchorPoint(InteractiveEntity entity, string tag)
        {
            Body body = entity as TELVIBEX.Core.Topology.Body;
            if (body != null)
            {
                Bnd_Box bbox = new Bnd_Box();
                _AddBodyWorldBounds(body, bbox);
                if (!bbox.IsVoid())
                {
                    double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                    bbox.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

                    double z = (zMin + zMax) / 2.0;
                    double px, py;

                    if (tag != null && tag.Contains("Left")) px = xMin;
                    else if (tag != null && tag.Contains("Right")) px = xMax;
                    else px = (xMin + xMax) / 2.0;

                    if (tag != null && tag.Contains("Top")) py = yMax;
                    else if (tag != null && tag.Contains("Bottom")) py = yMin;
                    else py = (yMin + yMax) / 2.0;

                    return new Pnt(px, py, z);
                }
                else
                {
                    // A void box, such as from a shape with no measurable geometry, falls back to
                    // the body's position.
                    return body.Position;
                }
            }
            return Pnt.Origin;
        }

        /// <summary>
        /// Returns the centre of one body's world box, or its Position when the box is void, and
        /// the origin for any non-Body; this serves as the mirror centre for copies and as the
        /// reference point for arc scaling.
        /// </summary>
        private Pnt _GetEntityWorldCenter(InteractiveEntity entity)
        {
            Body body = entity as TELVIBEX.Core.Topology.Body;
            if (body != null)
            {
                Bnd_Box bbox = new Bnd_Box();
                _AddBodyWorldBounds(body, bbox);
                if (!bbox.IsVoid())
                {
                    double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
                    bbox.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
                    return new Pnt((xMin + xMax) / 2.0, (yMin + yMax) / 2.0, (zMin + zMax) / 2.0);
                }
                return body.Position;
            }
            return Pnt.Origin;
        }
        #endregion
    }
}
