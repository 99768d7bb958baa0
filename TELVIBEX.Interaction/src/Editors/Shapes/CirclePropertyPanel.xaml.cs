/*
 * Binds a circle's geometry to property-panel fields and converts between the millimetres the
 * circle stores and the workspace's ruler unit. Initialize takes the circle and subscribes to
 * change events on the circle, its body, the interactive context and the current workspace. It
 * then builds the XAML and hands the body to an embedded body panel and a shared round-fields
 * helper. Each model event is turned into change notifications for the panel's own properties, and
 * a workspace or unit switch re-raises every length value. Center coordinates are shown in world
 * space through the body's transformation and written back in local space, and Cleanup removes the
 * handlers Initialize added.
 */
using System;
using System.ComponentModel;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class CirclePropertyPanel : PropertyPanel, IRoundPropertyPage
    {
        /// <summary>
        /// Workspace whose ruler unit drives the conversions; null means values are shown in
        /// millimetres. _UpdateWorkspaceSubscription replaces it whenever the context switches
        /// workspace.
        /// </summary>
        private Workspace? _TargetWorkspace;

        /// <summary>
        /// Set by Initialize and cleared by Cleanup, so every getter below tolerates null and falls
        /// back to a default.
        /// </summary>
        public Circle Circle { get; private set; }

        // 核心：动态获取单位标签
        public string LengthUnitLabel
        {
            get
            {
                // 尝试获取工作区单位
                var workspace = _TargetWorkspace;
                // With no workspace the null-conditional comparison is false, so the label falls
                // back to millimetres.
                if (workspace?.RulerUnit == Workspace.RulerUnits.Inches) return TELVIBEX.Resources.Localization.Tr.T("Common_Inch");

                return TELVIBEX.Resources.Localization.Tr.T("Common_Millimeter");
            }
        }

        // UI 绑定警告：虽然显示的是英寸或毫米，但 Circle.Radius 内部始终存储毫米。
        // 这个属性是给 XAML 透传用的，决定文本框里显示什么数字
        public double RadiusDisplay
        {
            // Example: a 12.7 mm radius in an inch workspace reads as 0.5.
            get => _ToDisplayUnits(Circle?.Radius ?? 0);
            set
            {
                if (Circle != null)
                {
                    double mmVal = _FromDisplayUnits(value);
                    // Writes only when the value differs by more than 1e-10 mm, so a binding that
                    // writes back the value it just read does not set the circle again and raise
                    // another change.
                    if (Math.Abs(Circle.Radius - mmVal) > 0.0000000001) Circle.Radius = mmVal;
                }
            }
        }

        public double DiameterDisplay
        {
            get => _ToDisplayUnits(Circle?.Diameter ?? 0);
            set
            {
                if (Circle != null)
                {
                    double mmVal = _FromDisplayUnits(value);
                    // Converted to millimetres first, with the same tolerance as the radius
                    // setter.
                    if (Math.Abs(Circle.Diameter - mmVal) > 0.0000000001) Circle.Diameter = mmVal;
                }
            }
        }

        public double StartAngle
        {
            // Angles pass through without unit conversion.
            get => Circle?.StartAngle ?? 0;
            set { if (Circle != null && Math.Abs(Circle.StartAngle - value) > 0.0000000001) Circle.StartAngle = value; }
        }
        public double EndAngle
        {
            // Without a circle the end angle reads 360, while the start angle reads 0.
            get => Circle?.EndAngle ?? 360;
            set { if (Circle != null && Math.Abs(Circle.EndAngle - value) > 0.0000000001) Circle.EndAngle = value; }
        }

        // --- 逻辑方向 ---
        public string DirectionLabel => (Circle?.IsClockwise ?? false) ? TELVIBEX.Resources.Localization.Tr.T("Common_Clockwise") : TELVIBEX.Resources.Localization.Tr.T("Common_CounterClockwise");
        /// <summary>
        /// When the circle is clockwise the tip key is the one toward counter-clockwise, and the
        /// reverse otherwise.
        /// </summary>
        public string DirectionToolTip => (Circle?.IsClockwise ?? false) ? TELVIBEX.Resources.Localization.Tr.T("Circle_DirectionTipToCcw") : TELVIBEX.Resources.Localization.Tr.T("Circle_DirectionTipToCw");

        /// <summary>
        /// Expects a Circle; any other object leaves Circle null, which skips the circle and body
        /// wiring while the context subscription still happens.
        /// </summary>
        public override void Initialize(Common.BaseObject instance)
        {
            Circle = instance as Circle;
            if (Circle != null)
            {
                Circle.PropertyChanged += _Circle_PropertyChanged;
                if (Circle.Body != null) Circle.Body.PropertyChanged += _Body_PropertyChanged;
            }
            var ctx = InteractiveContext.Current;
            if (ctx != null) ctx.PropertyChanged += _Context_PropertyChanged;
            // The workspace is resolved before InitializeComponent, so the unit conversions
            // already have it when the XAML is built and bindings first read the display
            // properties.
            _UpdateWorkspaceSubscription();

            InitializeComponent();

            if (Circle?.Body != null)
            {
                // The embedded body panel and RoundFields are set up only for circles that belong
                // to a body.
                EmbeddedBody?.Initialize(Circle.Body);
                RoundFields.Attach(this, EmbeddedBody, Circle);
            }

            // Runs whether or not there is a body, so a sibling BodyPropertyPanel is removed in
            // both cases.
            this.RemoveSiblingPanelOfType<BodyPropertyPanel>();
        }

        public override void Cleanup()
        {
            // Helpers attached to the circle are detached before the circle reference is cleared.
            RoundFields?.Detach();
            EmbeddedBody?.Cleanup();
            if (Circle != null)
            {
                Circle.PropertyChanged -= _Circle_PropertyChanged;
                if (Circle.Body != null) Circle.Body.PropertyChanged -= _Body_PropertyChanged;
            }
            // After this the display getters return their defaults.
            Circle = null;
            var ctx = InteractiveContext.Current;
            if (ctx != null) ctx.PropertyChanged -= _Context_PropertyChanged;
            if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = null;
        }

        private void _Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A different workspace may use a different ruler unit, so the subscription moves and
            // all length values are re-raised.
            if (e.PropertyName == nameof(InteractiveContext.Workspace))
            {
                _UpdateWorkspaceSubscription();
                _RaiseLengthRelatedPropertiesChanged();
            }
        }
        private void _Circle_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // RoundFields is refreshed on every circle change, before the per-property
            // notifications.
            RoundFields?.Refresh();
            if (e.PropertyName == nameof(Circle.CenterPoint))
            {
                RaisePropertyChanged(nameof(WorldCenterX));
                RaisePropertyChanged(nameof(WorldCenterY));
            }
            else if (e.PropertyName == nameof(Circle.Radius))
            {
                // A radius change raises both displays because the diameter is read from the same
                // circle.
                RaisePropertyChanged(nameof(RadiusDisplay));
                RaisePropertyChanged(nameof(DiameterDisplay));
            }
            else if (e.PropertyName == nameof(Circle.StartAngle)) RaisePropertyChanged(nameof(StartAngle));
            else if (e.PropertyName == nameof(Circle.EndAngle)) RaisePropertyChanged(nameof(EndAngle));
            else if (e.PropertyName == nameof(Circle.IsClockwise))
            {
                RaisePropertyChanged(nameof(DirectionLabel));
                RaisePropertyChanged(nameof(DirectionToolTip));
            }
        }

        private void _Workspace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RoundFields?.Refresh();
            if (e.PropertyName == nameof(Workspace.RulerUnit)) _RaiseLengthRelatedPropertiesChanged();
        }

        private void _Body_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RoundFields?.Refresh();
            // Moving or rotating the body changes the world-space center even though the circle's
            // local center stays the same.
            if (e.PropertyName == nameof(Body.Position) || e.PropertyName == nameof(Body.Rotation))
            {
                RaisePropertyChanged(nameof(WorldCenterX));
                RaisePropertyChanged(nameof(WorldCenterY));
            }
        }

        public double WorldCenterX
        {
            get
            {
                // Without a body, local and world coordinates are treated as the same.
                if (Circle?.Body == null) return _ToDisplayUnits(Circle?.CenterX ?? 0);
                var localPt = new Pnt(Circle.CenterPoint.X, Circle.CenterPoint.Y, 0);
                // The local center becomes a point at z = 0, is mapped to world space by the body
                // transformation, and is then converted to the display unit.
                return _ToDisplayUnits(localPt.Transformed(Circle.Body.GetTransformation()).X);
            }
            set
            {
                // Example: typing 1 in an inch workspace gives 25.4 mm before any comparison.
                double valMm = _FromDisplayUnits(value);
                if (Circle?.Body == null) { if (Circle != null) Circle.CenterX = valMm; return; }
                Trsf trsf = Circle.Body.GetTransformation();
                var currentWorldPt = new Pnt(Circle.CenterPoint.X, Circle.CenterPoint.Y, 0).Transformed(trsf);
                // Targets within 0.00001 mm of the current world X are ignored.
                if (Math.Abs(currentWorldPt.X - valMm) > 0.00001)
                {
                    // Keeps the current world Y and Z so only world X moves; the target is mapped
                    // back to local space with the inverse transformation, and only its X and Y
                    // are kept.
                    var targetWorld = new Pnt(valMm, currentWorldPt.Y, currentWorldPt.Z);
                    var localTarget = targetWorld.Transformed(trsf.Inverted());
                    Circle.CenterPoint = new Pnt2d(localTarget.X, localTarget.Y);
                }
            }
        }
        public double WorldCenterY
        {
            get
            {
                if (Circle?.Body == null) return _ToDisplayUnits(Circle?.CenterY ?? 0);
                var localPt = new Pnt(Circle.CenterPoint.X, Circle.CenterPoint.Y, 0);
                return _ToDisplayUnits(localPt.Transformed(Circle.Body.GetTransformation()).Y);
            }
            set
            {
                double valMm = _FromDisplayUnits(value);
                if (Circle?.Body == null) { if (Circle != null) Circle.CenterY = valMm; return; }
                Trsf trsf = Circle.Body.GetTransformation();
                var currentWorldPt = new Pnt(Circle.CenterPoint.X, Circle.CenterPoint.Y, 0).Transformed(trsf);
                // Same steps as WorldCenterX, but changing world Y and keeping world X.
                if (Math.Abs(currentWorldPt.Y - valMm) > 0.00001)
                {
                    var targetWorld = new Pnt(currentWorldPt.X, valMm, currentWorldPt.Z);
                    var localTarget = targetWorld.Transformed(trsf.Inverted());
                    Circle.CenterPoint = new Pnt2d(localTarget.X, localTarget.Y);
                }
            }
        }

        /// <summary>
        /// Unsubscribes from the old workspace before replacing it, so a handler is never attached
        /// twice; without an argument it takes the context's current workspace.
        /// </summary>
        private void _UpdateWorkspaceSubscription(Workspace? newWorkspace = null)
        {
            if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = newWorkspace ?? InteractiveContext.Current?.Workspace;
            if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
        }
        /// <summary>
        /// Raises every property whose value or label depends on the ruler unit.
        /// </summary>
        private void _RaiseLengthRelatedPropertiesChanged()
        {
            RaisePropertyChanged(nameof(LengthUnitLabel));
            RaisePropertyChanged(nameof(WorldCenterX));
            RaisePropertyChanged(nameof(WorldCenterY));
            RaisePropertyChanged(nameof(RadiusDisplay));
            RaisePropertyChanged(nameof(DiameterDisplay));
        }

        /// <summary>
        /// Uses 25.4 mm per inch: 50.8 mm reads as 2 in, and 2 typed in inches is stored as 50.8
        /// mm. Both methods read the unit at call time.
        /// </summary>
        private double _ToDisplayUnits(double mmValue) => _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inches ? mmValue / 25.4 : mmValue;
        private double _FromDisplayUnits(double displayValue) => _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inches ? displayValue * 25.4 : displayValue;

        public override void ApplyPendingChanges() => RoundFields?.Apply();

        /// <summary>
        /// Edit preparation and apply-all capture both go through RoundFields, which Initialize
        /// attaches only when the circle has a body.
        /// </summary>
        internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit edit) =>
            RoundFields.TryPrepare(out edit);
        PropertyPageApplyAllState IRoundPropertyPage.CaptureRoundApplyAll(TELVIBEX.Core.Topology.Model owner) =>
            RoundFields.Capture(owner);
    }
}
