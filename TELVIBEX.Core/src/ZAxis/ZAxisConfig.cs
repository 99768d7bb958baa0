/*
 * Holds the Z-axis motion settings as serialized properties over private fields, with the defaults
 * set in the field initializers. Each setter stores the value and raises PropertyChanged only when
 * it differs from the current one. MmToPulses and PulsesToMm convert between millimetres and
 * pulses through AxisUnit. GetPPoint maps an index or a HomeEndPointEnum member to one of the ten
 * P fields and returns 0 for anything else. Validate checks only some fields, adds a localized
 * message for every rule broken rather than stopping at the first, and returns an empty list when
 * all pass.
 */
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Rotary;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.ZAxis;

/// <summary>Z 轴运动配置。</summary>
[SerializeType]
public class ZAxisConfig : BaseObject
{
    /// <summary>
    /// Pulses per millimetre; MmToPulses multiplies by it and rounds, so 0.25 mm gives 250 pulses,
    /// and PulsesToMm divides by it but returns 0 when its magnitude is below 1e-9 rather than
    /// dividing by zero.
    /// </summary>
    private double _axisUnit = 1000;
    /// <summary>
    /// Validate requires this to be strictly positive, like the axis unit, but the conversions here
    /// read only the axis unit.
    /// </summary>
    private double _encoderUnit = 1000;
    private double _speed = 10;
    private double _accelTime = 0.2;
    /// <summary>
    /// The default of 0.5 stays below the default speed of 10, which satisfies Validate's
    /// start-speed rule.
    /// </summary>
    private double _startSpeed = 0.5;
    /// <summary>
    /// Validate places no range on the timeout, the two delays, the home speeds, backlash,
    /// workpiece height, home offset, program origin, speed percent or the external channel
    /// numbers.
    /// </summary>
    private double _positionTimeout = 5;
    private double _positionDelay = 0.1;
    private double _indexDelay = 0.1;
    private bool _useSoftLimits = true;
    /// <summary>
    /// The default limits of -100 and 100 span 200, which exactly equals the default travel, so the
    /// travel check passes with nothing to spare.
    /// </summary>
    private double _positiveLimit = 100;
    private double _negativeLimit = -100;
    private double _travel = 200;
    private double _homeSpeed = 5;
    private double _leaveHomeSpeed = 1;
    /// <summary>
    /// Defaults to 1; Validate accepts only 0 or 1, the same rule as the four switch levels and the
    /// limit stop mode.
    /// </summary>
    private int _homeLimitMode = 1;
    private double _programOrigin;
    private double _backlash;
    private double _workpieceHeight;
    private bool _invertMotor;
    private bool _invertJog;
    private bool _invertEncoder;
    /// <summary>
    /// The switch levels default to 0, which is one of the two values Validate accepts.
    /// </summary>
    private int _limitSwitchLevel;
    private int _homeSwitchLevel;
    private int _indexSwitchLevel;
    private int _positionSwitchLevel;
    private int _limitStopMode;
    private int _externalHome;
    private int _externalJogPos;
    private int _externalJogNeg;
    private bool _invertHome;
    /// <summary>
    /// Starts at the enum's zero value; GetPPoint casts the member to int, so a member whose value
    /// is outside 0..9 reads as 0.
    /// </summary>
    private HomeEndPointEnum _homeEndPoint;
    private double _homeOffset;
    /// <summary>
    /// The ten end points default to 0, inside the default soft limits, so a fresh instance passes
    /// the point checks.
    /// </summary>
    private double _p0;
    private double _p1;
    private double _p2;
    private double _p3;
    private double _p4;
    private double _p5;
    private double _p6;
    private double _p7;
    private double _p8;
    private double _p9;
    /// <summary>
    /// Kept with the view state but still serialized; Validate does not bound it.
    /// </summary>
    private double _speedPercent = 100;
    /// <summary>
    /// Validate requires a strictly positive step.
    /// </summary>
    private double _jogStep = 1;

    // === 持久化字段（[SerializeMember]） ===

    /// <summary>程序原点坐标。</summary>
    [SerializeMember]
    public double ProgramOrigin { get => _programOrigin; set { if (_programOrigin != value) { _programOrigin = value; RaisePropertyChanged(nameof(ProgramOrigin)); } } }
    /// <summary>每毫米对应的轴脉冲数。</summary>
    [SerializeMember]
    public double AxisUnit { get => _axisUnit; set { if (_axisUnit != value) { _axisUnit = value; RaisePropertyChanged(nameof(AxisUnit)); } } }
    /// <summary>每毫米对应的编码器脉冲数。</summary>
    [SerializeMember]
    public double EncoderUnit { get => _encoderUnit; set { if (_encoderUnit != value) { _encoderUnit = value; RaisePropertyChanged(nameof(EncoderUnit)); } } }
    /// <summary>额定速度（mm/s）。</summary>
    [SerializeMember]
    public double Speed { get => _speed; set { if (_speed != value) { _speed = value; RaisePropertyChanged(nameof(Speed)); } } }

    /// <summary>轴间隙补偿量。</summary>
    [SerializeMember]
    public double Backlash { get => _backlash; set { if (_backlash != value) { _backlash = value; RaisePropertyChanged(nameof(Backlash)); } } }
    /// <summary>工件高度。</summary>
    [SerializeMember]
    public double WorkpieceHeight { get => _workpieceHeight; set { if (_workpieceHeight != value) { _workpieceHeight = value; RaisePropertyChanged(nameof(WorkpieceHeight)); } } }
    /// <summary>伺服使能电平反相。</summary>
    [SerializeMember]
    public bool InvertMotor { get => _invertMotor; set { if (_invertMotor != value) { _invertMotor = value; RaisePropertyChanged(nameof(InvertMotor)); } } }
    /// <summary>点动方向反相。</summary>
    [SerializeMember]
    public bool InvertJog { get => _invertJog; set { if (_invertJog != value) { _invertJog = value; RaisePropertyChanged(nameof(InvertJog)); } } }
    /// <summary>编码脉冲方向反相。</summary>
    [SerializeMember]
    public bool InvertEncoder { get => _invertEncoder; set { if (_invertEncoder != value) { _invertEncoder = value; RaisePropertyChanged(nameof(InvertEncoder)); } } }
    /// <summary>限位电平（0/1）。</summary>
    [SerializeMember]
    public int LimitSwitchLevel { get => _limitSwitchLevel; set { if (_limitSwitchLevel != value) { _limitSwitchLevel = value; RaisePropertyChanged(nameof(LimitSwitchLevel)); } } }
    /// <summary>原点传感器电平（0/1）。</summary>
    [SerializeMember]
    public int HomeSwitchLevel { get => _homeSwitchLevel; set { if (_homeSwitchLevel != value) { _homeSwitchLevel = value; RaisePropertyChanged(nameof(HomeSwitchLevel)); } } }
    /// <summary>索引传感器电平（0/1）。</summary>
    [SerializeMember]
    public int IndexSwitchLevel { get => _indexSwitchLevel; set { if (_indexSwitchLevel != value) { _indexSwitchLevel = value; RaisePropertyChanged(nameof(IndexSwitchLevel)); } } }
    /// <summary>位置到位传感器电平（0/1）。</summary>
    [SerializeMember]
    public int PositionSwitchLevel { get => _positionSwitchLevel; set { if (_positionSwitchLevel != value) { _positionSwitchLevel = value; RaisePropertyChanged(nameof(PositionSwitchLevel)); } } }
    /// <summary>加减速时间（秒）。</summary>
    [SerializeMember]
    public double AccelTime { get => _accelTime; set { if (_accelTime != value) { _accelTime = value; RaisePropertyChanged(nameof(AccelTime)); } } }
    /// <summary>启动速度（mm/s），0 ≤ StartSpeed ≤ Speed。</summary>
    [SerializeMember]
    public double StartSpeed { get => _startSpeed; set { if (_startSpeed != value) { _startSpeed = value; RaisePropertyChanged(nameof(StartSpeed)); } } }
    /// <summary>位置到位超时（秒）。</summary>
    [SerializeMember]
    public double PositionTimeout { get => _positionTimeout; set { if (_positionTimeout != value) { _positionTimeout = value; RaisePropertyChanged(nameof(PositionTimeout)); } } }
    /// <summary>位置到位延时（秒）。</summary>
    [SerializeMember]
    public double PositionDelay { get => _positionDelay; set { if (_positionDelay != value) { _positionDelay = value; RaisePropertyChanged(nameof(PositionDelay)); } } }
    /// <summary>索引延时（秒）。</summary>
    [SerializeMember]
    public double IndexDelay { get => _indexDelay; set { if (_indexDelay != value) { _indexDelay = value; RaisePropertyChanged(nameof(IndexDelay)); } } }
    /// <summary>达到限位后停止方式（0/1）。</summary>
    [SerializeMember]
    public int LimitStopMode { get => _limitStopMode; set { if (_limitStopMode != value) { _limitStopMode = value; RaisePropertyChanged(nameof(LimitStopMode)); } } }
    /// <summary>是否启用软限位。</summary>
    [SerializeMember]
    public bool UseSoftLimits { get => _useSoftLimits; set { if (_useSoftLimits != value) { _useSoftLimits = value; RaisePropertyChanged(nameof(UseSoftLimits)); } } }
    /// <summary>软限位正方向。</summary>
    [SerializeMember]
    public double PositiveLimit { get => _positiveLimit; set { if (_positiveLimit != value) { _positiveLimit = value; RaisePropertyChanged(nameof(PositiveLimit)); } } }
    /// <summary>软限位负方向。</summary>
    [SerializeMember]
    public double NegativeLimit { get => _negativeLimit; set { if (_negativeLimit != value) { _negativeLimit = value; RaisePropertyChanged(nameof(NegativeLimit)); } } }
    /// <summary>总行程（mm）。</summary>
    [SerializeMember]
    public double Travel { get => _travel; set { if (_travel != value) { _travel = value; RaisePropertyChanged(nameof(Travel)); } } }
    /// <summary>外部原点信号通道号（0 = 无）。</summary>
    [SerializeMember]
    public int ExternalHome { get => _externalHome; set { if (_externalHome != value) { _externalHome = value; RaisePropertyChanged(nameof(ExternalHome)); } } }
    /// <summary>外部正向点动信号通道号（0 = 无）。</summary>
    [SerializeMember]
    public int ExternalJogPos { get => _externalJogPos; set { if (_externalJogPos != value) { _externalJogPos = value; RaisePropertyChanged(nameof(ExternalJogPos)); } } }
    /// <summary>外部负向点动信号通道号（0 = 无）。</summary>
    [SerializeMember]
    public int ExternalJogNeg { get => _externalJogNeg; set { if (_externalJogNeg != value) { _externalJogNeg = value; RaisePropertyChanged(nameof(ExternalJogNeg)); } } }
    /// <summary>回原点寻找速度（mm/s）。</summary>
    [SerializeMember]
    public double HomeSpeed { get => _homeSpeed; set { if (_homeSpeed != value) { _homeSpeed = value; RaisePropertyChanged(nameof(HomeSpeed)); } } }
    /// <summary>离开原点速度（mm/s）。</summary>
    [SerializeMember]
    public double LeaveHomeSpeed { get => _leaveHomeSpeed; set { if (_leaveHomeSpeed != value) { _leaveHomeSpeed = value; RaisePropertyChanged(nameof(LeaveHomeSpeed)); } } }
    /// <summary>是否反转原点方向。</summary>
    [SerializeMember]
    public bool InvertHome { get => _invertHome; set { if (_invertHome != value) { _invertHome = value; RaisePropertyChanged(nameof(InvertHome)); } } }
    /// <summary>原点搜索方式（0/1）。</summary>
    [SerializeMember]
    public int HomeLimitMode { get => _homeLimitMode; set { if (_homeLimitMode != value) { _homeLimitMode = value; RaisePropertyChanged(nameof(HomeLimitMode)); } } }
    /// <summary>找到原点后的最终停靠位置（HomeEndPointEnum 索引）。</summary>
    [SerializeMember]
    public HomeEndPointEnum HomeEndPoint { get => _homeEndPoint; set { if (_homeEndPoint != value) { _homeEndPoint = value; RaisePropertyChanged(nameof(HomeEndPoint)); } } }
    /// <summary>原点偏移补偿（mm）。</summary>
    [SerializeMember]
    public double HomeOffset { get => _homeOffset; set { if (_homeOffset != value) { _homeOffset = value; RaisePropertyChanged(nameof(HomeOffset)); } } }
    /// <summary>离原点终点 P0（mm）。</summary>
    [SerializeMember]
    public double P0 { get => _p0; set { if (_p0 != value) { _p0 = value; RaisePropertyChanged(nameof(P0)); } } }
    /// <summary>离原点终点 P1（mm）。</summary>
    [SerializeMember]
    public double P1 { get => _p1; set { if (_p1 != value) { _p1 = value; RaisePropertyChanged(nameof(P1)); } } }
    /// <summary>离原点终点 P2（mm）。</summary>
    [SerializeMember]
    public double P2 { get => _p2; set { if (_p2 != value) { _p2 = value; RaisePropertyChanged(nameof(P2)); } } }
    /// <summary>离原点终点 P3（mm）。</summary>
    [SerializeMember]
    public double P3 { get => _p3; set { if (_p3 != value) { _p3 = value; RaisePropertyChanged(nameof(P3)); } } }
    /// <summary>离原点终点 P4（mm）。</summary>
    [SerializeMember]
    public double P4 { get => _p4; set { if (_p4 != value) { _p4 = value; RaisePropertyChanged(nameof(P4)); } } }
    /// <summary>离原点终点 P5（mm）。</summary>
    [SerializeMember]
    public double P5 { get => _p5; set { if (_p5 != value) { _p5 = value; RaisePropertyChanged(nameof(P5)); } } }
    /// <summary>离原点终点 P6（mm）。</summary>
    [SerializeMember]
    public double P6 { get => _p6; set { if (_p6 != value) { _p6 = value; RaisePropertyChanged(nameof(P6)); } } }
    /// <summary>离原点终点 P7（mm）。</summary>
    [SerializeMember]
    public double P7 { get => _p7; set { if (_p7 != value) { _p7 = value; RaisePropertyChanged(nameof(P7)); } } }
    /// <summary>离原点终点 P8（mm）。</summary>
    [SerializeMember]
    public double P8 { get => _p8; set { if (_p8 != value) { _p8 = value; RaisePropertyChanged(nameof(P8)); } } }
    /// <summary>离原点终点 P9（mm）。</summary>
    [SerializeMember]
    public double P9 { get => _p9; set { if (_p9 != value) { _p9 = value; RaisePropertyChanged(nameof(P9)); } } }

    /// <summary>按枚举顺序取离原点终点（未知索引返回 0）。</summary>
    public double GetPPoint(int index) => index switch
    {
        0 => _p0, 1 => _p1, 2 => _p2, 3 => _p3, 4 => _p4,
        5 => _p5, 6 => _p6, 7 => _p7, 8 => _p8, 9 => _p9,
        _ => 0d,
    };

    /// <summary>按枚举顺序取离原点终点点。</summary>
    public double GetPPoint(HomeEndPointEnum p) => GetPPoint((int)p);

    // === 视图状态 ===

    /// <summary>运动速度百分比（绑定速度滑块）。</summary>
    [SerializeMember]
    public double SpeedPercent { get => _speedPercent; set { if (_speedPercent != value) { _speedPercent = value; RaisePropertyChanged(nameof(SpeedPercent)); } } }
    /// <summary>点动步长（mm）。</summary>
    [SerializeMember]
    public double JogStep { get => _jogStep; set { if (_jogStep != value) { _jogStep = value; RaisePropertyChanged(nameof(JogStep)); } } }

    /// <summary>把毫米换算成脉冲数。</summary>
    public int MmToPulses(double mm) => (int)Math.Round(mm * _axisUnit);
    /// <summary>把脉冲数换算成毫米。</summary>
    public double PulsesToMm(int pulses)
        => Math.Abs(_axisUnit) < 1e-9 ? 0 : pulses / _axisUnit;

    /// <summary>校验需要立即约束的字段；所有问题一次性汇总。</summary>
    public IReadOnlyList<string> Validate()
    {
        // Messages accumulate here so the caller sees every problem at once; an empty result means
        // the configuration passed.
        var issues = new List<string>();
        if (_axisUnit <= 0d) issues.Add(Tr.T("Cfg_AxisUnitPositive"));
        if (_encoderUnit <= 0d) issues.Add(Tr.T("Cfg_EncoderUnitPositive"));
        // Zero is rejected as well as negative speeds.
        if (_speed <= 0d) issues.Add(Tr.T("CfgZ_SpeedPositive"));
        if (_startSpeed < 0d) issues.Add(Tr.T("CfgZ_StartSpeedNonNegative"));
        // The 1e-9 tolerance lets a start speed equal to the speed pass despite floating-point
        // noise; with speed 10, a start speed of 10.5 is reported along with both values.
        if (_startSpeed > _speed + 1e-9) issues.Add(string.Format(Tr.T("CfgZ_StartSpeedNotExceedSpeed"), _startSpeed, _speed));
        // Equal limits are rejected: the negative limit must sit more than 1e-9 below the positive
        // one, so -100 against 100 passes but 50 against 50 fails.
        if (_negativeLimit >= _positiveLimit - 1e-9) issues.Add(string.Format(Tr.T("Cfg_NegLimitLessThanPosLimit"), _negativeLimit, _positiveLimit));
        // The else-if means the span check only runs when travel is positive, so a nonpositive
        // travel yields one message instead of two.
        if (_travel <= 0d) issues.Add(Tr.T("Cfg_TravelPositive"));
        else if (_travel < (_positiveLimit - _negativeLimit) - 1e-9) issues.Add(string.Format(Tr.T("CfgZ_TravelNotLessThanLimitSpan"), _travel, (_positiveLimit - _negativeLimit)));
        // Zero acceleration time is allowed; only negative values are reported.
        if (_accelTime < 0d) issues.Add(Tr.T("CfgZ_AccelTimeNonNegative"));
        if (_jogStep <= 0d) issues.Add(Tr.T("Cfg_JogStepPositive"));
        // Each level and mode check is independent, so several out-of-range flags each add their
        // own message.
        if (_limitSwitchLevel is not (0 or 1)) issues.Add(Tr.T("Cfg_LimitLevel01"));
        if (_homeSwitchLevel is not (0 or 1)) issues.Add(Tr.T("Cfg_HomeLevel01"));
        if (_indexSwitchLevel is not (0 or 1)) issues.Add(Tr.T("Cfg_IndexLevel01"));
        if (_positionSwitchLevel is not (0 or 1)) issues.Add(Tr.T("Cfg_PositionLevel01"));
        if (_limitStopMode is not (0 or 1)) issues.Add(Tr.T("Cfg_LimitStopMode01"));
        if (_homeLimitMode is not (0 or 1)) issues.Add(Tr.T("Cfg_HomeLimitMode01"));
        // The end-point range checks apply only while soft limits are on; with them off, any P
        // value passes.
        if (_useSoftLimits)
        {
            // Each point is named in its own message with its value and both limits; with limits
            // -100..100, P3 = 120 exceeds 100 + 1e-9 and is reported, while P3 = 100 passes.
            foreach (var (v, n) in new[] { (_p0, "P0"), (_p1, "P1"), (_p2, "P2"), (_p3, "P3"), (_p4, "P4"), (_p5, "P5"), (_p6, "P6"), (_p7, "P7"), (_p8, "P8"), (_p9, "P9") })
                if (v < _negativeLimit - 1e-9 || v > _positiveLimit + 1e-9) issues.Add(string.Format(Tr.T("Cfg_PointOutOfSoftLimits"), n, v, _negativeLimit, _positiveLimit));
        }
        // The concrete list goes back as a read-only view, empty when every check passed.
        return issues;
    }
}
