/*
 * Binds an ArcText's layout parameters to a property panel and converts stored millimetre lengths
 * to the workspace ruler unit and back. Initialize subscribes to the ArcText, the current
 * InteractiveContext and its Workspace. It then sets itself as DataContext, builds the XAML and
 * hands the body and text to embedded sub-panels, and Cleanup detaches those handlers again.
 * Setters that change layout switch the ArcText to reference layout before writing. Model and
 * workspace change events are translated into the panel's own property names so bindings refresh.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.ComponentModel;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Common;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>路径文字真实参数属性面板。</summary>
    public partial class ArcTextPropertyPanel : PropertyPanel
    {
        /// <summary>
        /// The order of this array is the index shown in the baseline selector, and BaselineIndex
        /// maps to and from it, so reordering changes which baseline each index selects.
        /// </summary>
        private static readonly PathTextBaseline[] _Baselines =
        {
            PathTextBaseline.Left, PathTextBaseline.Center, PathTextBaseline.Right,
            PathTextBaseline.Ascent, PathTextBaseline.Descent, PathTextBaseline.Baseline
        };

        /// <summary>
        /// Workspace whose RulerUnit drives unit conversion. It is kept so its PropertyChanged
        /// handler can be detached when the context switches workspace or on Cleanup.
        /// </summary>
        private Workspace _TargetWorkspace;

        #region 属性
        public ArcText ArcText { get; private set; }

        /// <summary>
        /// Shows inches only when the ruler is set to inches. With no workspace it falls back to
        /// the millimetre label, which matches _ToDisplayUnits leaving values unchanged in that
        /// case.
        /// </summary>
        public string LengthUnitLabel
        {
            get
            {
                return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inches
                    ? Tr.T("Common_Inch")
                    : Tr.T("Common_Millimeter");
            }
        }

        /// <summary>
        /// The setter converts back to millimetres and writes only when the stored value differs by
        /// more than 1e-10. A round trip such as 25.4 mm shown as 1 in and entered again therefore
        /// does not write a value that differs only by rounding.
        /// </summary>
        public double RadiusXDisplay
        {
            get => _ToDisplayUnits(ArcText?.ActualRadiusX ?? 0d);
            set
            {
                if (ArcText == null) return;
                var mmValue = _FromDisplayUnits(value);
                if (Math.Abs(ArcText.ActualRadiusX - mmValue) > 1e-10) ArcText.ActualRadiusX = mmValue;
            }
        }

        public double RadiusYDisplay
        {
            get => _ToDisplayUnits(ArcText?.ActualRadiusY ?? 0d);
            set
            {
                if (ArcText == null) return;
                var mmValue = _FromDisplayUnits(value);
                if (Math.Abs(ArcText.ActualRadiusY - mmValue) > 1e-10) ArcText.ActualRadiusY = mmValue;
            }
        }

        public double DistanceFromPathDisplay
        {
            get => _ToDisplayUnits(ArcText?.DistanceFromPath ?? 0d);
            set
            {
                if (ArcText == null) return;
                var mmValue = _FromDisplayUnits(value);
                if (Math.Abs(ArcText.DistanceFromPath - mmValue) > 1e-10) ArcText.DistanceFromPath = mmValue;
            }
        }

        /// <summary>
        /// Unlike the length setters, this and the following layout setters reject NaN and
        /// infinity. They also call EnableReferenceLayout before writing.
        /// </summary>
        public double ReferenceAngle
        {
            get => ArcText?.StartAngle ?? 0d;
            set
            {
                if (ArcText == null || !double.IsFinite(value) || ArcText.StartAngle == value) return;
                ArcText.EnableReferenceLayout();
                ArcText.StartAngle = value;
            }
        }

        /// <summary>
        /// Only 0 and 1 are accepted and cast directly to ArcTextSpacingMode. The getter returns 0
        /// when there is no ArcText.
        /// </summary>
        public int CurveSpacingModeIndex
        {
            get => (int?)ArcText?.CurveSpacingMode ?? 0;
            set
            {
                if (ArcText == null || value < 0 || value > 1 || CurveSpacingModeIndex == value) return;
                ArcText.EnableReferenceLayout();
                ArcText.CurveSpacingMode = (ArcTextSpacingMode)value;
            }
        }

        /// <summary>
        /// Shows the degree sign in distribution-angle mode and the length unit otherwise, because
        /// SpacingValue then holds a length.
        /// </summary>
        public string SpacingUnitLabel => CurveSpacingModeIndex == (int)ArcTextSpacingMode.DistributionAngle ? "°" : LengthUnitLabel;

        /// <summary>
        /// One field edits either DistributionAngle in degrees or CharSpacing in display length
        /// units, depending on the current spacing mode. Angles are never unit-converted.
        /// </summary>
        public double SpacingValue
        {
            get
            {
                if (ArcText == null) return 0;
                return CurveSpacingModeIndex == (int)ArcTextSpacingMode.DistributionAngle
                    ? ArcText.DistributionAngle
                    : _ToDisplayUnits(ArcText.CharSpacing);
            }
            set
            {
                if (ArcText == null || !double.IsFinite(value) || SpacingValue == value) return;
                // Negative values are rejected only in distribution-angle mode. A negative
                // character spacing is still accepted.
                if (CurveSpacingModeIndex == (int)ArcTextSpacingMode.DistributionAngle && value < 0) return;
                ArcText.EnableReferenceLayout();
                if (CurveSpacingModeIndex == (int)ArcTextSpacingMode.DistributionAngle)
                    ArcText.DistributionAngle = value;
                else
                    ArcText.CharSpacing = _FromDisplayUnits(value);
            }
        }

        /// <summary>
        /// A null ArcText reads as Center, which is index 1. A baseline that is absent from the
        /// array gives -1, which is clamped to 0.
        /// </summary>
        public int BaselineIndex
        {
            get => Math.Max(0, Array.IndexOf(_Baselines, ArcText?.Baseline ?? PathTextBaseline.Center));
            set
            {
                if (ArcText == null || value < 0 || value >= _Baselines.Length || ArcText.Baseline == _Baselines[value]) return;
                ArcText.EnableReferenceLayout();
                ArcText.Baseline = _Baselines[value];
            }
        }

        public bool UseCharacterAngle
        {
            get => ArcText?.UseCharacterAngle ?? false;
            set
            {
                if (ArcText == null || ArcText.UseCharacterAngle == value) return;
                ArcText.EnableReferenceLayout();
                ArcText.UseCharacterAngle = value;
            }
        }

        public double CharacterAngle
        {
            get => ArcText?.CharacterAngle ?? 0d;
            set
            {
                if (ArcText == null || !double.IsFinite(value) || ArcText.CharacterAngle == value) return;
                ArcText.EnableReferenceLayout();
                ArcText.CharacterAngle = value;
            }
        }
        #endregion

        #region Lifecycle
        /// <summary>
        /// The workspace subscription is set up before DataContext so that the first binding pass
        /// already converts lengths with the correct ruler unit.
        /// </summary>
        public override void Initialize(BaseObject instance)
        {
            ArcText = instance as ArcText;
            // If the instance is not an ArcText, ArcText stays null, so every getter returns
            // defaults and every setter does nothing.
            if (ArcText != null) ArcText.PropertyChanged += _ArcText_PropertyChanged;

            var interactiveContext = InteractiveContext.Current;
            if (interactiveContext != null)
                interactiveContext.PropertyChanged += _Context_PropertyChanged;
            _UpdateWorkspaceSubscription();

            DataContext = this;
            InitializeComponent();
            if (ArcText?.Body != null)
                EmbeddedBody?.Initialize(ArcText.Body);
            // 设计器复合节点本身已携带 Body。面板中的 Body 属性区属于设计器属性的一部分，
            // 不应作为独立同级面板再次显示。
            this.RemoveSiblingPanelOfType<BodyPropertyPanel>();
            // The text sub-panel receives the original instance rather than ArcText, so it is
            // initialized even when the cast failed.
            EmbeddedText?.Initialize(instance);
        }

        /// <summary>
        /// Detaches every handler Initialize attached, then clears the ArcText and workspace
        /// references.
        /// </summary>
        public override void Cleanup()
        {
            EmbeddedBody?.Cleanup();
            EmbeddedText?.Cleanup();
            if (ArcText != null) ArcText.PropertyChanged -= _ArcText_PropertyChanged;
            ArcText = null;
            var interactiveContext = InteractiveContext.Current;
            if (interactiveContext != null)
                interactiveContext.PropertyChanged -= _Context_PropertyChanged;
            if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = null;
        }
        #endregion

        #region 事件
        /// <summary>
        /// Changes to properties not listed here are ignored. A spacing-mode change also refreshes
        /// the unit label and value, because SpacingValue reads a different field in each mode.
        /// </summary>
        private void _ArcText_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ArcText.StartAngle): RaisePropertyChanged(nameof(ReferenceAngle)); break;
                case nameof(ArcText.CurveSpacingMode):
                    RaisePropertyChanged(nameof(CurveSpacingModeIndex));
                    RaisePropertyChanged(nameof(SpacingUnitLabel));
                    RaisePropertyChanged(nameof(SpacingValue));
                    break;
                case nameof(ArcText.CharSpacing):
                case nameof(ArcText.DistributionAngle): RaisePropertyChanged(nameof(SpacingValue)); break;
                case nameof(ArcText.Baseline): RaisePropertyChanged(nameof(BaselineIndex)); break;
                case nameof(ArcText.UseCharacterAngle): RaisePropertyChanged(nameof(UseCharacterAngle)); break;
                case nameof(ArcText.CharacterAngle): RaisePropertyChanged(nameof(CharacterAngle)); break;
                case nameof(ArcText.ActualRadiusX): RaisePropertyChanged(nameof(RadiusXDisplay)); break;
                case nameof(ArcText.ActualRadiusY): RaisePropertyChanged(nameof(RadiusYDisplay)); break;
                case nameof(ArcText.DistanceFromPath): RaisePropertyChanged(nameof(DistanceFromPathDisplay)); break;
            }
        }

        /// <summary>
        /// Only a workspace switch matters here. The subscription is moved first so that the
        /// re-raised properties convert with the new workspace's ruler unit.
        /// </summary>
        private void _Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(InteractiveContext.Workspace)) return;
            _UpdateWorkspaceSubscription();
            _RaiseLengthRelatedPropertiesChanged();
        }

        private void _Workspace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Workspace.RulerUnit)) _RaiseLengthRelatedPropertiesChanged();
        }

        /// <summary>
        /// No call here passes newWorkspace, so the context's current workspace is used. The old
        /// handler is detached before the field is replaced, so a workspace is never subscribed
        /// twice.
        /// </summary>
        private void _UpdateWorkspaceSubscription(Workspace newWorkspace = null)
        {
            if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
            _TargetWorkspace = newWorkspace ?? InteractiveContext.Current?.Workspace;
            if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
        }

        /// <summary>
        /// SpacingValue is included because in character-spacing mode it is a length.
        /// </summary>
        private void _RaiseLengthRelatedPropertiesChanged()
        {
            RaisePropertyChanged(nameof(LengthUnitLabel));
            RaisePropertyChanged(nameof(SpacingUnitLabel));
            RaisePropertyChanged(nameof(SpacingValue));
            RaisePropertyChanged(nameof(RadiusXDisplay));
            RaisePropertyChanged(nameof(RadiusYDisplay));
            RaisePropertyChanged(nameof(DistanceFromPathDisplay));
        }

        /// <summary>
        /// There are 25.4 mm per inch, so 50.8 mm shows as 2 in. Any other ruler unit, or no
        /// workspace, shows millimetres unchanged.
        /// </summary>
        private double _ToDisplayUnits(double mmValue)
        {
            return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inches ? mmValue / 25.4 : mmValue;
        }

        /// <summary>
        /// This is the inverse of _ToDisplayUnits, so 2 in becomes 50.8 mm. It reads the same
        /// workspace unit, which keeps getter and setter consistent.
        /// </summary>
        private double _FromDisplayUnits(double displayValue)
        {
            return _TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inches ? displayValue * 25.4 : displayValue;
        }
        #endregion
    }
}
