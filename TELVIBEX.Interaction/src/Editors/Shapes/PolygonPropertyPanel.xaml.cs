using System;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.ComponentModel;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// Host panel for Polygon properties (Sides + Width/Height + Body)
    /// </summary>
    public partial class PolygonPropertyPanel : Panels.PropertyPanel
    {
        /// <summary>
        /// The target polygon shape.
        /// </summary>
        public TELVIBEX.Core.Shapes.Polygon? Polygon { get; private set; }

        // Workspace whose RulerUnit governs how our X/Y edits are displayed + stored.
        private Workspace? _TargetWorkspace;
        private InteractiveContext? _SubscribedContext;

        /// <summary>
        /// This is the star depth used the first time star mode is turned on.
        /// </summary>
        private const double StarModeRatio = 0.38;

        /// <summary>
        /// Display-side label for the currently active workspace length unit.
        /// </summary>
        public string LengthUnitLabel
        {
            get
            {
                var workspace = _TargetWorkspace;
                // With no workspace, the label falls back to millimetres, matching
                // _ToDisplayUnits.
                return workspace != null && workspace.RulerUnit == Workspace.RulerUnits.Inches
                    ? TELVIBEX.Resources.Localization.Tr.T("Common_Inch")
                    : TELVIBEX.Resources.Localization.Tr.T("Common_Millimeter");
            }
        }

        /// <summary>
        /// True when the ring is in star mode — the per-vertex inner ratio or rotation offset on at
        /// least one vertex deviates from the Sides-aware default.
        /// </summary>
        public bool IsStarMode
        {
            get
            {
                if (Polygon == null) return false;
                double defaultRatio = Polygon.DefaultInnerRadiusRatio;
                double defaultOffset = Polygon.DefaultInnerRotationOffset;
                // At least 3 vertices are checked even when Sides is below 3.
                int sides = Math.Max(3, Polygon.Sides);
                for (int i = 0; i < sides; i++)
                {
                    // A tolerance of 1e-4 keeps floating-point noise from reading as star mode.
                    if (Math.Abs(Polygon.GetEffectiveInnerRatio(i) - defaultRatio) > 1e-4) return true;
                    if (_AngleDistance(Polygon.GetEffectiveInnerOffset(i), defaultOffset) > 1e-4) return true;
                }
                return false;
            }
        }

        private void _StarModeButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleStarMode();
        }

        // Remembered inner radius when toggling star mode off, so re-enabling restores the user's
        // previous star depth instead of always falling back to the default 0.38.
        private double _LastStarRatio = StarModeRatio;

        // Star-mode state as last seen before the most recent Sides change.
        private bool _WasStarMode;

        /// <summary>
        /// Toggles between "insert/star look" and a uniform inner ring — sets all vertices to either
        /// the regular-polygon defaults or the last star ratio (default 0.38).
        /// </summary>
        public void ToggleStarMode()
        {
            if (Polygon == null) return;
            if (IsStarMode)
            {
                double currentRatio = Polygon.EffectiveInnerRadiusRatio;
                // The ratio is remembered only when it is below the default. A star made purely by
                // rotation offsets has the default ratio, and remembering it would make the next
                // toggle produce no visible star.
                if (currentRatio < Polygon.DefaultInnerRadiusRatio - 1e-4)
                {
                    _LastStarRatio = currentRatio;
                }
                _SetUniformInnerRing(Polygon.DefaultInnerRadiusRatio);
            }
            else
            {
                _SetUniformInnerRing(_LastStarRatio);
            }
            CommitChange();
            RaisePropertyChanged(nameof(IsStarMode));
        }

        private void _SetUniformInnerRing(double ratio)
        {
            // Both per-vertex lists are cleared and the offset is reset, so the ring ends up
            // uniform. Only the ratio comes from the caller.
            Polygon!.InnerRadiusRatios = null;
            Polygon.InnerRotationOffsets = null;
            Polygon.InnerRotationOffset = Polygon.DefaultInnerRotationOffset;
            Polygon.InnerRadiusRatio = ratio;
        }

        /// <summary>
        /// Wraps the difference into [-π, π] before taking its size. For example, a = 0.1 and b =
        /// 2π - 0.1 give 0.2 rather than about 6.08. The loops handle any multiple of 2π.
        /// </summary>
        private static double _AngleDistance(double a, double b)
        {
            double d = a - b;
            while (d > Math.PI) d -= 2 * Math.PI;
            while (d < -Math.PI) d += 2 * Math.PI;
            return Math.Abs(d);
        }

        /// <summary>
        /// DimensionX (width) in the active display unit (mm or inch). Delegates to the underlying
        /// polygon's resize setter.
        /// </summary>
        public double DimensionXDisplay
        {
            get => _ToDisplayUnits(Polygon?.DimensionX ?? 0);
            set
            {
                if (Polygon == null) return;
                // Storage is always in millimetres. For example, 2 typed in inch mode is stored as
                // 50.8.
                double mm = _FromDisplayUnits(value);
                // The write is skipped when the value is unchanged within 1e-10, so a binding
                // echoing the same value back does not trigger a resize and a fresh
                // PropertyChanged.
                if (Math.Abs(Polygon.DimensionX - mm) > 1e-10)
                {
                    Polygon.DimensionX = mm;
                }
            }
        }

        /// <summary>
        /// DimensionY (height) in the active display unit. See <see cref="DimensionXDisplay"/>.
        /// </summary>
        public double DimensionYDisplay
        {
            get => _ToDisplayUnits(Polygon?.DimensionY ?? 0);
            set
            {
                if (Polygon == null) return;
                double mm = _FromDisplayUnits(value);
                if (Math.Abs(Polygon.DimensionY - mm) > 1e-10)
                {
                    Polygon.DimensionY = mm;
                }
            }
        }

        /// <summary>
        /// Initializes the panel - reacts to Polygon and context PropertyChanged.
        /// </summary>
        public override void Initialize(Common.BaseObject instance)
        {
            Polygon = instance as TELVIBEX.Core.Shapes.Polygon;
            if (Polygon != null)
            {
                Polygon.PropertyChanged += _Polygon_PropertyChanged;
                _WasStarMode = IsStarMode;
            }

            // Subscribe to context to catch workspace changes.
            _SubscribedContext = InteractiveContext.Current;
            if (_SubscribedContext != null)
            {
                _SubscribedContext.PropertyChanged += _Context_PropertyChanged;
            }
            // The workspace is attached before the bindings start, so the first display already
            // uses the right unit.
            _UpdateWorkspaceSubscription();

            // EmbeddedBody only exists once InitializeComponent has run, so the body setup below
            // must come after this call, not before.
            InitializeComponent(); // Call XAML initialization

            if (Polygon?.Body != null)
            {
                EmbeddedBody?.Initialize(Polygon.Body);
                // The lookup runs in the embedded panel's name scope.
                if (EmbeddedBody?.FindName("TransformGroup") is Panels.TransformablePropertyGroup bodyTransformGroup)
                {
                    // Keep the user's typed transform values alive when the shape is refreshed.
                    bodyTransformGroup.PreservePendingOnShapeRefresh = true;
                }
            }

            // Polygon.Body is edited in the embedded panel.
            // Remove the separate body panel.
            this.RemoveSiblingPanelOfType<Editors.Topology.BodyPropertyPanel>();
        }

        /// <summary>
        /// Called when the panel is removed from the UI.
        /// </summary>
        public override void Cleanup()
        {
            EmbeddedBody?.Cleanup();
            if (Polygon != null)
            {
                Polygon.PropertyChanged -= _Polygon_PropertyChanged;
            }
            Polygon = null;

            if (_SubscribedContext != null)
            {
                _SubscribedContext.PropertyChanged -= _Context_PropertyChanged;
                _SubscribedContext = null;
            }
            // Passing null only detaches the current workspace.
            _SetWorkspaceSubscription(null);
        }

        private void _Context_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The sender check drops events from a context subscribed earlier. A null Polygon
            // means Cleanup has already run.
            if (Polygon == null || sender != _SubscribedContext) return;
            if (e.PropertyName == "Workspace")
            {
                _UpdateWorkspaceSubscription();
                _RaiseLengthRelatedPropertiesChanged();
            }
        }

        private void _Workspace_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (Polygon == null || sender != _TargetWorkspace) return;
            if (e.PropertyName == "RulerUnit")
            {
                _RaiseLengthRelatedPropertiesChanged();
            }
        }

        private void _Polygon_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The same guard applies here: late events from a detached polygon are ignored.
            if (Polygon == null || sender != Polygon) return;
            if (e.PropertyName == "DimensionX")
            {
                RaisePropertyChanged(nameof(DimensionXDisplay));
            }
            else if (e.PropertyName == "DimensionY")
            {
                RaisePropertyChanged(nameof(DimensionYDisplay));
            }
            else if (e.PropertyName == "InnerRadiusRatio" || e.PropertyName == "InnerRadiusRatios"
                     || e.PropertyName == "InnerRotationOffset" || e.PropertyName == "InnerRotationOffsets")
            {
                _WasStarMode = IsStarMode;
                RaisePropertyChanged(nameof(IsStarMode));
            }
            else if (e.PropertyName == "Sides")
            {
                // If the user hasn't customised the inner ring, Sides change should track the new
                // defaults so the indicator doesn't lie about star mode being on.
                if (Polygon != null && !_WasStarMode)
                {
                    double desired = Polygon.DefaultInnerRadiusRatio;
                    if (Math.Abs(Polygon.EffectiveInnerRadiusRatio - desired) > 1e-6)
                    {
                        // This write raises InnerRadiusRatio, which re-enters the handler through
                        // the IsStarMode branch only, so it does not loop.
                        Polygon.InnerRadiusRatio = desired;
                    }
                    // Turning star mode off also stores the offset, whose default depends on Sides too.
                    if (_AngleDistance(Polygon.EffectiveInnerRotationOffset, Polygon.DefaultInnerRotationOffset) > 1e-6)
                        Polygon.InnerRotationOffset = Polygon.DefaultInnerRotationOffset;
                }
                // This is raised even when nothing was written, because the defaults that
                // IsStarMode compares against depend on Sides.
                _WasStarMode = IsStarMode;
                RaisePropertyChanged(nameof(IsStarMode));
            }
        }

        private void _UpdateWorkspaceSubscription()
        {
            _SetWorkspaceSubscription(_SubscribedContext?.Workspace);
        }

        private void _SetWorkspaceSubscription(Workspace? newWorkspace)
        {
            // The old workspace is detached before it is replaced, so it no longer calls into this
            // panel.
            if (_TargetWorkspace != null)
            {
                _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            }

            _TargetWorkspace = newWorkspace;

            if (_TargetWorkspace != null)
            {
                _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
            }
        }

        private void _RaiseLengthRelatedPropertiesChanged()
        {
            RaisePropertyChanged(nameof(LengthUnitLabel));
            RaisePropertyChanged(nameof(DimensionXDisplay));
            RaisePropertyChanged(nameof(DimensionYDisplay));
        }

        private double _ToDisplayUnits(double mmValue)
        {
            // There are 25.4 mm per inch, so 50.8 mm shows as 2. With no workspace, values pass
            // through as millimetres.
            return _TargetWorkspace != null && _TargetWorkspace.RulerUnit == Workspace.RulerUnits.Inches
                ? mmValue / 25.4
                : mmValue;
        }

        private double _FromDisplayUnits(double displayValue)
        {
            return _TargetWorkspace != null && _TargetWorkspace.RulerUnit == Workspace.RulerUnits.Inches
                ? displayValue * 25.4
                : displayValue;
        }
    }
}
