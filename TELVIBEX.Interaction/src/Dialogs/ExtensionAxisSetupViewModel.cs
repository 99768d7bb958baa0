using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs;

/// <summary>延展轴设置/创建对话框的可测试视图模型。</summary>
public partial class ExtensionAxisSetupViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Combined with FieldsEnabled in IdEnabled, so the axis ID selector can be locked while the
    /// other fields stay editable.
    /// </summary>
    private readonly bool _axisIdRelevant;
    /// <summary>
    /// Chooses between the rotary settings and the Z calibration group; ShowZCalibration is its
    /// negation, so exactly one of the two groups is shown.
    /// </summary>
    private readonly bool _showRotary;
    /// <summary>
    /// Working clone of Source made once in the constructor. LoadFromConfig copies most of its
    /// values into fields, but the encoder properties read and write it directly, and
    /// CopyEncoderSettings copies those values into snapshots and into Source.
    /// </summary>
    private readonly ExtensionAxisConfig _editing;

    /// <summary>
    /// Set only while a rotary move or an encoder job runs, and null otherwise;
    /// CancelCorrectionMove reads it to request cancellation.
    /// </summary>
    private CancellationTokenSource _correctionMoveCts;
    /// <summary>
    /// Driver of the running job, kept so CancelCorrectionMove can call Abort on it in addition to
    /// cancelling the token.
    /// </summary>
    private IRotaryAxisDriver _correctionDriver;
    /// <summary>
    /// Scale that was in effect when the last correction move started. CalculateStepCorrection
    /// multiplies it rather than the current field, so the command/measured ratio corrects the
    /// scale the move actually used.
    /// </summary>
    private double _correctionBaselineScale;
    /// <summary>
    /// Last encoder measurement, held as a candidate until ApplyEncoderCalibration applies it or a
    /// setting change discards it.
    /// </summary>
    private RotaryEncoderMotionSample _encoderCandidate;
    /// <summary>
    /// Value of EncoderSignature taken when the candidate was measured; the candidate is applicable
    /// only while the current signature still matches it.
    /// </summary>
    private string _encoderCandidateSignature;

    public ExtensionAxisSetupViewModel(ExtensionAxisConfig source, bool axisIdRelevant = true, bool showRotary = true)
    {
        Source = source;
        _axisIdRelevant = axisIdRelevant;
        _showRotary = showRotary;
        // The clone must exist before LoadFromConfig, which reads every value from _editing.
        _editing = Clone(source);
        // LoadFromConfig assigns through the property setters, so each load also raises the
        // dependent notifications that Set cascades.
        LoadFromConfig();
        // Uses the normalized scale, so a zero, negative or non-finite stored scale starts the
        // correction baseline at 1.0.
        _correctionBaselineScale = NormalizedScale;
        CorrectionCalculatedScale = NormalizedScale;
        CorrectionStatus = Tr.T("RotCal_Status_Ready");
        CalculateCorrectionCommand = new RelayCommand(CalculateStepCorrection);
        ApplyCorrectionCommand = new RelayCommand(ApplyCalculatedScale);
        ResetCorrectionCommand = new RelayCommand(ResetStepCorrection);
        // The CanExecute delegate disables the move while any hardware job is busy; the jobs call
        // CommandManager.InvalidateRequerySuggested so that WPF rechecks it.
        RunCorrectionMoveCommand = new RelayCommand(
            async () => await RunCorrectionMoveAsync(),
            () => !IsCorrectionBusy);
        MoveZCalTestCommand = new RelayCommand(async () => await RunZCalTestMoveAsync(), () => !ZCalBusy);
        CalculateZCalCommand = new RelayCommand(CalculateZCal);
        ApplyZCalCommand = new RelayCommand(ApplyZCal);
        // Must run after LoadFromConfig, because it seeds PulseSetupValue from
        // EffectivePulsesPerRevolution, which depends on the loaded pulse fields.
        InitializeServoCalibration();
    }

    /// <summary>
    /// Recomputed when IsEnabled changes (Set) and when IsCorrectionBusy changes
    /// (OnServoPropertyChanged).
    /// </summary>
    public bool IdEnabled => FieldsEnabled && _axisIdRelevant;

    /// <summary>是否显示旋转轴/标记设置(普通XYZ轴机选择False)。</summary>
    public bool ShowRotary => _showRotary;

    public ExtensionAxisConfig Source { get; }

    private bool _isEnabled;
    /// <summary>
    /// Set raises IsEnabled itself and, for this name, the enable states of the zero, ID and
    /// orientation fields; FieldsEnabled is raised here because Set does not list it for IsEnabled.
    /// </summary>
    public bool IsEnabled { get => _isEnabled; set { if (Set(ref _isEnabled, value)) OnPropertyChanged(nameof(FieldsEnabled)); } }
    /// <summary>
    /// False while a hardware job runs, so every field bound to it locks during a move or encoder
    /// read.
    /// </summary>
    public bool FieldsEnabled => _isEnabled && !IsCorrectionBusy;

    private bool _invertDirection;
    public bool InvertDirection { get => _invertDirection; set => Set(ref _invertDirection, value); }

    private bool _isRotaryAxis;
    public bool IsRotaryAxis { get => _isRotaryAxis; set { if (Set(ref _isRotaryAxis, value)) OnPropertyChanged(nameof(RotaryOrientationEnabled)); } }
    private bool _cc3dRotaryAxisConfigured;
    public bool Cc3dRotaryAxisConfigured { get => _cc3dRotaryAxisConfigured; set => Set(ref _cc3dRotaryAxisConfigured, value); }
    private bool _cc3dRStartActiveHigh;
    public bool Cc3dRStartActiveHigh { get => _cc3dRStartActiveHigh; set => Set(ref _cc3dRStartActiveHigh, value); }
    private bool _cc3dRStopActiveHigh;
    public bool Cc3dRStopActiveHigh { get => _cc3dRStopActiveHigh; set => Set(ref _cc3dRStopActiveHigh, value); }
    private bool _cc3dRHardwareVerified;
    public bool Cc3dRHardwareVerified { get => _cc3dRHardwareVerified; set => Set(ref _cc3dRHardwareVerified, value); }
    /// <summary>
    /// Set raises this when AxisId or IsRotaryAxis changes; it is true only for axis "R" when the
    /// rotary settings are shown.
    /// </summary>
    public bool ShowRSettings => ShowRotary && AxisId == "R";
    private int _cc3dHomeInputSelection;
    public int Cc3dHomeInputSelection { get => _cc3dHomeInputSelection; set => Set(ref _cc3dHomeInputSelection, value); }
    /// <summary>
    /// Index 0 means unassigned. The selection equals the config's home input index plus one, so a
    /// config index of -1 shows as unassigned and index 3 shows "INPUT4". A new array is built on
    /// each read.
    /// </summary>
    public string[] Cc3dHomeInputOptions =>
    [
        AxisSettingsText.T("HomeInputUnassigned"),
        "INPUT1", "INPUT2", "INPUT3", "INPUT4", "INPUT5",
        "INPUT6", "INPUT7", "INPUT8", "INPUT9", "INPUT10",
        "INPUT11", "INPUT12", "INPUT13", "INPUT14", "INPUT15"
    ];

    /// <summary>
    /// Mapped to AxisIndex 0..3 as X, Y, Z, R in both directions; any other text maps to 0.
    /// </summary>
    private string _axisId = "X";
    public string AxisId { get => _axisId; set => Set(ref _axisId, value); }

    private uint _pulsesPerRevolution;
    public uint PulsesPerRevolution { get => _pulsesPerRevolution; set => Set(ref _pulsesPerRevolution, value); }

    private float _lengthPerRevolution;
    /// <summary>XYZ每圈mm(旋转轴时忽略)。</summary>
    public float LengthPerRevolution { get => _lengthPerRevolution; set => Set(ref _lengthPerRevolution, value); }

    private float _minCoord;
    public float MinCoord { get => _minCoord; set => Set(ref _minCoord, value); }
    private float _maxCoord;
    public float MaxCoord { get => _maxCoord; set => Set(ref _maxCoord, value); }

    private uint _minSpeed;
    public uint MinSpeed { get => _minSpeed; set => Set(ref _minSpeed, value); }
    private uint _maxSpeed;
    public uint MaxSpeed { get => _maxSpeed; set => Set(ref _maxSpeed, value); }
    private float _accelTime;
    public float AccelTime { get => _accelTime; set => Set(ref _accelTime, value); }
    private bool _returnToStartAfterMark;
    public bool ReturnToStartAfterMark { get => _returnToStartAfterMark; set => Set(ref _returnToStartAfterMark, value); }
    private uint _runSpeed;
    public uint RunSpeed { get => _runSpeed; set => Set(ref _runSpeed, value); }

    /// <summary>
    /// For a linear axis the factor is 1, so display units equal pulses per second. For a rotary
    /// axis it is pulses per degree: 10000 pulses per revolution, ratio 3 and scale 1 give
    /// 10000*3*1/360 = 83.333 pulses per degree.
    /// </summary>
    private double SpeedPulsesPerDisplayUnit =>
        !IsRotaryAxis ? 1.0 : PulsesPerRevolution * ReductionRatio * ScaleCompensation / 360.0;

    /// <summary>
    /// For a rotary axis all three factors must be finite and positive. The last check also
    /// requires the largest displayable speed, uint.MaxValue divided by the factor, to be finite.
    /// For a linear axis the factor is 1, so conversion is always possible.
    /// </summary>
    private bool CanConvertSpeed
    {
        get
        {
            // Checked before the factor is computed so that a zero or NaN part cannot produce an
            // infinite or NaN factor.
            if (IsRotaryAxis && !(PulsesPerRevolution > 0 && double.IsFinite(ReductionRatio) && ReductionRatio > 0
                && double.IsFinite(ScaleCompensation) && ScaleCompensation > 0))
                return false;
            var perUnit = SpeedPulsesPerDisplayUnit;
            return double.IsFinite(perUnit) && perUnit > 0 && double.IsFinite(uint.MaxValue / perUnit);
        }
    }

    public string SpeedUnitText => Tr.T(IsRotaryAxis ? "Common_DegPerSec" : "Common_PulsePerSec");
    public bool SpeedInputsEnabled => FieldsEnabled && CanConvertSpeed;
    public bool HomeSpeedInputEnabled => ZeroFieldsEnabled && CanConvertSpeed;
    /// <summary>
    /// Display value of one pulse per second: with 83.333 pulses per degree the minimum is about
    /// 0.012 °/s.
    /// </summary>
    public double SpeedDisplayMinimum => CanConvertSpeed ? 1.0 / SpeedPulsesPerDisplayUnit : 0;
    /// <summary>
    /// Display value of uint.MaxValue pulses per second, the largest speed FromSpeedDisplay can
    /// store.
    /// </summary>
    public double SpeedDisplayMaximum => CanConvertSpeed ? uint.MaxValue / SpeedPulsesPerDisplayUnit : 0;
    /// <summary>
    /// Takes the smaller of 1e-10 and the display size of a quarter pulse.
    /// </summary>
    public double SpeedDisplayUpdateThreshold => CanConvertSpeed
        ? Math.Min(1e-10, 0.25 / SpeedPulsesPerDisplayUnit)
        : 1e-10;
    /// <summary>
    /// Uses enough decimals that one step in the last digit is at most half a pulse: 83.333 pulses
    /// per degree gives ceil(1.92+0.30) = 3 digits, while 27777.8 gives ceil(4.44+0.30) = 5. Linear
    /// axes show whole pulses.
    /// </summary>
    public int SpeedDisplayPrecision => !IsRotaryAxis || !CanConvertSpeed
        ? 0
        : Math.Max(3, (int)Math.Ceiling(Math.Log10(SpeedPulsesPerDisplayUnit) + Math.Log10(2.0)));

    /// <summary>
    /// These four setters store pulses through FromSpeedDisplay and throw
    /// ArgumentOutOfRangeException for unconvertible input, so the stored pulse value stays
    /// unchanged on bad input.
    /// </summary>
    public double MinSpeedDisplay { get => ToSpeedDisplay(MinSpeed); set => MinSpeed = FromSpeedDisplay(value); }
    public double MaxSpeedDisplay { get => ToSpeedDisplay(MaxSpeed); set => MaxSpeed = FromSpeedDisplay(value); }
    public double RunSpeedDisplay { get => ToSpeedDisplay(RunSpeed); set => RunSpeed = FromSpeedDisplay(value); }
    public double HomeSpeedDisplay { get => ToSpeedDisplay(HomeSpeed); set => HomeSpeed = FromSpeedDisplay(value); }

    /// <summary>
    /// Shows 0 whenever the factor cannot be formed, instead of dividing by an invalid value.
    /// </summary>
    private double ToSpeedDisplay(uint pulsesPerSecond) =>
        CanConvertSpeed ? pulsesPerSecond / SpeedPulsesPerDisplayUnit : 0;

    /// <summary>
    /// Converts degrees (or pulses) per second back to whole pulses per second: 1.5 °/s at 83.333
    /// pulses per degree rounds to 125.
    /// </summary>
    private uint FromSpeedDisplay(double value)
    {
        // Zero, negative and non-finite input are rejected, because a stored speed must be at
        // least one pulse per second.
        if (!CanConvertSpeed || !double.IsFinite(value) || value <= 0)
            throw new ArgumentOutOfRangeException(nameof(value));
        // Midpoints round away from zero, so 0.5 pulse becomes 1 and passes the check below.
        var pulses = Math.Round(value * SpeedPulsesPerDisplayUnit, MidpointRounding.AwayFromZero);
        if (!double.IsFinite(pulses) || pulses < 1 || pulses > uint.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(value));
        // The range check above guarantees that this checked cast cannot overflow.
        return checked((uint)pulses);
    }

    /// <summary>
    /// Every displayed speed and its limits depend on the factor and on the enable flags, so all of
    /// them are refreshed together whenever any input changes.
    /// </summary>
    private void RaiseSpeedDisplayProperties()
    {
        OnPropertyChanged(nameof(SpeedUnitText));
        OnPropertyChanged(nameof(SpeedDisplayPrecision));
        OnPropertyChanged(nameof(SpeedDisplayMinimum));
        OnPropertyChanged(nameof(SpeedDisplayMaximum));
        OnPropertyChanged(nameof(SpeedDisplayUpdateThreshold));
        OnPropertyChanged(nameof(SpeedInputsEnabled));
        OnPropertyChanged(nameof(HomeSpeedInputEnabled));
        OnPropertyChanged(nameof(MinSpeedDisplay));
        OnPropertyChanged(nameof(MaxSpeedDisplay));
        OnPropertyChanged(nameof(RunSpeedDisplay));
        OnPropertyChanged(nameof(HomeSpeedDisplay));
    }

    private double _reductionRatio;
    public double ReductionRatio { get => _reductionRatio; set => Set(ref _reductionRatio, value);    }
    private double _workDiameter;
    public double WorkDiameter { get => _workDiameter; set => Set(ref _workDiameter, value); }
    private double _focusLength;
    public double FocusLength { get => _focusLength; set => Set(ref _focusLength, value); }
    private int _settleTimeMs;
    public int SettleTimeMs { get => _settleTimeMs; set => Set(ref _settleTimeMs, value); }

    /// <summary>
    /// Set raises ZeroFieldsEnabled when this flips, and HomeSpeedInputEnabled through the speed
    /// cascade.
    /// </summary>
    private bool _hasZeroSignal;
    public bool HasZeroSignal
    {
        get => _hasZeroSignal;
        set { if (Set(ref _hasZeroSignal, value)) OnPropertyChanged(nameof(ZeroFieldsEnabled)); }
    }
    /// <summary>
    /// Homing fields are editable only when the axis is enabled, no job is running and a zero
    /// signal is present.
    /// </summary>
    public bool ZeroFieldsEnabled => FieldsEnabled && _hasZeroSignal;

    public string[] RotaryAxisOrientationOptions { get; } = ["X", "Y", "Z"];
    private string _rotaryAxisOrientation = "Z";
    /// <summary>
    /// Held as text. CommitToSource maps "X" and "Y" to the enum and any other text to Z;
    /// LoadFromConfig fills it from the enum's name.
    /// </summary>
    public string RotaryAxisOrientation { get => _rotaryAxisOrientation; set => Set(ref _rotaryAxisOrientation, value); }
    /// <summary>
    /// Recomputed when IsRotaryAxis, IsEnabled or IsCorrectionBusy changes.
    /// </summary>
    public bool RotaryOrientationEnabled => FieldsEnabled && _isRotaryAxis;
    private bool _zeroSignalNormallyClosed;
    public bool ZeroSignalNormallyClosed { get => _zeroSignalNormallyClosed; set => Set(ref _zeroSignalNormallyClosed, value); }

    private uint _homeSpeed;
    public uint HomeSpeed { get => _homeSpeed; set => Set(ref _homeSpeed, value); }
    private double _zeroOffset;
    public double ZeroOffset { get => _zeroOffset; set => Set(ref _zeroOffset, value); }
    private uint _homeTimeoutSeconds;
    public uint HomeTimeoutSeconds { get => _homeTimeoutSeconds; set => Set(ref _homeTimeoutSeconds, value); }
    private bool _isAccurateZero;
    public bool IsAccurateZero
    {
        get => _isAccurateZero;
        set => Set(ref _isAccurateZero, value);
    }
    private double _scaleCompensation;
    public double ScaleCompensation { get => _scaleCompensation; set => Set(ref _scaleCompensation, value); }
    private double _backlashCompensation;
    public double BacklashCompensation { get => _backlashCompensation; set => Set(ref _backlashCompensation, value); }
    private double _misalignmentCompensation;
    public double MisalignmentCompensation { get => _misalignmentCompensation; set => Set(ref _misalignmentCompensation, value); }

    /// <summary>
    /// Entries are translated labels; the selected label itself decides the correction mode.
    /// </summary>
    public string[] CorrectionModeOptions { get; } =
    [
        Tr.T("RotCal_Mode_Angle"),
        Tr.T("RotCal_Mode_Circumference")
    ];

    /// <summary>
    /// Starts in angle mode.
    /// </summary>
    private string _correctionMode = Tr.T("RotCal_Mode_Angle");
    public string CorrectionMode
    {
        get => _correctionMode;
        set
        {
            // The unit and the two field labels depend on the mode, so they are raised only when
            // the mode text really changes.
            if (Set(ref _correctionMode, value))
            {
                OnPropertyChanged(nameof(CorrectionUnitText));
                OnPropertyChanged(nameof(CorrectionCommandLabel));
                OnPropertyChanged(nameof(CorrectionMeasuredLabel));
            }
        }
    }

    /// <summary>
    /// Ordinal comparison against the translated circumference label; any other text, including an
    /// unknown one, counts as angle mode.
    /// </summary>
    private bool IsCircumferenceCorrection => string.Equals(
        CorrectionMode,
        Tr.T("RotCal_Mode_Circumference"),
        StringComparison.Ordinal);
    public string CorrectionUnitText => IsCircumferenceCorrection ? "mm" : "°";
    public string CorrectionCommandLabel => Tr.T(
        IsCircumferenceCorrection ? "RotCal_CommandLength" : "RotCal_CommandAngle");
    public string CorrectionMeasuredLabel => Tr.T(
        IsCircumferenceCorrection ? "RotCal_MeasuredLength" : "RotCal_MeasuredAngle");

    /// <summary>
    /// Default command of 360, a full turn in angle mode.
    /// </summary>
    private double _correctionCommandValue = 360;
    public double CorrectionCommandValue
    {
        get => _correctionCommandValue;
        set => Set(ref _correctionCommandValue, value);
    }

    private double _correctionMeasuredValue;
    public double CorrectionMeasuredValue
    {
        get => _correctionMeasuredValue;
        set => Set(ref _correctionMeasuredValue, value);
    }

    /// <summary>
    /// Only the calculation, apply, reset and encoder-apply methods write this value; the UI can
    /// only read it.
    /// </summary>
    private double _correctionCalculatedScale = 1;
    public double CorrectionCalculatedScale
    {
        get => _correctionCalculatedScale;
        private set => Set(ref _correctionCalculatedScale, value);
    }

    private string _correctionStatus;
    public string CorrectionStatus
    {
        get => _correctionStatus;
        private set => Set(ref _correctionStatus, value);
    }

    private bool _isCorrectionBusy;
    /// <summary>
    /// Its Set call also reaches OnServoPropertyChanged, which refreshes every enable flag and
    /// command state when the busy state flips.
    /// </summary>
    public bool IsCorrectionBusy
    {
        get => _isCorrectionBusy;
        private set => Set(ref _isCorrectionBusy, value);
    }

    public ICommand CalculateCorrectionCommand { get; }
    public ICommand ApplyCorrectionCommand { get; }
    public ICommand ResetCorrectionCommand { get; }
    public ICommand RunCorrectionMoveCommand { get; }

    /// <summary>
    /// Falls back to 1.0 for a zero, negative or non-finite scale, so derived values never become
    /// zero or NaN from a bad scale.
    /// </summary>
    private double NormalizedScale => double.IsFinite(ScaleCompensation) && ScaleCompensation > 0
        ? ScaleCompensation
        : 1.0;

    /// <summary>
    /// Pulses for one revolution of the load: 10000 pulses per revolution, ratio 3 and scale 1.02
    /// give 30600. A linear axis, or a ratio at or below 1e-9, uses a ratio of 1.
    /// </summary>
    public double EffectivePulsesPerRevolution
    {
        get
        {
            var ratio = IsRotaryAxis && ReductionRatio > 1e-9 ? ReductionRatio : 1.0;
            return PulsesPerRevolution * ratio * NormalizedScale;
        }
    }

    /// <summary>
    /// Travel per commanded pulse. On a rotary axis it is the surface distance: a diameter of 50
    /// gives 157.08 mm / 30600, about 0.00513 mm. A linear axis uses length per revolution instead;
    /// non-positive inputs yield 0.
    /// </summary>
    public double UnitPerPulse
    {
        get
        {
            var pulses = EffectivePulsesPerRevolution;
            if (pulses <= 1e-9)
                return 0;
            if (IsRotaryAxis)
            {
                if (WorkDiameter <= 1e-9)
                    return 0;
                return Math.PI * WorkDiameter / pulses;
            }

            return LengthPerRevolution <= 1e-9 ? 0 : LengthPerRevolution / pulses;
        }
    }

    /// <summary>
    /// New scale = baseline * command / measured. Commanding 360° and measuring 355° at baseline
    /// 1.0 gives 1.01408, so a short move gets more pulses. Command and measured value must be in
    /// the same unit, degrees or mm, depending on the mode.
    /// </summary>
    private void CalculateStepCorrection()
    {
        var command = CorrectionCommandValue;
        var measured = CorrectionMeasuredValue;
        // Both inputs must be positive; a zero measurement would divide by zero.
        if (command <= 1e-9 || measured <= 1e-9)
        {
            CorrectionStatus = Tr.T("RotCal_Status_PositiveValuesRequired");
            return;
        }

        // A baseline at or below 0 falls back to 1.0.
        var baseline = _correctionBaselineScale > 0 ? _correctionBaselineScale : 1.0;
        var calculated = baseline * command / measured;
        if (!double.IsFinite(calculated) || calculated <= 0)
        {
            CorrectionStatus = Tr.T("RotCal_Status_InvalidResult");
            return;
        }

        CorrectionCalculatedScale = calculated;
        // The result is stored even outside 0.1 to 10; the status only adds a warning text.
        var warning = calculated is < 0.1 or > 10.0 ? Tr.T("RotCal_Status_UnusualResultWarning") : "";
        CorrectionStatus = string.Format(
            Tr.T("RotCal_Status_Calculated"),
            baseline,
            command,
            measured,
            calculated,
            warning);
    }

    /// <summary>
    /// Writes the calculated scale into ScaleCompensation. Set then refreshes the derived pulse
    /// values and clears the configured flag, the verified flag and the encoder candidate. The
    /// baseline is left unchanged, so recalculating with the same inputs gives the same scale
    /// instead of compounding.
    /// </summary>
    private void ApplyCalculatedScale()
    {
        if (CorrectionCalculatedScale <= 0 || !double.IsFinite(CorrectionCalculatedScale))
        {
            CorrectionStatus = Tr.T("RotCal_Status_NoValidScale");
            return;
        }

        ScaleCompensation = CorrectionCalculatedScale;
        // The old measurement belongs to the previous scale, so it is cleared to force a new move
        // and measurement.
        CorrectionMeasuredValue = 0;
        CorrectionStatus = string.Format(
            Tr.T("RotCal_Status_ScaleApplied"),
            ScaleCompensation);
    }

    /// <summary>
    /// Returns to a neutral scale of 1.0 and resets the baseline as well, so the next calculation
    /// does not build on an earlier correction.
    /// </summary>
    private void ResetStepCorrection()
    {
        ScaleCompensation = 1.0;
        _correctionBaselineScale = 1.0;
        CorrectionCalculatedScale = 1.0;
        CorrectionMeasuredValue = 0;
        CorrectionStatus = Tr.T("RotCal_Status_Reset");
    }

    /// <summary>
    /// Rotates a rotary axis by the commanded amount with the unsaved dialog values, so the user
    /// can measure the real travel. Moves that are stopped, fail or are cancelled end in a status
    /// text instead of an exception.
    /// </summary>
    internal async Task RunCorrectionMoveAsync()
    {
        if (!IsRotaryAxis)
        {
            CorrectionStatus = Tr.T("RotCal_Status_RotaryOnly");
            return;
        }

        if (CorrectionCommandValue <= 1e-9)
        {
            CorrectionStatus = Tr.T("RotCal_Status_CommandPositive");
            return;
        }

        // In circumference mode the mm value is converted to degrees through the work diameter;
        // LengthToDegrees returns NaN when the diameter is not positive, and the check below
        // rejects that.
        var angle = IsCircumferenceCorrection
            ? LengthToDegrees(CorrectionCommandValue)
            : CorrectionCommandValue;
        if (angle <= 1e-9 || !double.IsFinite(angle))
        {
            CorrectionStatus = Tr.T("RotCal_Status_CannotConvertAngle");
            return;
        }

        // Built from the current form fields, so the move uses values the user has typed without
        // writing them to Source.
        var config = CreateConfigSnapshot();
        if (!config.IsEnabled)
        {
            CorrectionStatus = AxisSettingsText.T("RotaryCc3dEnableAxis");
            return;
        }
        // Records the scale this move runs with, so the later calculation corrects that scale even
        // if the field is edited in between.
        _correctionBaselineScale = config.ScaleCompensation;
        // A previous measurement refers to an earlier move, so it is cleared before the new one
        // starts.
        CorrectionMeasuredValue = 0;
        var moveCts = new CancellationTokenSource();
        IRotaryAxisDriver driver = null;
        // Published before the busy flag is raised, so CancelCorrectionMove can find the token as
        // soon as the UI allows a stop.
        _correctionMoveCts = moveCts;
        IsCorrectionBusy = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            CorrectionStatus = string.Format(Tr.T("RotCal_Status_Moving"), angle);
            driver = new Cc3dRotaryAxisDriver(config, false);
            _correctionDriver = driver;
            AxisTrafficLog.Log(FormattableString.Invariant(
                $"[RotCal] CC3D move start: {angle:F3}deg channel={config.AxisIndex} ppr={config.PulsesPerRevolution} ratio={config.ReductionRatio:R} scale={config.ScaleCompensation:R} invert={config.InvertDirection}"));
            // ConfigureAwait(true) keeps the continuation on the UI context, where the bound
            // status and busy properties are set.
            await driver.RotateByAsync(angle, moveCts.Token).ConfigureAwait(true);
            // After Abort the driver may return without throwing; checking the token reports that
            // case as interrupted rather than complete.
            if (moveCts.IsCancellationRequested)
            {
                SetCorrectionInterruptedStatus();
                return;
            }
            AxisTrafficLog.Log(FormattableString.Invariant(
                $"[RotCal] CC3D move done: pulses={driver.PositionPulses}"));
            CorrectionStatus = string.Format(
                Tr.T("RotCal_Status_MoveComplete"),
                CorrectionCommandValue,
                CorrectionUnitText);
        }
        catch (OperationCanceledException) when (moveCts.IsCancellationRequested)
        {
            SetCorrectionInterruptedStatus();
        }
        catch (Exception ex)
        {
            // Abort can make the driver fail with an unrelated exception, so a requested
            // cancellation is again reported as an interruption rather than as a failure.
            if (moveCts.IsCancellationRequested)
            {
                SetCorrectionInterruptedStatus();
                return;
            }
            AxisTrafficLog.Log("[RotCal] CC3D move failed: " + ex.GetType().Name + ": " + ex.Message);
            CorrectionStatus = string.Format(
                Tr.T("RotCal_Status_MoveFailed"),
                OperatorErrorText.Format(ex));
        }
        finally
        {
            // The shared fields are cleared only if they still hold this run's objects, so a job
            // that has already replaced them keeps its references.
            if (ReferenceEquals(_correctionDriver, driver))
                _correctionDriver = null;
            if (ReferenceEquals(_correctionMoveCts, moveCts))
                _correctionMoveCts = null;
            // CancelCorrectionMove catches ObjectDisposedException in case it cancels this source
            // just as it is disposed here.
            moveCts.Dispose();
            IsCorrectionBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Requests cancellation of the current correction move.</summary>
    /// <returns><see langword="true"/> when an in-flight task exists and cancellation was requested.</returns>
    public bool CancelCorrectionMove()
    {
        // Returns false when no job is running, so the caller can tell whether a stop was
        // requested.
        if (!IsCorrectionBusy) return false;
        // Local copies guard against the job's finally block nulling the fields between the check
        // and the use.
        var moveCts = _correctionMoveCts;
        var driver = _correctionDriver;
        CorrectionStatus = Tr.T("RotCal_Status_Stopping");
        try { moveCts?.Cancel(); } catch (ObjectDisposedException) { }
        // Abort errors are ignored, so that a stop request always completes; the job's own finally
        // block clears the busy state.
        try { driver?.Abort(); } catch (Exception) { }
        return true;
    }

    private void SetCorrectionInterruptedStatus() =>
        CorrectionStatus = Tr.T("RotCal_Status_Interrupted");

    /// <summary>
    /// Converts arc length on the workpiece surface to degrees: 78.54 mm on a 50 mm diameter is
    /// 78.54/157.08*360 = 180°.
    /// </summary>
    private double LengthToDegrees(double lengthMm)
    {
        if (WorkDiameter <= 1e-9) return double.NaN;
        return lengthMm / (Math.PI * WorkDiameter) * 360.0;
    }

    /// <summary>
    /// Starts from a fresh clone of Source, so settings the dialog does not edit (start speed,
    /// deceleration, home mode, work length and others) keep Source's values. The edited fields
    /// come from the form and the encoder fields from _editing.
    /// </summary>
    private ExtensionAxisConfig CreateConfigSnapshot()
    {
        var c = Clone(Source);
        c.IsEnabled = IsEnabled;
        c.InvertDirection = InvertDirection;
        c.IsRotaryAxis = IsRotaryAxis;
        // Same mapping as CommitToSource; unknown IDs become channel 0.
        c.AxisIndex = AxisId switch { "Y" => 1, "Z" => 2, "R" => 3, _ => 0 };
        c.PulsesPerRevolution = PulsesPerRevolution;
        c.LengthPerRevolution = LengthPerRevolution;
        c.MinCoord = MinCoord;
        c.MaxCoord = MaxCoord;
        c.MinSpeed = MinSpeed;
        c.MaxSpeed = MaxSpeed;
        c.AccelTime = AccelTime;
        c.ReturnToStartAfterMark = ReturnToStartAfterMark;
        c.RunSpeed = RunSpeed;
        c.ReductionRatio = ReductionRatio;
        c.WorkDiameter = WorkDiameter;
        c.FocusLength = FocusLength;
        c.SettleTimeMs = SettleTimeMs;
        c.ScaleCompensation = ScaleCompensation;
        c.BacklashCompensation = BacklashCompensation;
        c.MisalignmentCompensation = MisalignmentCompensation;
        c.HasZeroSignal = HasZeroSignal;
        // Converts the one-based list selection back to the stored index, so selection 0
        // (unassigned) becomes -1.
        c.Cc3dHomeInputIndex = Cc3dHomeInputSelection - 1;
        c.ZeroSignalNormallyClosed = ZeroSignalNormallyClosed;
        c.HomeSpeed = HomeSpeed;
        c.ZeroOffset = ZeroOffset;
        // The form holds seconds and the config milliseconds; LoadFromConfig divides by 1000 and
        // truncates, so 2500 ms shows as 2 s and a snapshot carries 2000.
        c.HomeTimeout = HomeTimeoutSeconds * 1000;
        c.IsAccurateZero = IsAccurateZero;
        c.Cc3dRStartActiveHigh = Cc3dRStartActiveHigh;
        c.Cc3dRStopActiveHigh = Cc3dRStopActiveHigh;
        c.Cc3dRHardwareVerified = Cc3dRHardwareVerified;
        c.Cc3dRotaryAxisConfigured = Cc3dRotaryAxisConfigured;
        CopyEncoderSettings(c);
        return c;
    }

    /// <summary>
    /// Both values depend on pulses, ratio, scale, diameter and length, and Set calls this for each
    /// of those names.
    /// </summary>
    private void RaiseStepCorrectionDerivedProperties()
    {
        OnPropertyChanged(nameof(EffectivePulsesPerRevolution));
        OnPropertyChanged(nameof(UnitPerPulse));
    }

    // ---------- Z 轴标定(仅普通轴编辑时显示)----------
    /// <summary>是否显示Z轴标定组(不显示旋转设置时)。</summary>
    public bool ShowZCalibration => !_showRotary;

    /// <summary>
    /// Default test move of 10 mm.
    /// </summary>
    private double _zCalTestMm = 10;
    public double ZCalTestMm { get => _zCalTestMm; set => Set(ref _zCalTestMm, value); }
    private double _zCalMeasuredMm;
    public double ZCalMeasuredMm { get => _zCalMeasuredMm; set => Set(ref _zCalMeasuredMm, value); }
    private double _zCalCalculatedLpr;
    public double ZCalCalculatedLpr { get => _zCalCalculatedLpr; private set => Set(ref _zCalCalculatedLpr, value); }
    private string _zCalStatus = Tr.T("ZCal_Status_Ready");
    public string ZCalStatus { get => _zCalStatus; private set => Set(ref _zCalStatus, value); }
    private bool _zCalBusy;
    public bool ZCalBusy { get => _zCalBusy; private set => Set(ref _zCalBusy, value); }

    public ICommand MoveZCalTestCommand { get; }
    public ICommand CalculateZCalCommand { get; }
    public ICommand ApplyZCalCommand { get; }

    /// <summary>
    /// Binds the test move to the Z host current at invocation: it commits the calibration fields
    /// to Source, then checks conversion and moves with no cancellation token.
    /// </summary>
    private Task RunZCalTestMoveAsync()
    {
        var driver = ReliefZAxisHost.Current;
        return RunZCalTestMoveAsync(
            CommitCalibrationFieldsToSource,
            () => driver.CanConvert,
            distanceMm => driver.MoveByMmAsync(distanceMm, CancellationToken.None));
    }

    // Testable behavior: callers inject the field commit, the conversion check and the move.
    internal async Task RunZCalTestMoveAsync(
        Action commitCalibrationFields,
        Func<bool> canConvert,
        Func<double, Task> moveByMmAsync)
    {
        // Only zero is rejected; a negative distance moves the axis the other way, and
        // CalculateZCal uses its magnitude.
        if (!ShowZCalibration) return;
        if (Math.Abs(ZCalTestMm) < 1e-9)
        {
            ZCalStatus = Tr.T("ZCal_Status_TestMoveNonZero");
            return;
        }

        ZCalBusy = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // Writes the four calibration fields into Source before the conversion check and the
            // move, so these writes remain in Source even when the check fails or the move throws.
            commitCalibrationFields();
            if (!canConvert())
            {
                ZCalStatus = Tr.T("ZCal_Status_InvalidConversion");
                return;
            }
            ZCalStatus = string.Format(Tr.T("ZCal_Status_Moving"), ZCalTestMm);
            // The UI context is kept, because the status is set after the await.
            await moveByMmAsync(ZCalTestMm).ConfigureAwait(true);
            ZCalStatus = string.Format(Tr.T("ZCal_Status_MoveComplete"), ZCalTestMm);
        }
#pragma warning disable CA1031 // 测试移动必须把硬件异常转成界面状态,不能冒泡到 WPF 命令层
        catch (Exception ex)
        {
            ZCalStatus = string.Format(Tr.T("ZCal_Status_MoveFailed"), OperatorErrorText.Format(ex));
        }
#pragma warning restore CA1031
        finally
        {
            ZCalBusy = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// New length per revolution = current length * measured / |commanded|. A 10 mm command that
    /// moved 9.8 mm with 5 mm per revolution gives 4.9, so the same move then issues more pulses.
    /// </summary>
    private void CalculateZCal()
    {
        if (!ShowZCalibration) return;
        var cmd = ZCalTestMm;
        var meas = ZCalMeasuredMm;
        // The command may be negative, but the measured distance must be positive.
        if (Math.Abs(cmd) < 1e-9 || meas <= 1e-9)
        {
            ZCalStatus = Tr.T("ZCal_Status_PositiveValuesRequired");
            return;
        }
        // A zero length per revolution makes the result 0, which is rejected as invalid below.
        var baseline = LengthPerRevolution;
        var calculated = baseline * (meas / Math.Abs(cmd));
        if (!double.IsFinite(calculated) || calculated <= 0)
        {
            ZCalStatus = Tr.T("ZCal_Status_InvalidResult");
            return;
        }
        ZCalCalculatedLpr = calculated;
        // Values below half or above twice the current length only add a warning; the result is
        // still kept.
        var warn = (calculated < baseline * 0.5 || calculated > baseline * 2.0)
            ? Tr.T("ZCal_Status_LargeDifferenceWarning") : "";
        ZCalStatus = string.Format(Tr.T("ZCal_Status_Calculated"), baseline, meas, Math.Abs(cmd), calculated, warn);
    }

    /// <summary>
    /// Binds persistence to the configuration save of the current Z host.
    /// </summary>
    private void ApplyZCal() => ApplyZCal(() => ReliefZAxisHost.Current.SaveConfig());

    // Testable behavior: callers can inject persistence while preserving the real controller seam.
    internal void ApplyZCal(Action saveConfig)
    {
        // Without a positive finite calculated value nothing is changed.
        if (!ShowZCalibration) return;
        if (ZCalCalculatedLpr <= 0 || !double.IsFinite(ZCalCalculatedLpr))
        {
            ZCalStatus = Tr.T("ZCal_Status_NoResult");
            return;
        }
        // Narrowed to float because the field is a float; Set refreshes the derived step values.
        LengthPerRevolution = (float)ZCalCalculatedLpr;
        // Source is updated before saving, so a failed save still leaves the new values in Source.
        CommitCalibrationFieldsToSource();
        try
        {
            saveConfig();
            ZCalStatus = string.Format(Tr.T("ZCal_Status_AppliedSaved"), LengthPerRevolution);
        }
#pragma warning disable CA1031 // 保存失败要停留在对话框内呈现,不能中断调用方
        catch (Exception ex)
        {
            ZCalStatus = string.Format(Tr.T("ZCal_Status_SaveFailed"), OperatorErrorText.Format(ex));
        }
#pragma warning restore CA1031
    }

    /// <summary>
    /// Writes only the four fields the Z calibration depends on; all other edits stay in the dialog
    /// until CommitToSource.
    /// </summary>
    private void CommitCalibrationFieldsToSource()
    {
        Source.PulsesPerRevolution = PulsesPerRevolution;
        Source.LengthPerRevolution = LengthPerRevolution;
        Source.InvertDirection = InvertDirection;
        Source.ScaleCompensation = ScaleCompensation;
    }

    /// <summary>
    /// The flags Cc3dRHardwareVerified and Cc3dRotaryAxisConfigured are assigned last. Set clears
    /// both of them when AxisId, the pulse fields, InvertDirection or the active-high flags change,
    /// so loading those fields first would otherwise wipe the loaded flag values.
    /// </summary>
    private void LoadFromConfig()
    {
        IsEnabled = _editing.IsEnabled;
        InvertDirection = _editing.InvertDirection;
        IsRotaryAxis = _editing.IsRotaryAxis;
        // Channel numbers other than 1, 2 or 3 show as "X".
        AxisId = _editing.AxisIndex switch { 1 => "Y", 2 => "Z", 3 => "R", _ => "X" };
        PulsesPerRevolution = _editing.PulsesPerRevolution;
        LengthPerRevolution = _editing.LengthPerRevolution;
        MinCoord = _editing.MinCoord;
        MaxCoord = _editing.MaxCoord;
        MinSpeed = _editing.MinSpeed;
        MaxSpeed = _editing.MaxSpeed;
        AccelTime = _editing.AccelTime;
        ReturnToStartAfterMark = _editing.ReturnToStartAfterMark;
        RunSpeed = _editing.RunSpeed;
        ReductionRatio = _editing.ReductionRatio;
        WorkDiameter = _editing.WorkDiameter;
        FocusLength = _editing.FocusLength;
        SettleTimeMs = _editing.SettleTimeMs;
        RotaryAxisOrientation = _editing.RotaryAxisOrientation.ToString();
        HasZeroSignal = _editing.HasZeroSignal;
        // Stored index -1 becomes list entry 0 (unassigned).
        Cc3dHomeInputSelection = _editing.Cc3dHomeInputIndex + 1;
        ZeroSignalNormallyClosed = _editing.ZeroSignalNormallyClosed;
        HomeSpeed = _editing.HomeSpeed;
        ZeroOffset = _editing.ZeroOffset;
        // Integer division truncates partial seconds.
        HomeTimeoutSeconds = _editing.HomeTimeout / 1000;
        IsAccurateZero = _editing.IsAccurateZero;
        ScaleCompensation = _editing.ScaleCompensation;
        BacklashCompensation = _editing.BacklashCompensation;
        MisalignmentCompensation = _editing.MisalignmentCompensation;
        Cc3dRStartActiveHigh = _editing.Cc3dRStartActiveHigh;
        Cc3dRStopActiveHigh = _editing.Cc3dRStopActiveHigh;
        Cc3dRHardwareVerified = _editing.Cc3dRHardwareVerified;
        Cc3dRotaryAxisConfigured = _editing.Cc3dRotaryAxisConfigured;
    }

    /// <summary>校验当前表单(不成功时返回错误文本)。</summary>
    public IReadOnlyList<string> ValidateCurrent() =>
        Validate(CreateConfigSnapshot(), ShowRotary, FocusLength, SettleTimeMs);

    /// <summary>
    /// The axis rules of the snapshot, and with the rotary part shown the typed marking focus and
    /// settle time: the focus must be finite and positive, the settle time not negative. They are
    /// checked as typed, since the config would drop a NaN focus and clamp a negative settle time.
    /// </summary>
    internal static IReadOnlyList<string> Validate(ExtensionAxisConfig snapshot, bool showRotary,
        double focusLength, int settleTimeMs)
    {
        // Starts with the config's own rule messages; an empty list means the form is valid.
        var issues = new List<string>(snapshot.Validate());
        if (showRotary)
        {
            // A NaN focus, a non-positive focus and a negative settle time produce one shared
            // message.
            if (!double.IsFinite(focusLength) || focusLength <= 0 || settleTimeMs < 0)
                issues.Add(AxisSettingsText.T("RotaryMarkingValuesInvalid"));
        }
        return issues;
    }

    /// <summary>
    /// Writes every edited field, and the encoder settings from _editing, into Source; it performs
    /// no validation itself.
    /// </summary>
    public void CommitToSource()
    {
        Source.IsEnabled = IsEnabled;
        Source.InvertDirection = InvertDirection;
        Source.IsRotaryAxis = IsRotaryAxis;
        // Inverse of the mapping in LoadFromConfig; any unknown ID writes channel 0.
        Source.AxisIndex = AxisId switch { "Y" => 1, "Z" => 2, "R" => 3, _ => 0 };
        Source.PulsesPerRevolution = PulsesPerRevolution;
        Source.LengthPerRevolution = LengthPerRevolution;
        Source.MinCoord = MinCoord;
        Source.MaxCoord = MaxCoord;
        Source.MinSpeed = MinSpeed;
        Source.MaxSpeed = MaxSpeed;
        Source.AccelTime = AccelTime;
        Source.ReturnToStartAfterMark = ReturnToStartAfterMark;
        Source.RunSpeed = RunSpeed;
        Source.ReductionRatio = ReductionRatio;
        Source.WorkDiameter = WorkDiameter;
        Source.FocusLength = FocusLength;
        Source.SettleTimeMs = SettleTimeMs;
        // Any text other than "X" or "Y" is stored as Z.
        Source.RotaryAxisOrientation = RotaryAxisOrientation switch
        {
            "X" => TELVIBEX.Core.ExtensionAxis.RotaryAxisOrientation.X,
            "Y" => TELVIBEX.Core.ExtensionAxis.RotaryAxisOrientation.Y,
            _ => TELVIBEX.Core.ExtensionAxis.RotaryAxisOrientation.Z,
        };
        Source.HasZeroSignal = HasZeroSignal;
        Source.Cc3dHomeInputIndex = Cc3dHomeInputSelection - 1;
        Source.ZeroSignalNormallyClosed = ZeroSignalNormallyClosed;
        Source.HomeSpeed = HomeSpeed;
        Source.ZeroOffset = ZeroOffset;
        Source.HomeTimeout = HomeTimeoutSeconds * 1000;
        Source.IsAccurateZero = IsAccurateZero;
        Source.ScaleCompensation = ScaleCompensation;
        Source.BacklashCompensation = BacklashCompensation;
        Source.MisalignmentCompensation = MisalignmentCompensation;
        Source.Cc3dRStartActiveHigh = Cc3dRStartActiveHigh;
        Source.Cc3dRStopActiveHigh = Cc3dRStopActiveHigh;
        Source.Cc3dRHardwareVerified = Cc3dRHardwareVerified;
        Source.Cc3dRotaryAxisConfigured = Cc3dRotaryAxisConfigured;
        CopyEncoderSettings(Source);
    }

    /// <summary>
    /// Field-by-field copy of the listed properties; a property not listed keeps the value a new
    /// ExtensionAxisConfig starts with.
    /// </summary>
    private static ExtensionAxisConfig Clone(ExtensionAxisConfig s)
    {
        return new ExtensionAxisConfig
        {
            IsEnabled = s.IsEnabled,
            InvertDirection = s.InvertDirection,
            IsRotaryAxis = s.IsRotaryAxis,
            LimitEnabled = s.LimitEnabled,
            AxisIndex = s.AxisIndex,
            PulsesPerRevolution = s.PulsesPerRevolution,
            LengthPerRevolution = s.LengthPerRevolution,
            MinCoord = s.MinCoord,
            MaxCoord = s.MaxCoord,
            MinSpeed = s.MinSpeed,
            MaxSpeed = s.MaxSpeed,
            StartSpeed = s.StartSpeed,
            AccelTime = s.AccelTime,
            DecelTime = s.DecelTime,
            SettleTimeMs = s.SettleTimeMs,
            ReturnToStartAfterMark = s.ReturnToStartAfterMark,
            RunSpeed = s.RunSpeed,
            ReductionRatio = s.ReductionRatio,
            WorkDiameter = s.WorkDiameter,
            WorkLength = s.WorkLength,
            FocusLength = s.FocusLength,
            RotaryAxisOrientation = s.RotaryAxisOrientation,
            HasZeroSignal = s.HasZeroSignal,
            Cc3dHomeInputIndex = s.Cc3dHomeInputIndex,
            ZeroSignalNormallyClosed = s.ZeroSignalNormallyClosed,
            HomeSpeed = s.HomeSpeed,
            ZeroOffset = s.ZeroOffset,
            HomeTimeout = s.HomeTimeout,
            HomeMode = s.HomeMode,
            ScaleCompensation = s.ScaleCompensation,
            BacklashCompensation = s.BacklashCompensation,
            MisalignmentCompensation = s.MisalignmentCompensation,
            Cc3dMechanicalZEnabled = s.Cc3dMechanicalZEnabled,
            Cc3dMechanicalZReferenceConfirmed = s.Cc3dMechanicalZReferenceConfirmed,
            Cc3dRStartActiveHigh = s.Cc3dRStartActiveHigh,
            Cc3dRStopActiveHigh = s.Cc3dRStopActiveHigh,
            Cc3dRHardwareVerified = s.Cc3dRHardwareVerified,
            Cc3dRotaryAxisConfigured = s.Cc3dRotaryAxisConfigured,
            RotaryEncoderChannel = s.RotaryEncoderChannel,
            RotaryEncoderCountsPerRevolution = s.RotaryEncoderCountsPerRevolution,
            RotaryEncoderOnLoad = s.RotaryEncoderOnLoad,
            RotaryEncoderReverse = s.RotaryEncoderReverse,
            RotaryEncoderToleranceCounts = s.RotaryEncoderToleranceCounts,
            RotaryEncoderStableMilliseconds = s.RotaryEncoderStableMilliseconds,
            RotaryEncoderTimeoutMilliseconds = s.RotaryEncoderTimeoutMilliseconds,
        };
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Central setter. Unchanged values (by object.Equals) return false without any notification,
    /// so the cascades below run only on real changes. The order is: own notification, servo
    /// cascade, speed display, derived step values, flag resets, enable flags.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        OnServoPropertyChanged(name);
        // These inputs determine the speed conversion factor or the speed enable flags.
        if (name is nameof(MinSpeed) or nameof(MaxSpeed) or nameof(RunSpeed) or nameof(HomeSpeed)
            or nameof(IsEnabled) or nameof(PulsesPerRevolution) or nameof(ReductionRatio)
            or nameof(ScaleCompensation) or nameof(IsRotaryAxis) or nameof(HasZeroSignal))
            RaiseSpeedDisplayProperties();
        if (name is nameof(PulsesPerRevolution) or nameof(ReductionRatio) or nameof(ScaleCompensation)
            or nameof(WorkDiameter) or nameof(LengthPerRevolution) or nameof(IsRotaryAxis))
            RaiseStepCorrectionDerivedProperties();
        // A change to the axis identity, direction or pulse scaling invalidates the recorded
        // configuration, so the flag is cleared through its backing field, bypassing Set, and
        // notified even if it was already false.
        if (name is nameof(AxisId) or nameof(IsRotaryAxis) or nameof(PulsesPerRevolution)
            or nameof(ReductionRatio) or nameof(ScaleCompensation) or nameof(InvertDirection))
        {
            _cc3dRotaryAxisConfigured = false;
            OnPropertyChanged(nameof(Cc3dRotaryAxisConfigured));
        }
        if (name is nameof(AxisId) or nameof(IsRotaryAxis))
            OnPropertyChanged(nameof(ShowRSettings));
        // The same inputs plus the two signal polarities invalidate the hardware verification,
        // which is cleared the same way.
        if (name is nameof(AxisId) or nameof(IsRotaryAxis) or nameof(PulsesPerRevolution)
            or nameof(ReductionRatio) or nameof(ScaleCompensation) or nameof(InvertDirection)
            or nameof(Cc3dRStartActiveHigh) or nameof(Cc3dRStopActiveHigh))
        {
            _cc3dRHardwareVerified = false;
            OnPropertyChanged(nameof(Cc3dRHardwareVerified));
        }
        // The enable flags of the zero, ID and orientation fields all include FieldsEnabled, which
        // depends on IsEnabled.
        if (name == nameof(IsEnabled))
        {
            OnPropertyChanged(nameof(ZeroFieldsEnabled));
            OnPropertyChanged(nameof(IdEnabled));
            OnPropertyChanged(nameof(RotaryOrientationEnabled));
        }
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Created in InitializeServoCalibration, so they are set only after construction has loaded
    /// the form.
    /// </summary>
    public ICommand ApplyPulseSetupCommand { get; private set; }
    public ICommand ReadEncoderCommand { get; private set; }
    public ICommand RunEncoderCalibrationCommand { get; private set; }
    public ICommand ApplyEncoderCalibrationCommand { get; private set; }
    public ICommand StopEncoderCalibrationCommand { get; private set; }

    /// <summary>
    /// Index 0 means pulses per load revolution and index 1 pulses per degree; PulseSetupUnitIndex
    /// converts the value between them.
    /// </summary>
    public string[] PulseSetupUnits => new[] { Tr.T("Servo_LoadRev"), Tr.T("Servo_PerDegree") };
    /// <summary>
    /// Index 0 is unassigned; the selection equals the encoder channel plus one, so channel -1
    /// shows as unassigned.
    /// </summary>
    public string[] EncoderChannelOptions => new[] { Tr.T("Servo_Unassigned"), "X", "Y", "Z" };
    /// <summary>
    /// Index 0 is the motor side and index 1 the load side, mapped to RotaryEncoderOnLoad.
    /// </summary>
    public string[] EncoderMountOptions => new[] { Tr.T("Servo_MotorSide"), Tr.T("Servo_LoadSide") };

    private int _pulseSetupUnitIndex;
    public int PulseSetupUnitIndex
    {
        get => _pulseSetupUnitIndex;
        set
        {
            // Out-of-range or unchanged indices are ignored, so the value is never rescaled twice.
            if (value is < 0 or > 1 || value == _pulseSetupUnitIndex) return;
            // Computed before the index changes: 36000 per revolution becomes 100 per degree when
            // switching to index 1, and 100 becomes 36000 going back.
            var displayedRatio = PulseSetupValue * (value == 1 ? 1.0 / 360.0 : 360.0);
            if (Set(ref _pulseSetupUnitIndex, value)) PulseSetupValue = displayedRatio;
        }
    }
    private double _pulseSetupValue;
    public double PulseSetupValue { get => _pulseSetupValue; set => Set(ref _pulseSetupValue, value); }
    private double _encoderTestDegrees = 10;
    public double EncoderTestDegrees { get => _encoderTestDegrees; set => Set(ref _encoderTestDegrees, value); }
    private double _encoderTestSpeed = 10;
    public double EncoderTestSpeed { get => _encoderTestSpeed; set => Set(ref _encoderTestSpeed, value); }
    private string _servoStatus = "";
    public string ServoStatus { get => _servoStatus; private set => Set(ref _servoStatus, value); }
    private string _encoderObservation = "";
    public string EncoderObservation { get => _encoderObservation; private set => Set(ref _encoderObservation, value); }

    /// <summary>
    /// Load pulses per degree: 30600 / 360 = 85.
    /// </summary>
    public double CommandPulsesPerDegree => EffectivePulsesPerRevolution / 360.0;
    public string PulseEquationText => string.Format(Tr.T("Servo_Equation"),
        PulsesPerRevolution, ReductionRatio, ScaleCompensation, EffectivePulsesPerRevolution, CommandPulsesPerDegree);
    /// <summary>
    /// A candidate is applicable only if no job is running and the current settings still produce
    /// the signature recorded with it.
    /// </summary>
    public bool CanApplyEncoderCalibration => !IsCorrectionBusy && _encoderCandidate is not null
        && _encoderCandidateSignature == EncoderSignature();

    /// <summary>
    /// The encoder properties write _editing directly without an equality check, so every
    /// assignment raises its own name and discards the candidate.
    /// </summary>
    public int EncoderChannelSelection
    {
        get => _editing.RotaryEncoderChannel + 1;
        set
        {
            _editing.RotaryEncoderChannel = value - 1;
            EncoderSettingsChanged();
        }
    }

    public double EncoderCountsPerRevolution
    {
        get => _editing.RotaryEncoderCountsPerRevolution;
        set
        {
            _editing.RotaryEncoderCountsPerRevolution = value;
            EncoderSettingsChanged();
        }
    }

    public int EncoderMountSelection
    {
        get => _editing.RotaryEncoderOnLoad ? 1 : 0;
        set
        {
            _editing.RotaryEncoderOnLoad = value == 1;
            EncoderSettingsChanged();
        }
    }

    public bool EncoderReverse
    {
        get => _editing.RotaryEncoderReverse;
        set
        {
            _editing.RotaryEncoderReverse = value;
            EncoderSettingsChanged();
        }
    }

    public int EncoderToleranceCounts
    {
        get => _editing.RotaryEncoderToleranceCounts;
        set
        {
            _editing.RotaryEncoderToleranceCounts = value;
            EncoderSettingsChanged();
        }
    }

    public int EncoderStableMilliseconds
    {
        get => _editing.RotaryEncoderStableMilliseconds;
        set
        {
            _editing.RotaryEncoderStableMilliseconds = value;
            EncoderSettingsChanged();
        }
    }

    public int EncoderTimeoutMilliseconds
    {
        get => _editing.RotaryEncoderTimeoutMilliseconds;
        set
        {
            _editing.RotaryEncoderTimeoutMilliseconds = value;
            EncoderSettingsChanged();
        }
    }

    private void InitializeServoCalibration()
    {
        // Seeds the pulse setup field with the current effective pulses per load revolution; the
        // unit index starts at 0 (per revolution).
        PulseSetupValue = EffectivePulsesPerRevolution;
        ServoStatus = Tr.T("Servo_Ready");
        ApplyPulseSetupCommand = new RelayCommand(ApplyPulseSetup, () => !IsCorrectionBusy);
        // Reading and measuring share one method and the same busy gate as the rotary move.
        ReadEncoderCommand = new RelayCommand(async () => await RunEncoderCalibrationAsync(false).ConfigureAwait(true), () => !IsCorrectionBusy);
        RunEncoderCalibrationCommand = new RelayCommand(async () => await RunEncoderCalibrationAsync(true).ConfigureAwait(true), () => !IsCorrectionBusy);
        ApplyEncoderCalibrationCommand = new RelayCommand(ApplyEncoderCalibration, () => CanApplyEncoderCalibration);
        // Stopping is enabled only while a job runs; the result of CancelCorrectionMove is
        // discarded.
        StopEncoderCalibrationCommand = new RelayCommand(() => _ = CancelCorrectionMove(), () => IsCorrectionBusy);
    }

    /// <summary>Apply only numeric MM3D pulse settings, never its manual equation scale.</summary>
    internal bool ImportMm3dPulseSettings(string text)
    {
        // Ignored while a job runs, returning false.
        if (IsCorrectionBusy) return false;
        if (!Mm3dRotaryPulseSettings.TryParse(text, out var imported, out var warning))
        {
            ServoStatus = warning;
            return false;
        }
        // The unit is switched to per revolution first; setting it after the value would rescale
        // the imported number by 360.
        PulseSetupUnitIndex = 0;
        // Only the pulse setup field changes here; ScaleCompensation and the other axis fields
        // keep their values.
        PulseSetupValue = imported.PulsesPerWorkpieceRevolution;
        ServoStatus = string.Format(Tr.T("Servo_Imported"),
            imported.PulsesPerDegree, imported.PulsesPerWorkpieceRevolution);
        return true;
    }

    /// <summary>
    /// Runs a direct read-only encoder sample or the explicit calibration move/readback
    /// workflow. A candidate is never applied without a separate Apply confirmation.
    /// </summary>
    internal async Task RunEncoderCalibrationAsync(bool move)
    {
        // A second request while busy is ignored rather than queued.
        if (IsCorrectionBusy) return;
        // Any older candidate is discarded before a new job starts.
        ClearEncoderCandidate();
        // The signature is captured with the snapshot and compared after the measurement, so a
        // candidate from settings that changed during the move is rejected.
        var snapshot = CreateConfigSnapshot();
        var signature = EncoderSignature();
        var cts = new CancellationTokenSource();
        // The same fields as the rotary move, so CancelCorrectionMove and the stop command work
        // for this job too.
        _correctionMoveCts = cts;
        // Raising busy also runs OnServoPropertyChanged, which disables the commands and fields.
        IsCorrectionBusy = true;
        var driver = new Cc3dRotaryAxisDriver(snapshot, false);
        _correctionDriver = driver;
        try
        {
            ServoStatus = Tr.T(move ? "Servo_Measuring" : "Servo_Reading");
            if (move)
            {
                // The test speed is given in degrees per second and must be finite and positive.
                if (!double.IsFinite(EncoderTestSpeed) || EncoderTestSpeed <= 0)
                    throw new ArgumentException(Tr.T("Servo_InvalidTestSpeed"));
                // Converted to pulses per second with the snapshot's scaling: 10 °/s at 83.333
                // pulses per degree gives 833.
                var runSpeedPulses = Math.Round(
                    EncoderTestSpeed * RotaryAxisUnits.GetPulsesPerDegree(
                        snapshot.PulsesPerRevolution, snapshot.ReductionRatio, snapshot.ScaleCompensation),
                    MidpointRounding.AwayFromZero);
                // The test speed must be at least one pulse per second and no faster than the
                // configured maximum.
                if (!double.IsFinite(runSpeedPulses) || runSpeedPulses < 1
                    || runSpeedPulses > snapshot.MaxSpeed)
                    throw new ArgumentException(Tr.T("Servo_InvalidTestSpeed"));
                snapshot.RunSpeed = checked((uint)runSpeedPulses);
                // Minimum and start speed are lowered when needed, so neither exceeds the test
                // speed.
                snapshot.MinSpeed = Math.Min(snapshot.MinSpeed, snapshot.RunSpeed);
                snapshot.StartSpeed = Math.Min(snapshot.StartSpeed, snapshot.RunSpeed);
                var sample = await driver.MeasureEncoderRotationAsync(EncoderTestDegrees, cts.Token)
                    .ConfigureAwait(true);
                // A result that arrives after a stop request is discarded through the cancellation
                // handler.
                cts.Token.ThrowIfCancellationRequested();
                // A setting edited during the measurement invalidates the result, which is
                // reported as an error instead of becoming a candidate.
                if (signature != EncoderSignature())
                    throw new InvalidOperationException(Tr.T("Servo_SettingsChanged"));
                _encoderCandidate = sample;
                _encoderCandidateSignature = signature;
                EncoderObservation = string.Format(Tr.T("Servo_Measured"),
                    sample.OutputBefore, sample.OutputAfter, sample.EncoderBefore, sample.EncoderAfter,
                    sample.Calibration.MeasuredAngleDegrees, sample.Calibration.EffectiveLoadPulsesPerRevolution,
                    sample.Calibration.SuggestedRotaryScale);
                ServoStatus = Tr.T("Servo_CandidateReady");
            }
            else
            {
                // The read-only path samples two raw counts without moving and never creates a
                // candidate.
                var (enc0, enc1) = await driver.ReadEncoderAsync(cts.Token).ConfigureAwait(true);
                cts.Token.ThrowIfCancellationRequested();
                EncoderObservation = string.Format(Tr.T("Servo_RawCounts"), enc0, enc1);
                ServoStatus = Tr.T("Servo_ReadComplete");
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            ClearEncoderCandidate();
            ServoStatus = Tr.T("RotCal_Status_Interrupted");
        }
        catch (Exception ex)
        {
            ClearEncoderCandidate();
            ServoStatus = OperatorErrorText.Format(ex);
        }
        finally
        {
            // Unlike the rotary move, this job clears the shared fields without checking whether
            // they still belong to it.
            _correctionDriver = null;
            _correctionMoveCts = null;
            cts.Dispose();
            IsCorrectionBusy = false;
            // Re-evaluates applicability now that busy is false and a candidate may exist.
            OnPropertyChanged(nameof(CanApplyEncoderCalibration));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    internal void ApplyEncoderCalibration()
    {
        // Rechecks the busy state, the candidate and the signature, so a stale candidate cannot be
        // applied through a direct call.
        if (!CanApplyEncoderCalibration) return;
        var candidate = _encoderCandidate!.Calibration.SuggestedRotaryScale;
        // Set on ScaleCompensation clears the candidate only if the value changed, so the explicit
        // ClearEncoderCandidate below covers an equal scale.
        ScaleCompensation = candidate;
        // The baseline moves to the applied scale, so a following step correction refines this
        // value rather than the old one.
        _correctionBaselineScale = candidate;
        CorrectionCalculatedScale = candidate;
        CorrectionMeasuredValue = 0.0;
        ClearEncoderCandidate();
        ServoStatus = Tr.T("Servo_Applied");
    }

    /// <summary>
    /// Invariant culture with round-trip ("R") formatting makes equal strings mean equal values.
    /// The key includes every axis, encoder and test setting that affects the measurement.
    /// </summary>
    private string EncoderSignature() => FormattableString.Invariant(
        $"{AxisId}|{IsEnabled}|{IsRotaryAxis}|{PulsesPerRevolution}|{ReductionRatio:R}|{ScaleCompensation:R}|{InvertDirection}|{EncoderChannelSelection}|{EncoderCountsPerRevolution:R}|{EncoderMountSelection}|{EncoderReverse}|{EncoderToleranceCounts}|{EncoderStableMilliseconds}|{EncoderTimeoutMilliseconds}|{EncoderTestDegrees:R}|{EncoderTestSpeed:R}");

    /// <summary>
    /// Always raises CanApplyEncoderCalibration and re-queries the commands, even when no candidate
    /// existed.
    /// </summary>
    private void ClearEncoderCandidate()
    {
        _encoderCandidate = null;
        _encoderCandidateSignature = null;
        OnPropertyChanged(nameof(CanApplyEncoderCalibration));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// The caller's property name is raised because these setters bypass Set.
    /// </summary>
    private void EncoderSettingsChanged([CallerMemberName] string name = null)
    {
        OnPropertyChanged(name);
        ClearEncoderCandidate();
    }

    private void OnServoPropertyChanged(string name)
    {
        // The equation text and pulses per degree depend only on pulses, ratio and scale.
        if (name is nameof(PulsesPerRevolution) or nameof(ReductionRatio) or nameof(ScaleCompensation))
        {
            OnPropertyChanged(nameof(CommandPulsesPerDegree));
            OnPropertyChanged(nameof(PulseEquationText));
        }
        // The same inputs the signature covers for Set-backed properties; changing any of them
        // discards the candidate at once instead of waiting for the apply check.
        if (name is nameof(AxisId) or nameof(IsEnabled) or nameof(IsRotaryAxis) or nameof(PulsesPerRevolution)
            or nameof(ReductionRatio) or nameof(ScaleCompensation) or nameof(InvertDirection)
            or nameof(EncoderTestDegrees) or nameof(EncoderTestSpeed))
            ClearEncoderCandidate();
        // Busy gates every enable flag, the speed inputs and the command states, so all of them
        // are refreshed when it flips.
        if (name == nameof(IsCorrectionBusy))
        {
            OnPropertyChanged(nameof(FieldsEnabled));
            OnPropertyChanged(nameof(CanApplyEncoderCalibration));
            OnPropertyChanged(nameof(IdEnabled));
            OnPropertyChanged(nameof(ZeroFieldsEnabled));
            OnPropertyChanged(nameof(RotaryOrientationEnabled));
            RaiseSpeedDisplayProperties();
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Copies the seven encoder settings, which live only in _editing, into a snapshot or into
    /// Source.
    /// </summary>
    private void CopyEncoderSettings(ExtensionAxisConfig target)
    {
        target.RotaryEncoderChannel = _editing.RotaryEncoderChannel;
        target.RotaryEncoderCountsPerRevolution = _editing.RotaryEncoderCountsPerRevolution;
        target.RotaryEncoderOnLoad = _editing.RotaryEncoderOnLoad;
        target.RotaryEncoderReverse = _editing.RotaryEncoderReverse;
        target.RotaryEncoderToleranceCounts = _editing.RotaryEncoderToleranceCounts;
        target.RotaryEncoderStableMilliseconds = _editing.RotaryEncoderStableMilliseconds;
        target.RotaryEncoderTimeoutMilliseconds = _editing.RotaryEncoderTimeoutMilliseconds;
    }
}
