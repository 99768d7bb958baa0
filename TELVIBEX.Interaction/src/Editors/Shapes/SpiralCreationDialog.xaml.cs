/*
 * Runs a WPF dialog that edits a spiral's parameters on a working copy and, on OK, checks the
 * typed values into a new parameter copy published as Result and ResultCenter. All constructors
 * lead to one private constructor, which picks the display unit from the workspace ruler,
 * snapshots the draft's prepared data, binds the window to itself and turns the draft's property
 * changes into notifications for the derived bindable properties. Lengths are held in millimetres
 * and shown divided by the unit. TryAccept reads the input boxes, shows the first failure through
 * InputError, applies the legacy-algorithm and minimum-radius rules and calls ValidateGeneration
 * before publishing anything.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class SpiralCreationDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed at construction: X and Y are shown through CenterXDisplay and CenterYDisplay, and
        /// Z is carried unchanged into ResultCenter.
        /// </summary>
        private readonly Pnt _InitialCenter;
        /// <summary>
        /// Millimetres per display unit: 25.4 when the workspace ruler is in inches, otherwise 1
        /// (also when there is no workspace).
        /// </summary>
        private readonly double _Unit;

        /// <summary>
        /// Snapshot of the draft's prepared data taken before any binding can change it;
        /// MatchesSource and the legacy and minimum-radius rules in TryAccept compare against it.
        /// </summary>
        private readonly Dictionary<SpiralDataField, object> _InitialParameters;
        private readonly Workspace _Workspace;
        /// <summary>
        /// The row order sets the order Preview_Cycle_Click steps through and gives each mode its
        /// label and tooltip resource keys.
        /// </summary>
        private static readonly (Spiral.PitchMode Mode, string LabelKey, string TooltipKey)[] _PitchModes = new[]
        {
            (Spiral.PitchMode.Uniform, "Spiral_ModeUniform", "Spiral_ModeUniformTipClick"),
            (Spiral.PitchMode.TightOutside, "Spiral_ModeTightOutside", "Spiral_ModeTightOutsideTipClick"),
            (Spiral.PitchMode.LooseOutside, "Spiral_ModeLooseOutside", "Spiral_ModeLooseOutsideTipClick"),
        };

        /// <summary>
        /// Working copy that the bindings read and write directly; OkButton_Click replaces it with
        /// Result once the values are accepted.
        /// </summary>
        public Spiral TempSpiral { get; private set; }
        /// <summary>
        /// Null until TryAccept succeeds; each TryAccept call and Cancel set it back to null.
        /// </summary>
        public Spiral Result { get; private set; }
        internal Pnt ResultCenter { get; private set; }
        /// <summary>
        /// Shows the millimetre label only when _Unit is exactly 1, so any inch workspace gets the
        /// inch label.
        /// </summary>
        public string UnitLabel => Tr.T(_Unit == 1 ? "Common_Millimeter" : "Common_Inch");

        /// <summary>
        /// Example: in an inch workspace 50.8 mm is shown as 2.
        /// </summary>
        private double _ToDisplay(double mm)
        {
            return mm / _Unit;
        }

        /// <summary>
        /// Uses the enum's numeric value as the index, whereas _CurrentModeIndex uses the row
        /// position in _PitchModes.
        /// </summary>
        public int ModeIndex
        {
            get => (int)TempSpiral.Mode;
            set
            {
                TempSpiral.Mode = (Spiral.PitchMode)value;
                _RaisePitchModeChanged();
            }
        }

        /// <summary>
        /// Row of the current mode in _PitchModes; a mode missing from the table gives 0, so its
        /// label and tooltip come from the first row.
        /// </summary>
        private int _CurrentModeIndex
        {
            get
            {
                for (var index = 0; index < _PitchModes.Length; index++)
                    if (_PitchModes[index].Mode == TempSpiral.Mode)
                        return index;
                return 0;
            }
        }

        public bool IsModeUniform => TempSpiral.Mode == Spiral.PitchMode.Uniform;
        public bool IsModeTightOutside => TempSpiral.Mode == Spiral.PitchMode.TightOutside;
        public bool IsModeLooseOutside => TempSpiral.Mode == Spiral.PitchMode.LooseOutside;
        public bool IsNotModeUniform => TempSpiral.Mode != Spiral.PitchMode.Uniform;
        public string PitchModeLabel => Tr.T(_PitchModes[_CurrentModeIndex].LabelKey);
        public string PitchModeTooltip => Tr.T(_PitchModes[_CurrentModeIndex].TooltipKey);

        /// <summary>Notify every property that depends on the pitch mode.</summary>
        private void _RaisePitchModeChanged()
        {
            RaisePropertyChanged(nameof(ModeIndex));
            RaisePropertyChanged(nameof(IsModeUniform));
            RaisePropertyChanged(nameof(IsModeTightOutside));
            RaisePropertyChanged(nameof(IsModeLooseOutside));
            RaisePropertyChanged(nameof(IsNotModeUniform));
            RaisePropertyChanged(nameof(PitchModeLabel));
            RaisePropertyChanged(nameof(PitchModeTooltip));
        }

        public bool IsDirOuterToInner => TempSpiral.Direction == Spiral.MachiningDir.OuterToInner;
        public bool IsDirInnerToOuter => TempSpiral.Direction == Spiral.MachiningDir.InnerToOuter;

        /// <summary>
        /// Any direction other than OuterToInner gets the inner-to-outer text; DirectionTooltip
        /// uses the same rule.
        /// </summary>
        public string DirectionLabel
        {
            get
            {
                return Tr.T(IsDirOuterToInner
                    ? "Spiral_DirOuterToInner"
                    : "Spiral_DirInnerToOuter");
            }
        }
        public string DirectionTooltip
        {
            get
            {
                return Tr.T(IsDirOuterToInner
                    ? "Spiral_DirOuterToInnerTip"
                    : "Spiral_DirInnerToOuterTip");
            }
        }

        /// <summary>Notify every property that depends on the direction (SingleStartIndex mirrors Direction).</summary>
        private void _RaiseDirectionChanged()
        {
            RaisePropertyChanged(nameof(IsDirOuterToInner));
            RaisePropertyChanged(nameof(IsDirInnerToOuter));
            RaisePropertyChanged(nameof(SingleStartIndex));
            RaisePropertyChanged(nameof(DirectionLabel));
            RaisePropertyChanged(nameof(DirectionTooltip));
        }

        /// <summary>
        /// Read from the fixed initial centre, not from the input boxes; typed centre values are
        /// only picked up by TryAccept.
        /// </summary>
        public double CenterXDisplay => _ToDisplay(_InitialCenter.X);
        public double CenterYDisplay => _ToDisplay(_InitialCenter.Y);
        public double RadiusXDisplay => _ToDisplay(TempSpiral.RadiusX);
        public double RadiusYDisplay => _ToDisplay(TempSpiral.RadiusY);
        public double MinRadiusDisplay => _ToDisplay(TempSpiral.MinRadius);
        public double MinPitchDisplay => _ToDisplay(TempSpiral.MinPitch);
        public double MaxPitchDisplay => _ToDisplay(TempSpiral.MaxPitch);
        public double PitchIncrementDisplay => _ToDisplay(TempSpiral.PitchIncrement);
        /// <summary>
        /// Loop counts are not lengths, so they skip the unit conversion.
        /// </summary>
        public double OuterLoopsDisplay => TempSpiral.OuterLoops;
        public double InnerLoopsDisplay => TempSpiral.InnerLoops;
        /// <summary>
        /// Inverted views of EqualRadius and DoubleSpiral; the draft's PropertyChanged handler
        /// raises their notifications.
        /// </summary>
        public bool IndependentRadii => !TempSpiral.EqualRadius;
        public bool SingleSpiral => !TempSpiral.DoubleSpiral;

        /// <summary>Single-spiral start point: 0 starts inside (inner to outer), 1 starts outside (outer to inner).
        /// Writing goes through Direction, whose change notification refreshes this property.</summary>
        public int SingleStartIndex
        {
            // Any direction other than InnerToOuter reads as 1.
            get => IsDirInnerToOuter ? 0 : 1;
            set
            {
                // Values other than 0 and 1 are ignored and leave Direction unchanged.
                if (value is 0 or 1)
                    TempSpiral.Direction = value == 0 ? Spiral.MachiningDir.InnerToOuter : Spiral.MachiningDir.OuterToInner;
            }
        }

        public int DoubleStartIndex
        {
            get => (int)TempSpiral.DoubleStart;
            set
            {
                // Only 0 to 3 are cast to the enum; other values leave DoubleStart unchanged, and
                // the draft's DoubleStart notification refreshes this property.
                if (value is >= 0 and <= 3)
                    TempSpiral.DoubleStart = (Spiral.DoubleStartMode)value;
            }
        }

        /// <summary>
        /// Lists the model's pen indices when it has at least one pen; with no workspace, model or
        /// pens it offers 0 through 7.
        /// </summary>
        public IEnumerable<int> PenList => _Workspace?.Model?.Pens?.Pens is { Count: > 0 } pens
            ? pens.Select(p => p.Index).ToList()
            : new[] { 0, 1, 2, 3, 4, 5, 6, 7 };

        /// <summary>Color swatch of the current pen; unconfigured pens use default colors.</summary>
        public Brush PenColor
        {
            get
            {
                // A new brush is built on every read and frozen, so WPF treats it as read-only and
                // it can be shared across threads.
                var brush = new SolidColorBrush(_ResolvePenColor(TempSpiral.PenIndex));
                brush.Freeze();
                return brush;
            }
        }

        /// <summary>
        /// The first configured pen with a matching index wins; with no match or no pen list, the
        /// built-in table is used.
        /// </summary>
        private Color _ResolvePenColor(int penIndex)
        {
            var pens = _Workspace?.Model?.Pens?.Pens;
            if (pens is not null)
                foreach (var pen in pens)
                    if (pen.Index == penIndex)
                        return _ArgbToColor(pen.ColorArgb);
            return _ArgbToColor(_DefaultPenArgb(penIndex));
        }

        private static Color _ArgbToColor(uint argb)
        {
            // The top byte becomes alpha, then red, green and blue; for example 0x11223344 gives A
            // 0x11, R 0x22, G 0x33, B 0x44.
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }

        private static uint _DefaultPenArgb(int penIndex)
        {
            var defaults = new uint[]
            {
                0xFF000000,
                0xFF0000FF,
                0xFF00FF00,
                0xFFFF00FF,
                0xFFFF0000,
                0xFFFFFF00,
                0xFF00FFFF,
                0xFFFFA0A0,
                0xFF800000,
                0xFF800080,
                0xFF20A0A0,
                0xFFE040A0,
                0xFFC040C0,
                0xFFA0C040,
                0xFF808040,
                0xFFC0A0E0,
                0xFFA04030,
                0xFF206060,
                0xFF203060,
            };
            // A negative index or one past the end of the table falls back to the first entry.
            return penIndex >= 0 && penIndex < defaults.Length ? defaults[penIndex] : defaults[0];
        }

        /// <summary>
        /// New spiral built from the stored defaults; passing a null centre makes the stored
        /// default centre apply.
        /// </summary>
        public SpiralCreationDialog(double radiusX, double radiusY) : this(SpiralDefaults.LoadStored(InteractiveContext.Current), radiusX, radiusY, null)
        {
        }

        /// <summary>
        /// Edit mode: the draft comes from source.CreateParameterCopy(), the centre from the source
        /// body's position (the origin when there is no body), and the window gets the modify
        /// title.
        /// </summary>
        public SpiralCreationDialog(Spiral source) : this(source.CreateParameterCopy(), source.Body?.Position ?? Pnt.Origin, true)
        {
        }

        /// <summary>
        /// Same as the public radii constructor, but the given centre overrides the stored one.
        /// </summary>
        internal SpiralCreationDialog(double radiusX, double radiusY, Pnt center) : this(SpiralDefaults.LoadStored(InteractiveContext.Current), radiusX, radiusY, center) { }

        /// <summary>
        /// A new spiral from the stored defaults (the built-in ones when none are stored), sized to
        /// the radii. With no centre given it goes where the last spiral was inserted.
        /// </summary>
        private SpiralCreationDialog(SpiralDefaults? defaults, double radiusX, double radiusY, Pnt? center)
            : this((defaults ?? new SpiralDefaults()).CreateForOutline(radiusX, radiusY),
                center ?? new Pnt(defaults?.CenterX ?? 0, defaults?.CenterY ?? 0, 0), false)
        {
        }

        /// <summary>
        /// TempSpiral and _Unit are set before DataContext and InitializeComponent because the
        /// bound display properties read both of them while the XAML loads.
        /// </summary>
        private SpiralCreationDialog(Spiral draft, Pnt center, bool edit)
        {
            _Workspace = InteractiveContext.Current?.Workspace;
            _Unit = _Workspace?.RulerUnit == Workspace.RulerUnits.Inch ? 25.4 : 1;
            _InitialCenter = center;
            // Captured before the window is bound, so it records the draft exactly as it was
            // passed in.
            _InitialParameters = draft.CapturePreparedSpiralData();
            TempSpiral = draft;

            DataContext = this;
            InitializeComponent();
            if (edit)
                Title = Strings.WTitle_ModifySpiral;

            // Equal radii keeps RadiusY linked.
            RadiusXInput.TextChanged += (_, _) =>
            {
                // While radii are equal, the RadiusY box copies the X text so it shows the value
                // TryAccept will use for both.
                if (draft.EqualRadius)
                    RadiusYInput.Text = RadiusXInput.Text;
            };
            // Subscribed to the draft object itself; each of its property names is mapped to the
            // notifications of this window's properties that depend on it.
            draft.PropertyChanged += (_, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(Spiral.PenIndex):
                        RaisePropertyChanged(nameof(PenColor));
                        break;
                    case nameof(Spiral.Mode):
                        _RaisePitchModeChanged();
                        break;
                    case nameof(Spiral.Direction):
                        _RaiseDirectionChanged();
                        break;
                    case nameof(Spiral.DoubleStart):
                        RaisePropertyChanged(nameof(DoubleStartIndex));
                        break;
                    case nameof(Spiral.DoubleSpiral):
                        RaisePropertyChanged(nameof(SingleSpiral));
                        break;
                    case nameof(Spiral.EqualRadius):
                        RaisePropertyChanged(nameof(IndependentRadii));
                        // Turning equal radii on copies the X text across right away instead of
                        // waiting for the next edit.
                        if (draft.EqualRadius)
                            RadiusYInput.Text = RadiusXInput.Text;
                        break;
                }
            };
        }

        /// <summary>
        /// True when every snapshot field reads back equal from the source; object.Equals on boxed
        /// values needs both the type and the value to match.
        /// </summary>
        internal bool MatchesSource(Spiral source)
        {
            return _InitialParameters.All(p => Equals(source.ReadPreparedSpiralData(p.Key), p.Value));
        }

        /// <summary>
        /// Returns the value in millimetres, keeping prior when the box still shows prior's display
        /// form; example in inches: prior 25.4 is shown as 1, so 1 gives exactly 25.4 while 2 gives
        /// 50.8.
        /// </summary>
        private bool ReadLength(ValueEditBox input, double prior, double minimum, out double mm)
        {
            mm = prior;
            if (!input.TryGetPendingValue(out double value))
                return Fail(input);
            // Display conversions must not drift untouched hidden values on accept.
            mm = value.Equals(_ToDisplay(prior)) ? prior : value * _Unit;
            // Because && binds tighter than ||, the value passes when it is finite and either at
            // least minimum or equal to prior, so an existing value below the minimum is accepted
            // if left untouched; otherwise Fail flags the box.
            return double.IsFinite(mm) && (mm >= minimum || mm.Equals(prior)) || Fail(input);
        }

        private bool ReadLoops(ValueEditBox input, int prior, out int count)
        {
            count = prior;
            // A disabled box keeps the prior count without checking it.
            if (!input.IsEnabled)
                return true;
            // Must be a whole number from 1 up to int.MaxValue; 0 or 2.5 fails.
            if (!input.TryGetPendingValue(out double value) || value is < 1 or > int.MaxValue || value != Math.Truncate(value))
                return Fail(input);
            count = (int)value;
            return true;
        }

        /// <summary>
        /// Always returns false so callers can write return Fail(...); with an input given, that
        /// box is flagged and focused.
        /// </summary>
        private bool Fail(ValueEditBox input = null, string key = "Spiral_InvalidGeometry")
        {
            InputError.Text = Tr.T(key);
            InputError.Visibility = Visibility.Visible;
            if (input is not null)
            {
                input.EvaluationError = true;
                input.Focus();
            }
            return false;
        }

        /// <summary>
        /// Validates the inputs into a copy and returns true with Result and ResultCenter set; on
        /// false, Result stays null and InputError shows why.
        /// </summary>
        public bool TryAccept()
        {
            Result = null;
            InputError.Text = string.Empty;
            InputError.Visibility = Visibility.Collapsed;

            // Values go into a copy, so a failed check leaves TempSpiral as it was.
            var candidate = TempSpiral.CreateParameterCopy();
            // The || chain stops at the first failing box, so only that box is flagged and
            // focused; the centre uses double.MinValue as its minimum so any finite value passes.
            if (!ReadLength(CenterXInput, _InitialCenter.X, double.MinValue, out double cx) ||
                !ReadLength(CenterYInput, _InitialCenter.Y, double.MinValue, out double cy) ||
                !ReadLength(RadiusXInput, candidate.RadiusX, 0.01, out double rx) ||
                !ReadLength(MinRadiusInput, candidate.MinRadius, 0, out double minRadius) ||
                !ReadLength(MinPitchInput, candidate.MinPitch, 0.01, out double minPitch) ||
                !ReadLoops(OuterLoopsInput, candidate.OuterLoops, out int outerLoops) ||
                !ReadLoops(InnerLoopsInput, candidate.InnerLoops, out int innerLoops))
                return false;

            // With equal radii the RadiusY box is not read and ry follows rx.
            double ry = rx;
            double maxPitch = candidate.MaxPitch;
            double increment = candidate.PitchIncrement;
            if (!candidate.EqualRadius && !ReadLength(RadiusYInput, candidate.RadiusY, 0.01, out ry))
                return false;
            // Max pitch and increment are read only outside uniform mode; in uniform mode their
            // earlier values are kept.
            if (IsNotModeUniform && (!ReadLength(MaxPitchInput, maxPitch, 0.01, out maxPitch) ||
                !ReadLength(PitchIncrementInput, increment, 0, out increment)))
                return false;

            candidate.RadiusX = rx;
            candidate.RadiusY = ry;
            candidate.MinRadius = minRadius;
            if (candidate.MinPitch != minPitch)
                candidate.MinPitch = minPitch;
            if (candidate.MaxPitch != maxPitch)
                candidate.MaxPitch = maxPitch;
            candidate.PitchIncrement = increment;
            candidate.OuterLoops = outerLoops;
            candidate.InnerLoops = innerLoops;
            // Legacy parameters whose options are left untouched keep the legacy algorithm.
            if ((int)_InitialParameters[SpiralDataField.AlgorithmVersion] == 0
                && (minRadius != 0 || (double)_InitialParameters[SpiralDataField.MinRadius] == minRadius)
                && _InitialParameters.Where(p => p.Key >= SpiralDataField.CounterClockwise && p.Key <= SpiralDataField.PenIndex).All(p => Equals(candidate.ReadPreparedSpiralData(p.Key), p.Value)))
                candidate.AlgorithmVersion = 0;

            // The minimum radius must stay below RadiusX, except on the legacy algorithm when
            // neither value changed; for example, a legacy snapshot with both at 10 passes
            // untouched, but editing both to 12 fails.
            if (minRadius >= rx && (candidate.AlgorithmVersion > 0
                || minRadius != (double)_InitialParameters[SpiralDataField.MinRadius] || rx != (double)_InitialParameters[SpiralDataField.RadiusX]))
                return Fail(MinRadiusInput);
            // A capacity failure shows its own message without focusing a box; any other
            // ArgumentException shows the general invalid-geometry message.
            try { candidate.ValidateGeneration(); }
            catch (SpiralGeometryCapacityException) { return Fail(null, "Spiral_GenerationCapacity"); }
            catch (ArgumentException) { return Fail(); }

            // Z comes from the initial centre because only X and Y can be edited.
            ResultCenter = new Pnt(cx, cy, _InitialCenter.Z);
            Result = candidate;
            return true;
        }

        /// <summary>
        /// Setting DialogResult closes a window shown with ShowDialog; when the window is not
        /// visible, Close is called instead.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryAccept()) return;
            TempSpiral = Result;
            if (IsVisible) DialogResult = true;
            else Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing Result lets the caller tell a cancel apart from an earlier accepted value.
            Result = null;
            Close();
        }

        private void Preview_Cycle_Click(object sender, RoutedEventArgs e)
        {
            // Steps to the next row and wraps around; with three modes, row 2 goes back to row 0.
            int nextIndex = (_CurrentModeIndex + 1) % _PitchModes.Length;
            TempSpiral.Mode = _PitchModes[nextIndex].Mode;
        }

        /// <summary>Toggle the machining direction; the Direction change notification refreshes the dependent properties.</summary>
        private void DirectionCycle_Click(object sender, RoutedEventArgs e)
        {
            TempSpiral.Direction = IsDirOuterToInner ? Spiral.MachiningDir.InnerToOuter : Spiral.MachiningDir.OuterToInner;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Notifications are raised on the calling thread.
        /// </summary>
        private void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
