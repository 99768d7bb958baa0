/*
 * Property panel that shows and edits an ellipse's center, semi-axes, start and end angles and
 * direction. Lengths are converted between millimetres and inches to match the current workspace's
 * ruler unit. Initialize subscribes to change events from the ellipse, its body, the interactive
 * context and the workspace, and Cleanup removes those same handlers, so the two calls must be
 * paired. Model and workspace events are turned into change notifications for the panel's display
 * properties and into RoundFields refreshes. The center is shown in world coordinates through the
 * body's transformation, and edits are mapped back through its inverse into the ellipse's local 2D
 * center.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Editors;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Occt;
using CoreTopology = TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// 椭圆属性面板。
    /// - 复用 BodyPropertyPanel 显示形体。
    /// - 显示椭圆的长短半轴、起止角度和方向。
    /// </summary>
    public partial class EllipsePropertyPanel : PropertyPanel, IRoundPropertyPage
    {
        #region Properties
        
        public Ellipse Ellipse { get; private set; }

        /// <summary>
        /// Workspace whose ruler unit drives every length conversion here; while it is null,
        /// `?.RulerUnit == Inch` is false, so values pass through as millimetres.
        /// </summary>
        private Workspace _TargetWorkspace;

        public string LengthUnitLabel => _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch 
            ? Tr.T("Common_Inch") 
            : Tr.T("Common_Millimeter");

        #endregion

        #region Methods

        /// <summary>
        /// The workspace subscription is set before the XAML is loaded, so the unit-converted
        /// getters already see the right ruler unit. The direction toggle handlers are attached
        /// after InitializeComponent because the toggle does not exist before it.
        /// </summary>
        public override void Initialize(BaseObject instance)
        {
            // A non-ellipse instance leaves Ellipse null, so no model events are subscribed and
            // the display getters fall back to 0 (360 for EndAngle).
            Ellipse = instance as Ellipse;
            
            if (Ellipse != null)
            {
                Ellipse.PropertyChanged += _Ellipse_PropertyChanged;
                // The body is only watched if it exists at this point; a later body change is not
                // picked up by this subscription.
                if (Ellipse.Body != null)
                {
                    Ellipse.Body.PropertyChanged += _Body_PropertyChanged;
                }
            }
            if (InteractiveContext.Current is { } interactiveContext)
                interactiveContext.PropertyChanged += _Context_PropertyChanged;
            _UpdateWorkspaceSubscription();

            InitializeComponent();

            // 关联方向按钮事件
            DirectionToggle.Checked += (s, e) => _UpdateDirectionIcon(true);
            DirectionToggle.Unchecked += (s, e) => _UpdateDirectionIcon(false);

            if (Ellipse?.Body != null)
            {
                EmbeddedBody?.Initialize(Ellipse.Body);
                // RoundFields is attached only when the ellipse has a body.
                RoundFields.Attach(this, EmbeddedBody, Ellipse);
            }
            
            // 移除同级的形体属性面板，避免重复显示
            this.RemoveSiblingPanelOfType<BodyPropertyPanel>();

            if (Ellipse != null)
            {
                // The toggle handlers only fire on a state change, so the icons are set once here
                // to match the ellipse's current direction.
                _UpdateDirectionIcon(Ellipse.IsClockwise);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Exactly one arc-and-arrow pair is visible at a time: clockwise shows ClockwiseArc and
        /// ClockwiseArrow and collapses the other pair, and counterclockwise does the reverse.
        /// </summary>
        private void _UpdateDirectionIcon(bool isClockwise)
        {
            ClockwiseArc.Visibility = isClockwise ? Visibility.Visible : Visibility.Collapsed;
            ClockwiseArrow.Visibility = isClockwise ? Visibility.Visible : Visibility.Collapsed;
            CounterClockwiseArc.Visibility = isClockwise ? Visibility.Collapsed : Visibility.Visible;
            CounterClockwiseArrow.Visibility = isClockwise ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// RoundFields and the embedded body panel are released first, then every handler added in
        /// Initialize is removed. Clearing Ellipse makes any later getter call return its default
        /// instead of touching the model.
        /// </summary>
        public override void Cleanup()
        {
            RoundFields?.Detach();
            EmbeddedBody?.Cleanup();

            if (Ellipse != null)
            {
                Ellipse.PropertyChanged -= _Ellipse_PropertyChanged;
                if (Ellipse.Body != null)
                {
                    Ellipse.Body.PropertyChanged -= _Body_PropertyChanged;
                }
            }
            Ellipse = null;
            
            if (InteractiveContext.Current is { } interactiveContext)
                interactiveContext.PropertyChanged -= _Context_PropertyChanged;
            if (_TargetWorkspace is not null)
                _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = null;
        }
        /// <summary>
        /// Only a workspace swap matters here; the new workspace may use a different ruler unit, so
        /// every length shown is re-raised after resubscribing.
        /// </summary>
        private void _Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(InteractiveContext.Workspace))
                return;

            _UpdateWorkspaceSubscription();
            _RaiseLengthRelatedPropertiesChanged();
        }
        /// <summary>
        /// Every ellipse change refreshes RoundFields, then the model property name is mapped to
        /// the panel property bound to it, e.g. RadiusX raises RadiusXDisplay and IsClockwise also
        /// redraws the direction icons.
        /// </summary>
        private void _Ellipse_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RoundFields?.Refresh();
            if (e.PropertyName == nameof(Ellipse.CenterPoint))
            {
                RaisePropertyChanged(nameof(WorldCenterX));
                RaisePropertyChanged(nameof(WorldCenterY));
            }
            else if (e.PropertyName == nameof(Ellipse.RadiusX))
            {
                RaisePropertyChanged(nameof(RadiusXDisplay));
            }
            else if (e.PropertyName == nameof(Ellipse.RadiusY))
            {
                RaisePropertyChanged(nameof(RadiusYDisplay));
            }
            else if (e.PropertyName == nameof(Ellipse.StartAngle))
            {
                RaisePropertyChanged(nameof(StartAngle));
            }
            else if (e.PropertyName == nameof(Ellipse.EndAngle))
            {
                RaisePropertyChanged(nameof(EndAngle));
            }
            else if (e.PropertyName == nameof(Ellipse.IsClockwise))
            {
                RaisePropertyChanged(nameof(DirectionLabel));
                RaisePropertyChanged(nameof(DirectionToolTip));
                _UpdateDirectionIcon(Ellipse.IsClockwise);
            }
        }

        /// <summary>
        /// Any workspace change refreshes RoundFields, but only a RulerUnit change re-raises the
        /// converted lengths.
        /// </summary>
        private void _Workspace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RoundFields?.Refresh();
            if (e.PropertyName == nameof(Workspace.RulerUnit))
                _RaiseLengthRelatedPropertiesChanged();
        }

        /// <summary>
        /// Moving or rotating the body changes the world center even though the local center is
        /// unchanged, so both world coordinates are re-raised.
        /// </summary>
        private void _Body_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RoundFields?.Refresh();
            // 如果形体位置改变，世界坐标显示也要更新
            if (e.PropertyName == nameof(Body.Position) || e.PropertyName == nameof(Body.Rotation))
            {
                RaisePropertyChanged(nameof(WorldCenterX));
                RaisePropertyChanged(nameof(WorldCenterY));
            }
        }
        #endregion

        #region World Coordinates & Centering

        // 世界坐标 X: 椭圆中心经形体变换后的 X
        public double WorldCenterX
        {
            // Without a body the local center is shown as is. Otherwise the local point (Z = 0) is
            // transformed, e.g. local (10, 0) under a (5, 5) translation gives world X 15 mm,
            // shown as about 0.59 in.
            get {
                if (Ellipse?.Body == null)
                    return _ToDisplayUnits(Ellipse?.CenterX ?? 0);
                
                var localCenter = new Pnt(Ellipse.CenterPoint.X, Ellipse.CenterPoint.Y, 0);
                var worldCenter = localCenter.Transformed(Ellipse.Body.GetTransformation());
                return _ToDisplayUnits(worldCenter.X);
            }
            set {
                // The display value is converted back to millimetres before it is compared with or
                // written to the model.
                double mmValue = _FromDisplayUnits(value);
                if (Ellipse?.Body == null)
                {
                    if (Ellipse != null)
                        Ellipse.CenterX = mmValue;
                    return;
                }

                var trsf = Ellipse.Body.GetTransformation();
                var localCenter = new Pnt(Ellipse.CenterPoint.X, Ellipse.CenterPoint.Y, 0);
                var currentWorldCenter = localCenter.Transformed(trsf);

                // The 1e-5 tolerance skips the write when the entered value matches the current
                // world X, so a value that round-trips through the inch conversion causes no
                // change.
                if (Math.Abs(currentWorldCenter.X - mmValue) > 1e-5)
                {
                    // World Y and Z are kept and only X is replaced, then the point is mapped back
                    // through the inverse transform. For a (5, 5) translation and local center
                    // (10, 0), setting world X to 20 gives world (20, 5, 0) and local (15, 0). The
                    // local Z is dropped when the point is stored as a Pnt2d.
                    var newWorldCenter = new Pnt(mmValue, currentWorldCenter.Y, currentWorldCenter.Z);
                    var newLocalCenter = newWorldCenter.Transformed(trsf.Inverted());
                    Ellipse.CenterPoint = new Pnt2d(newLocalCenter.X, newLocalCenter.Y);
                }
            }
        }

        /// <summary>
        /// Same scheme as WorldCenterX, with the Y coordinate replaced and X and Z kept.
        /// </summary>
        public double WorldCenterY
        {
            get {
                if (Ellipse?.Body == null)
                    return _ToDisplayUnits(Ellipse?.CenterY ?? 0);

                var localCenter = new Pnt(Ellipse.CenterPoint.X, Ellipse.CenterPoint.Y, 0);
                var worldCenter = localCenter.Transformed(Ellipse.Body.GetTransformation());
                return _ToDisplayUnits(worldCenter.Y);
            }
            set {
                double mmValue = _FromDisplayUnits(value);
                if (Ellipse?.Body == null)
                {
                    if (Ellipse != null)
                        Ellipse.CenterY = mmValue;
                    return;
                }

                var trsf = Ellipse.Body.GetTransformation();
                var localCenter = new Pnt(Ellipse.CenterPoint.X, Ellipse.CenterPoint.Y, 0);
                var currentWorldCenter = localCenter.Transformed(trsf);

                if (Math.Abs(currentWorldCenter.Y - mmValue) > 1e-5)
                {
                    var newWorldCenter = new Pnt(currentWorldCenter.X, mmValue, currentWorldCenter.Z);
                    var newLocalCenter = newWorldCenter.Transformed(trsf.Inverted());
                    Ellipse.CenterPoint = new Pnt2d(newLocalCenter.X, newLocalCenter.Y);
                }
            }
        }


        /// <summary>
        /// The handler is removed from the previous workspace before the field is replaced, so a
        /// workspace is never subscribed twice. With no argument, the current context's workspace
        /// is used.
        /// </summary>
        private void _UpdateWorkspaceSubscription(Workspace newWorkspace = null)
        {
            if (_TargetWorkspace is not null)
                _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = newWorkspace ?? InteractiveContext.Current?.Workspace;
            if (_TargetWorkspace is not null)
                _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
        }

        /// <summary>
        /// Angles are not listed because they are never unit-converted.
        /// </summary>
        private void _RaiseLengthRelatedPropertiesChanged()
        {
            RaisePropertyChanged(nameof(LengthUnitLabel));
            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
            RaisePropertyChanged(nameof(RadiusXDisplay));
            RaisePropertyChanged(nameof(RadiusYDisplay));
        }

        /// <summary>
        /// 25.4 mm per inch, e.g. 50.8 mm is shown as 2 in. The reverse conversion follows below.
        /// </summary>
        private double _ToDisplayUnits(double mmValue) => 
            _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch ? mmValue / 25.4 : mmValue;

        private double _FromDisplayUnits(double displayValue) => 
            _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inch ? displayValue * 25.4 : displayValue;

        #endregion

        #region UI Specific Properties

        /// <summary>
        /// Radii are stored in millimetres. Writes within 1e-10 of the current value are skipped,
        /// which avoids raising a change for the same value.
        /// </summary>
        public double RadiusXDisplay
        {
            get => _ToDisplayUnits(Ellipse?.RadiusX ?? 0);
            set
            {
                if (Ellipse == null) return;
                double mmValue = _FromDisplayUnits(value);
                if (Math.Abs(Ellipse.RadiusX - mmValue) > 1e-10)
                    Ellipse.RadiusX = mmValue;
            }
        }

        public double RadiusYDisplay
        {
            get => _ToDisplayUnits(Ellipse?.RadiusY ?? 0);
            set
            {
                if (Ellipse == null) return;
                double mmValue = _FromDisplayUnits(value);
                if (Math.Abs(Ellipse.RadiusY - mmValue) > 1e-10)
                    Ellipse.RadiusY = mmValue;
            }
        }

        /// <summary>
        /// Angles are passed through unconverted, using the same 1e-10 guard against rewriting an
        /// equal value.
        /// </summary>
        public double StartAngle
        {
            get => Ellipse?.StartAngle ?? 0;
            set
            {
                if (Ellipse != null && Math.Abs(Ellipse.StartAngle - value) > 1e-10)
                    Ellipse.StartAngle = value;
            }
        }

        public double EndAngle
        {
            // With no ellipse the range defaults to 0–360, a full sweep.
            get => Ellipse?.EndAngle ?? 360;
            set
            {
                if (Ellipse != null && Math.Abs(Ellipse.EndAngle - value) > 1e-10)
                    Ellipse.EndAngle = value;
            }
        }

        /// <summary>
        /// With no ellipse the label reads counterclockwise.
        /// </summary>
        public string DirectionLabel => (Ellipse?.IsClockwise ?? false) ? Tr.T("Common_Clockwise") : Tr.T("Common_CounterClockwise");

        /// <summary>
        /// The tooltip names the direction a toggle would switch to: clockwise shows the hint
        /// towards counterclockwise, and counterclockwise shows the reverse.
        /// </summary>
        public string DirectionToolTip => (Ellipse?.IsClockwise ?? false) ? Tr.T("Circle_DirectionTipToCcw") : Tr.T("Circle_DirectionTipToCw");

        #endregion

        /// <summary>
        /// Commits edits still pending in the round fields to the model.
        /// </summary>
        public override void ApplyPendingChanges()
        {
            RoundFields?.Apply();
        }

        /// <summary>
        /// Edit preparation is delegated entirely to RoundFields, which only exists if Initialize
        /// saw an ellipse with a body.
        /// </summary>
        internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit edit)
            => RoundFields.TryPrepare(out edit);

        /// <summary>
        /// Captures the round fields' state for an apply-all against the given owner model.
        /// </summary>
        PropertyPageApplyAllState IRoundPropertyPage.CaptureRoundApplyAll(CoreTopology.Model owner)
            => RoundFields.Capture(owner);
    }
}
