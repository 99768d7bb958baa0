/*
 * Holds the rotary-axis controller settings as a change-notifying object. Every position and speed
 * is stored internally in degrees or degree/s, and "Value" mirror properties convert to and from
 * millimetres on the workpiece surface when Unit is Millimeter, using WorkDiameter as the basis.
 * Setters compare against the stored value and notify themselves and each mirror that depends on
 * them, so a unit or diameter change refreshes the display without altering stored numbers. The
 * class also chooses the workpiece geometry for 3D display: a generated cylinder, cone or sphere,
 * or an imported or document shape kept as bytes and persisted to a file in the settings folder.
 * The built shape is cached until the source, axes or requested size change, and conversion
 * helpers plus Validate turn the stored values into pulses and localized error messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Rotary
{
    /// <summary>
    /// 旋转轴控制器配置（转换系数、速度、换向等）。
    /// </summary>
    [SerializeType]
    public class RotaryConfig : TELVIBEX.Common.BaseObject
    {
        // ==================== 长度单位（Unit） ====================

        private RotaryUnit _unit = RotaryUnit.Degree;

        /// <summary>长度单位（Degree / Millimeter）。</summary>
        [SerializeMember]
        public RotaryUnit Unit
        {
            get => _unit;
            // Only an actual change notifies. The stored degree values are never converted on a
            // switch, so flipping Unit back and forth accumulates no conversion error.
            set
            {
                if (_unit != value)
                {
                    _unit = value;
                    // UnitName and SpeedUnitName are computed from Unit, so they need their own
                    // notifications here. In Degree mode both labels come from localized lookups;
                    // in the other mode the length label is the literal "mm".
                    RaisePropertyChanged(nameof(Unit));
                    RaisePropertyChanged(nameof(UnitName));
                    RaisePropertyChanged(nameof(SpeedUnitName));

                    // Unit 改变时，所有依赖 Unit 的镜像属性都需要重新通知
                    // 让 XAML 绑定刷新显示为新单位制下的值（内部 double 不变）
                    RaisePropertyChanged(nameof(ProgramOriginValue));
                    RaisePropertyChanged(nameof(SpeedValue));
                    RaisePropertyChanged(nameof(StartSpeedValue));
                    RaisePropertyChanged(nameof(HomeSpeedValue));
                    RaisePropertyChanged(nameof(LeaveHomeSpeedValue));
                    RaisePropertyChanged(nameof(HomeOffsetValue));
                    RaisePropertyChanged(nameof(PositiveLimitValue));
                    RaisePropertyChanged(nameof(NegativeLimitValue));
                    RaisePropertyChanged(nameof(P0Value));
                    RaisePropertyChanged(nameof(P1Value));
                    RaisePropertyChanged(nameof(P2Value));
                    RaisePropertyChanged(nameof(P3Value));
                    RaisePropertyChanged(nameof(P4Value));
                    RaisePropertyChanged(nameof(P5Value));
                    RaisePropertyChanged(nameof(P6Value));
                    RaisePropertyChanged(nameof(P7Value));
                    RaisePropertyChanged(nameof(P8Value));
                    RaisePropertyChanged(nameof(P9Value));
                }
            }
        }

        /// <summary>长度单位名称（用于 UI 显示）。</summary>
        public string UnitName => Unit == RotaryUnit.Degree ? Tr.T("Rotary_UnitDegree") : "mm";

        /// <summary>速度单位名称（随 Unit 切换：°/s 或 mm/s）。</summary>
        public string SpeedUnitName => Unit == RotaryUnit.Degree ? Tr.T("Common_DegPerSec") : Tr.T("Core_MmPerSecAlt");

        // ==================== 工件参数 ====================

        private double _workDiameter = 50.0;

        /// <summary>工件直径 D（mm）。</summary>
        [SerializeMember]
        public double WorkDiameter
        {
            get => _workDiameter;
            // The diameter is the only input of DegreesToMm and MmToDegrees, so in millimetre mode
            // every mirror's displayed number changes with it while stored degrees stay put. For
            // example, a stored 36° shows as 15.71 mm at D = 50 and 31.42 mm at D = 100. Values at
            // or below 1e-6 make both conversions return 0.
            set
            {
                if (_workDiameter != value)
                {
                    _workDiameter = value;
                    RaisePropertyChanged(nameof(WorkDiameter));
                    // WorkDiameter 改变时，dual properties 的显示值会变化（系数变化）
                    RaisePropertyChanged(nameof(ProgramOriginValue));
                    RaisePropertyChanged(nameof(SpeedValue));
                    RaisePropertyChanged(nameof(StartSpeedValue));
                    RaisePropertyChanged(nameof(HomeSpeedValue));
                    RaisePropertyChanged(nameof(LeaveHomeSpeedValue));
                    RaisePropertyChanged(nameof(HomeOffsetValue));
                    RaisePropertyChanged(nameof(PositiveLimitValue));
                    RaisePropertyChanged(nameof(NegativeLimitValue));
                    RaisePropertyChanged(nameof(P0Value));
                    RaisePropertyChanged(nameof(P1Value));
                    RaisePropertyChanged(nameof(P2Value));
                    RaisePropertyChanged(nameof(P3Value));
                    RaisePropertyChanged(nameof(P4Value));
                    RaisePropertyChanged(nameof(P5Value));
                    RaisePropertyChanged(nameof(P6Value));
                    RaisePropertyChanged(nameof(P7Value));
                    RaisePropertyChanged(nameof(P8Value));
                    RaisePropertyChanged(nameof(P9Value));
                }
            }
        }

        /// <summary>
        /// Read only by DegreesToPulses, where it is multiplied by ReductionRatio to give pulses
        /// per axis revolution. At the default 90000 with ratio 1, one degree is 250 pulses.
        /// Validate requires it to be positive.
        /// </summary>
        private int _pulsesPerRevolution = 90000;

        /// <summary>电机每周脉冲数（细分后）。</summary>
        [SerializeMember]
        public int PulsesPerRevolution
        {
            get => _pulsesPerRevolution;
            set
            {
                if (_pulsesPerRevolution != value)
                {
                    _pulsesPerRevolution = value;
                    RaisePropertyChanged(nameof(PulsesPerRevolution));
                }
            }
        }

        /// <summary>
        /// Multiplies PulsesPerRevolution in DegreesToPulses, so a ratio of 3 with 90000 pulses
        /// gives 270000 pulses per axis turn. Validate rejects values at or below 1e-9.
        /// </summary>
        private double _reductionRatio = 1.0;

        /// <summary>减速比（1:N 用 N，1:1 用 1）。</summary>
        [SerializeMember]
        public double ReductionRatio
        {
            get => _reductionRatio;
            set
            {
                if (_reductionRatio != value)
                {
                    _reductionRatio = value;
                    RaisePropertyChanged(nameof(ReductionRatio));
                }
            }
        }

        /// <summary>
        /// Stored in degrees and serialized. ProgramOriginValue is the unit-dependent view of this
        /// same field, so both setters notify both names.
        /// </summary>
        private double _programOrigin = 0.0;

        /// <summary>编程零点（degree）。</summary>
        [SerializeMember]
        public double ProgramOrigin
        {
            get => _programOrigin;
            set
            {
                if (_programOrigin != value)
                {
                    _programOrigin = value;
                    RaisePropertyChanged(nameof(ProgramOrigin));
                    RaisePropertyChanged(nameof(ProgramOriginValue));
                }
            }
        }

        /// <summary>
        /// 编程零点，以当前长度单位显示（degree 或 mm）。
        /// 内部 ProgramOrigin 始终为 degree。
        /// </summary>
        public double ProgramOriginValue
        {
            // In millimetre mode the stored degrees are scaled by the circumference
            // π·WorkDiameter; at D = 50 an origin of 90° reads as about 39.27 mm.
            get => Unit == RotaryUnit.Degree ? _programOrigin : DegreesToMm(_programOrigin);
            set
            {
                // The local named mm holds the degree value to store. The input passes through
                // unchanged in Degree mode and goes through MmToDegrees otherwise, so writing
                // 39.27 at D = 50 stores about 90°. The comparison is exact, so a round trip that
                // differs in the last bits still counts as a change and notifies.
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_programOrigin != mm)
                {
                    _programOrigin = mm;
                    RaisePropertyChanged(nameof(ProgramOrigin));
                    RaisePropertyChanged(nameof(ProgramOriginValue));
                }
            }
        }

        /// <summary>
        /// Stored in degree/s. It is the base of MinSpeedPercent and MaxSpeedPercent and the upper
        /// bound Validate applies to MinSpeed and StartSpeed.
        /// </summary>
        private double _speed = 20.0;

        /// <summary>旋转轴速度（degree/s）。</summary>
        [SerializeMember]
        public double Speed
        {
            get => _speed;
            set
            {
                if (_speed != value)
                {
                    _speed = value;
                    RaisePropertyChanged(nameof(Speed));
                    // MinSpeed and MaxSpeed are stored as absolute degree/s, so changing Speed
                    // alters their percentages. With MinSpeed 5, raising Speed from 20 to 40 drops
                    // MinSpeedPercent from 25 to 12.5, which is why the percentage views are
                    // notified here.
                    RaisePropertyChanged(nameof(MinSpeedPercent));
                    RaisePropertyChanged(nameof(MaxSpeedPercent));
                    RaisePropertyChanged(nameof(SpeedValue));
                    RaisePropertyChanged(nameof(StartSpeedValue));
                    RaisePropertyChanged(nameof(HomeSpeedValue));
                    RaisePropertyChanged(nameof(LeaveHomeSpeedValue));
                }
            }
        }

        /// <summary>
        /// 速度，以当前长度单位显示（mm/s 或 degree/s）。
        /// 内部 Speed 始终为 degree/s。
        /// </summary>
        public double SpeedValue
        {
            // A rate in °/s maps to mm/s by the same factor π·WorkDiameter/360 as a position, so
            // the positional conversion helpers are reused for speeds.
            get => Unit == RotaryUnit.Degree ? _speed : DegreesToMm(_speed);
            set
            {
                // In millimetre mode the value is stored in degree/s through MmToDegrees. This
                // setter raises the same set of notifications as the Speed setter, including the
                // percentage views that use Speed as their base.
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_speed != mm)
                {
                    _speed = mm;
                    RaisePropertyChanged(nameof(Speed));
                    RaisePropertyChanged(nameof(SpeedValue));
                    RaisePropertyChanged(nameof(MinSpeedPercent));
                    RaisePropertyChanged(nameof(MaxSpeedPercent));
                    RaisePropertyChanged(nameof(StartSpeedValue));
                    RaisePropertyChanged(nameof(HomeSpeedValue));
                    RaisePropertyChanged(nameof(LeaveHomeSpeedValue));
                }
            }
        }

        /// <summary>
        /// Absolute degree/s; MinSpeedPercent is its percentage view. Validate requires 0 ≤
        /// MinSpeed ≤ Speed within 1e-9.
        /// </summary>
        private double _minSpeed = 0.0;

        /// <summary>最小速度（degree/s）。</summary>
        [SerializeMember]
        public double MinSpeed
        {
            get => _minSpeed;
            set
            {
                if (_minSpeed != value)
                {
                    _minSpeed = value;
                    RaisePropertyChanged(nameof(MinSpeed));
                    RaisePropertyChanged(nameof(MinSpeedPercent));
                }
            }
        }

        /// <summary>
        /// Absolute degree/s. Validate requires it to be positive and no smaller than Speed within
        /// 1e-9.
        /// </summary>
        private double _maxSpeed = 100.0;

        /// <summary>最大速度（degree/s）。</summary>
        [SerializeMember]
        public double MaxSpeed
        {
            get => _maxSpeed;
            set
            {
                if (_maxSpeed != value)
                {
                    _maxSpeed = value;
                    RaisePropertyChanged(nameof(MaxSpeed));
                    RaisePropertyChanged(nameof(MaxSpeedPercent));
                }
            }
        }

        /// <summary>
        /// 最小速度（百分比，保存为 MinSpeed / Speed * 100）。
        /// </summary>
        public double MinSpeedPercent
        {
            get
            {
                // MinSpeed is expressed as a percentage of the base speed: MinSpeed 5 with Speed
                // 20 gives 25. The base never drops to zero, so the division is always defined.
                var baseSpeed = _GetSpeedPercentBaseSpeed();
                return _minSpeed / baseSpeed * 100.0;
            }
            set
            {
                // Inverse of the getter: 25 percent with Speed 20 stores MinSpeed 5. The value
                // goes through the MinSpeed setter, so MinSpeed and MinSpeedPercent are both
                // notified.
                var baseSpeed = _GetSpeedPercentBaseSpeed();
                var speed = baseSpeed * value / 100.0;
                MinSpeed = speed;
            }
        }

        /// <summary>
        /// 最大速度（百分比，保存为 MaxSpeed / Speed * 100）。
        /// </summary>
        public double MaxSpeedPercent
        {
            get
            {
                var baseSpeed = _GetSpeedPercentBaseSpeed();
                // Percentages above 100 are possible: MaxSpeed 100 with Speed 20 reads as 500.
                return _maxSpeed / baseSpeed * 100.0;
            }
            set
            {
                var baseSpeed = _GetSpeedPercentBaseSpeed();
                // Setting 150 percent with Speed 20 stores MaxSpeed 30 through the MaxSpeed
                // setter, which notifies MaxSpeed and MaxSpeedPercent.
                var speed = baseSpeed * value / 100.0;
                MaxSpeed = speed;
            }
        }

        /// <summary>
        /// Supplies the speed used as the 100-percent base for both percentage properties.
        /// </summary>
        private double _GetSpeedPercentBaseSpeed()
        {
            var s = _speed;
            // A Speed at or below 1e-9, including zero or a negative value, is replaced by 20 so
            // the percentage getters never divide by zero. With Speed 0 and MinSpeed 5, the getter
            // reports 25.
            if (s <= 1e-9)
                s = 20.0;
            return s;
        }

        /// <summary>
        /// Stored as entered. It is not among the unit-mirrored properties, so changes to Unit or
        /// WorkDiameter do not affect it.
        /// </summary>
        private double _backlash = 0.0;

        /// <summary>回差（mm）。</summary>
        [SerializeMember]
        public double Backlash
        {
            get => _backlash;
            set
            {
                if (_backlash != value)
                {
                    _backlash = value;
                    RaisePropertyChanged(nameof(Backlash));
                }
            }
        }

        private bool _invertDirection = false;

        /// <summary>是否反向（换向）。</summary>
        [SerializeMember]
        public bool InvertDirection
        {
            get => _invertDirection;
            set
            {
                if (_invertDirection != value)
                {
                    _invertDirection = value;
                    RaisePropertyChanged(nameof(InvertDirection));
                }
            }
        }

        private bool _invertJog = false;

        /// <summary>Jog 换向。</summary>
        [SerializeMember]
        public bool InvertJog
        {
            get => _invertJog;
            set
            {
                if (_invertJog != value)
                {
                    _invertJog = value;
                    RaisePropertyChanged(nameof(InvertJog));
                }
            }
        }

        /// <summary>
        /// The setter accepts any int, and Validate reports an error when the value is not 0 or 1.
        /// The same holds for HomeSwitchLevel, IndexSwitchLevel and LimitStopMode.
        /// </summary>
        private int _limitSwitchLevel = 1;

        /// <summary>限位开关有效电平（0/1）。</summary>
        [SerializeMember]
        public int LimitSwitchLevel
        {
            get => _limitSwitchLevel;
            set
            {
                if (_limitSwitchLevel != value)
                {
                    _limitSwitchLevel = value;
                    RaisePropertyChanged(nameof(LimitSwitchLevel));
                }
            }
        }

        private int _homeSwitchLevel = 1;

        /// <summary>Home 开关有效电平（0/1）。</summary>
        [SerializeMember]
        public int HomeSwitchLevel
        {
            get => _homeSwitchLevel;
            set
            {
                if (_homeSwitchLevel != value)
                {
                    _homeSwitchLevel = value;
                    RaisePropertyChanged(nameof(HomeSwitchLevel));
                }
            }
        }

        private int _indexSwitchLevel = 1;

        /// <summary>Index 开关有效电平（0/1）。</summary>
        [SerializeMember]
        public int IndexSwitchLevel
        {
            get => _indexSwitchLevel;
            set
            {
                if (_indexSwitchLevel != value)
                {
                    _indexSwitchLevel = value;
                    RaisePropertyChanged(nameof(IndexSwitchLevel));
                }
            }
        }

        /// <summary>
        /// Seconds. Any value is stored, and Validate rejects only negatives.
        /// </summary>
        private double _accelTime = 0.1;

        /// <summary>加速时间（s）。</summary>
        [SerializeMember]
        public double AccelTime
        {
            get => _accelTime;
            set
            {
                if (_accelTime != value)
                {
                    _accelTime = value;
                    RaisePropertyChanged(nameof(AccelTime));
                }
            }
        }

        /// <summary>
        /// Stored in degree/s. Validate requires 0 ≤ StartSpeed ≤ Speed within 1e-9.
        /// </summary>
        private double _startSpeed = 10.0;

        /// <summary>起始速度（degree/s）。</summary>
        [SerializeMember]
        public double StartSpeed
        {
            get => _startSpeed;
            set
            {
                if (_startSpeed != value)
                {
                    _startSpeed = value;
                    RaisePropertyChanged(nameof(StartSpeed));
                    RaisePropertyChanged(nameof(StartSpeedValue));
                }
            }
        }

        /// <summary>
        /// 起始速度，以当前长度单位显示（mm/s 或 degree/s）。
        /// 内部 StartSpeed 始终为 degree/s。
        /// </summary>
        public double StartSpeedValue
        {
            // Mirrors StartSpeed with the same Degree/Millimeter switch used for Speed, storing
            // degree/s in both modes.
            get => Unit == RotaryUnit.Degree ? _startSpeed : DegreesToMm(_startSpeed);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_startSpeed != mm)
                {
                    _startSpeed = mm;
                    RaisePropertyChanged(nameof(StartSpeed));
                    RaisePropertyChanged(nameof(StartSpeedValue));
                }
            }
        }

        /// <summary>
        /// Seconds. This value is stored without any range rule in this class, and the same applies
        /// to PositionDelay.
        /// </summary>
        private double _positionTimeout = 5.0;

        /// <summary>位置等待超时（s）。</summary>
        [SerializeMember]
        public double PositionTimeout
        {
            get => _positionTimeout;
            set
            {
                if (_positionTimeout != value)
                {
                    _positionTimeout = value;
                    RaisePropertyChanged(nameof(PositionTimeout));
                }
            }
        }

        private double _positionDelay = 0.02;

        /// <summary>位置等待延时（s）。</summary>
        [SerializeMember]
        public double PositionDelay
        {
            get => _positionDelay;
            set
            {
                if (_positionDelay != value)
                {
                    _positionDelay = value;
                    RaisePropertyChanged(nameof(PositionDelay));
                }
            }
        }

        private int _externalHome = 0;

        /// <summary>外部回零（0/1）。</summary>
        [SerializeMember]
        public int ExternalHome
        {
            get => _externalHome;
            set
            {
                if (_externalHome != value)
                {
                    _externalHome = value;
                    RaisePropertyChanged(nameof(ExternalHome));
                }
            }
        }

        private int _externalJogPos = 0;

        /// <summary>外部 Jog+（按钮/开关传入）。</summary>
        [SerializeMember]
        public int ExternalJogPos
        {
            get => _externalJogPos;
            set
            {
                if (_externalJogPos != value)
                {
                    _externalJogPos = value;
                    RaisePropertyChanged(nameof(ExternalJogPos));
                }
            }
        }

        private int _externalJogNeg = 0;

        /// <summary>外部 Jog-。</summary>
        [SerializeMember]
        public int ExternalJogNeg
        {
            get => _externalJogNeg;
            set
            {
                if (_externalJogNeg != value)
                {
                    _externalJogNeg = value;
                    RaisePropertyChanged(nameof(ExternalJogNeg));
                }
            }
        }

        /// <summary>
        /// Degree/s, mirrored by HomeSpeedValue. Validate places no bound on it.
        /// </summary>
        private double _homeSpeed = 50.0;

        /// <summary>回零速度（degree/s）。</summary>
        [SerializeMember]
        public double HomeSpeed
        {
            get => _homeSpeed;
            set
            {
                if (_homeSpeed != value)
                {
                    _homeSpeed = value;
                    RaisePropertyChanged(nameof(HomeSpeed));
                    RaisePropertyChanged(nameof(HomeSpeedValue));
                }
            }
        }

        /// <summary>
        /// 回零速度，以当前长度单位显示（mm/s 或 degree/s）。
        /// 内部 HomeSpeed 始终为 degree/s。
        /// </summary>
        public double HomeSpeedValue
        {
            // In millimetre mode, reads and writes go through the diameter-based conversion, like
            // the other speed mirrors.
            get => Unit == RotaryUnit.Degree ? _homeSpeed : DegreesToMm(_homeSpeed);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_homeSpeed != mm)
                {
                    _homeSpeed = mm;
                    RaisePropertyChanged(nameof(HomeSpeed));
                    RaisePropertyChanged(nameof(HomeSpeedValue));
                }
            }
        }

        /// <summary>
        /// Degree/s, mirrored by LeaveHomeSpeedValue with the same conversion.
        /// </summary>
        private double _leaveHomeSpeed = 25.0;

        /// <summary>离开回零速度（degree/s）。</summary>
        [SerializeMember]
        public double LeaveHomeSpeed
        {
            get => _leaveHomeSpeed;
            set
            {
                if (_leaveHomeSpeed != value)
                {
                    _leaveHomeSpeed = value;
                    RaisePropertyChanged(nameof(LeaveHomeSpeed));
                    RaisePropertyChanged(nameof(LeaveHomeSpeedValue));
                }
            }
        }

        /// <summary>
        /// 离开回零速度，以当前长度单位显示（mm/s 或 degree/s）。
        /// 内部 LeaveHomeSpeed 始终为 degree/s。
        /// </summary>
        public double LeaveHomeSpeedValue
        {
            get => Unit == RotaryUnit.Degree ? _leaveHomeSpeed : DegreesToMm(_leaveHomeSpeed);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_leaveHomeSpeed != mm)
                {
                    _leaveHomeSpeed = mm;
                    RaisePropertyChanged(nameof(LeaveHomeSpeed));
                    RaisePropertyChanged(nameof(LeaveHomeSpeedValue));
                }
            }
        }

        private bool _invertHome = false;

        /// <summary>Home 方向反向。</summary>
        [SerializeMember]
        public bool InvertHome
        {
            get => _invertHome;
            set
            {
                if (_invertHome != value)
                {
                    _invertHome = value;
                    RaisePropertyChanged(nameof(InvertHome));
                }
            }
        }

        private int _homeMode = 0;

        /// <summary>Home 模式（0/1/2）。</summary>
        [SerializeMember]
        public int HomeMode
        {
            get => _homeMode;
            set
            {
                if (_homeMode != value)
                {
                    _homeMode = value;
                    RaisePropertyChanged(nameof(HomeMode));
                }
            }
        }

        /// <summary>
        /// 回零终点端点（P0~P9）。
        /// </summary>
        private HomeEndPointEnum _homeEndPoint = HomeEndPointEnum.P9;
        /// <summary>
        /// Defaults to P9. When soft limits are on and this is not None, Validate looks up the
        /// matching point through GetPPoint and requires it to lie inside the limits.
        /// </summary>
        [SerializeMember]
        public HomeEndPointEnum HomeEndPoint
        {
            get => _homeEndPoint;
            set
            {
                if (_homeEndPoint != value)
                {
                    _homeEndPoint = value;
                    RaisePropertyChanged(nameof(HomeEndPoint));
                }
            }
        }

        private int _limitStopMode = 0;

        /// <summary>限位急停开关（0/1）。</summary>
        [SerializeMember]
        public int LimitStopMode
        {
            get => _limitStopMode;
            set
            {
                if (_limitStopMode != value)
                {
                    _limitStopMode = value;
                    RaisePropertyChanged(nameof(LimitStopMode));
                }
            }
        }

        /// <summary>
        /// Stored in degrees like the positions, so its mirror follows Unit and WorkDiameter.
        /// </summary>
        private double _homeOffset = 0.0;

        /// <summary>回零偏移量（degree）。</summary>
        [SerializeMember]
        public double HomeOffset
        {
            get => _homeOffset;
            set
            {
                if (_homeOffset != value)
                {
                    _homeOffset = value;
                    RaisePropertyChanged(nameof(HomeOffset));
                    RaisePropertyChanged(nameof(HomeOffsetValue));
                }
            }
        }

        /// <summary>
        /// 回零偏移量，以当前长度单位显示（mm 或 degree）。
        /// 内部 HomeOffset 始终为 degree。
        /// </summary>
        public double HomeOffsetValue
        {
            // Reads convert stored degrees to millimetres only in millimetre mode. Writes store
            // degrees, and both HomeOffset and HomeOffsetValue are notified.
            get => Unit == RotaryUnit.Degree ? _homeOffset : DegreesToMm(_homeOffset);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_homeOffset != mm)
                {
                    _homeOffset = mm;
                    RaisePropertyChanged(nameof(HomeOffset));
                    RaisePropertyChanged(nameof(HomeOffsetValue));
                }
            }
        }

        /// <summary>
        /// Gates the soft-limit part of Validate. The limit ordering, all ten P points and the home
        /// end point are checked only when this is true.
        /// </summary>
        private bool _useSoftLimits = false;

        /// <summary>是否启用软限位。</summary>
        [SerializeMember]
        public bool UseSoftLimits
        {
            get => _useSoftLimits;
            set
            {
                if (_useSoftLimits != value)
                {
                    _useSoftLimits = value;
                    RaisePropertyChanged(nameof(UseSoftLimits));
                }
            }
        }

        /// <summary>
        /// Degrees; the defaults give a range of 0 to 100 together with NegativeLimit. With soft
        /// limits on, Validate needs NegativeLimit below PositiveLimit by more than 1e-9.
        /// </summary>
        private double _positiveLimit = 100.0;

        /// <summary>正向限位边界（degree）。</summary>
        [SerializeMember]
        public double PositiveLimit
        {
            get => _positiveLimit;
            set
            {
                if (_positiveLimit != value)
                {
                    _positiveLimit = value;
                    RaisePropertyChanged(nameof(PositiveLimit));
                    RaisePropertyChanged(nameof(PositiveLimitValue));
                }
            }
        }

        /// <summary>
        /// 正向限位，以当前长度单位显示（mm 或 degree）。
        /// 内部 PositiveLimit 始终为 degree。
        /// </summary>
        public double PositiveLimitValue
        {
            // Same conversion as the other positional mirrors; the limit is always kept in
            // degrees.
            get => Unit == RotaryUnit.Degree ? _positiveLimit : DegreesToMm(_positiveLimit);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_positiveLimit != mm)
                {
                    _positiveLimit = mm;
                    RaisePropertyChanged(nameof(PositiveLimit));
                    RaisePropertyChanged(nameof(PositiveLimitValue));
                }
            }
        }

        /// <summary>
        /// Degrees, mirrored by NegativeLimitValue. Validate uses this value as the lower bound for
        /// every P point.
        /// </summary>
        private double _negativeLimit = 0.0;

        /// <summary>负向限位边界（degree）。</summary>
        [SerializeMember]
        public double NegativeLimit
        {
            get => _negativeLimit;
            set
            {
                if (_negativeLimit != value)
                {
                    _negativeLimit = value;
                    RaisePropertyChanged(nameof(NegativeLimit));
                    RaisePropertyChanged(nameof(NegativeLimitValue));
                }
            }
        }

        /// <summary>
        /// 负向限位，以当前长度单位显示（mm 或 degree）。
        /// 内部 NegativeLimit 始终为 degree。
        /// </summary>
        public double NegativeLimitValue
        {
            get => Unit == RotaryUnit.Degree ? _negativeLimit : DegreesToMm(_negativeLimit);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_negativeLimit != mm)
                {
                    _negativeLimit = mm;
                    RaisePropertyChanged(nameof(NegativeLimit));
                    RaisePropertyChanged(nameof(NegativeLimitValue));
                }
            }
        }

        // ==================== P 点数组 ====================

        private double _p0 = 0, _p1 = 0, _p2 = 0, _p3 = 0, _p4 = 0;
        /// <summary>
        /// Backing fields for the ten P points, in degrees. Each is reachable three ways that share
        /// the one field: the serialized Pn property, the unit-converted PnValue mirror, and
        /// GetPPoint by index.
        /// </summary>
        private double _p5 = 0, _p6 = 0, _p7 = 0, _p8 = 0, _p9 = 0;

        /// <summary>以当前单位显示的 P 点（degree 或 mm）。内部存储始终为 degree。</summary>
        public double P0Value
        {
            // Converts to millimetres only when Unit is Millimeter; otherwise returns the stored
            // degrees.
            get => Unit == RotaryUnit.Degree ? _p0 : DegreesToMm(_p0);
            set
            {
                // Stores the degree value and notifies both P0 and P0Value, because they share
                // _p0.
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_p0 != mm)
                {
                    _p0 = mm;
                    RaisePropertyChanged(nameof(P0));
                    RaisePropertyChanged(nameof(P0Value));
                }
            }
        }

        /// <summary>
        /// P1Value through P9Value repeat the P0Value pattern exactly, each bound to its own field
        /// and notifying its own pair of names.
        /// </summary>
        public double P1Value
        {
            get => Unit == RotaryUnit.Degree ? _p1 : DegreesToMm(_p1);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_p1 != mm)
                {
                    _p1 = mm;
                    RaisePropertyChanged(nameof(P1));
                    RaisePropertyChanged(nameof(P1Value));
                }
            }
        }

        public double P2Value
        {
            get => Unit == RotaryUnit.Degree ? _p2 : DegreesToMm(_p2);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_p2 != mm)
                {
                    _p2 = mm;
                    RaisePropertyChanged(nameof(P2));
                    RaisePropertyChanged(nameof(P2Value));
                }
            }
        }

        public double P3Value
        {
            get => Unit == RotaryUnit.Degree ? _p3 : DegreesToMm(_p3);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_p3 != mm)
                {
                    _p3 = mm;
                    RaisePropertyChanged(nameof(P3));
                    RaisePropertyChanged(nameof(P3Value));
                }
            }
        }

        public double P4Value
        {
            get => Unit == RotaryUnit.Degree ? _p4 : DegreesToMm(_p4);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_p4 != mm)
                {
                    _p4 = mm;
                    RaisePropertyChanged(nameof(P4));
                    RaisePropertyChanged(nameof(P4Value));
                }
            }
        }

        public double P5Value
        {
            get => Unit == RotaryUnit.Degree ? _p5 : DegreesToMm(_p5);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_p5 != mm)
                {
                    _p5 = mm;
                    RaisePropertyChanged(nameof(P5));
                    RaisePropertyChanged(nameof(P5Value));
                }
            }
        }

        public double P6Value
        {
            get => Unit == RotaryUnit.Degree ? _p6 : DegreesToMm(_p6);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_p6 != mm)
                {
                    _p6 = mm;
                    RaisePropertyChanged(nameof(P6));
                    RaisePropertyChanged(nameof(P6Value));
                }
            }
        }

        public double P7Value
        {
            get => Unit == RotaryUnit.Degree ? _p7 : DegreesToMm(_p7);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_p7 != mm)
                {
                    _p7 = mm;
                    RaisePropertyChanged(nameof(P7));
                    RaisePropertyChanged(nameof(P7Value));
                }
            }
        }

        public double P8Value
        {
            get => Unit == RotaryUnit.Degree ? _p8 : DegreesToMm(_p8);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_p8 != mm)
                {
                    _p8 = mm;
                    RaisePropertyChanged(nameof(P8));
                    RaisePropertyChanged(nameof(P8Value));
                }
            }
        }

        public double P9Value
        {
            get => Unit == RotaryUnit.Degree ? _p9 : DegreesToMm(_p9);
            set
            {
                var mm = Unit == RotaryUnit.Degree ? value : MmToDegrees(value);
                if (_p9 != mm)
                {
                    _p9 = mm;
                    RaisePropertyChanged(nameof(P9));
                    RaisePropertyChanged(nameof(P9Value));
                }
            }
        }

        /// <summary>P0 位置点（degree）。</summary>
        [SerializeMember]
        public double P0
        {
            // Serialized form of the P0 point, always in degrees regardless of Unit. P0Value is
            // notified too, so a bound millimetre display refreshes when this is set.
            get => _p0;
            set { if (_p0 != value) { _p0 = value; RaisePropertyChanged(nameof(P0)); RaisePropertyChanged(nameof(P0Value)); } }
        }

        /// <summary>P1 位置点（degree）。</summary>
        [SerializeMember]
        public double P1
        {
            get => _p1;
            set { if (_p1 != value) { _p1 = value; RaisePropertyChanged(nameof(P1)); RaisePropertyChanged(nameof(P1Value)); } }
        }

        /// <summary>P2 位置点（degree）。</summary>
        [SerializeMember]
        public double P2
        {
            get => _p2;
            set { if (_p2 != value) { _p2 = value; RaisePropertyChanged(nameof(P2)); RaisePropertyChanged(nameof(P2Value)); } }
        }

        /// <summary>P3 位置点（degree）。</summary>
        [SerializeMember]
        public double P3
        {
            get => _p3;
            set { if (_p3 != value) { _p3 = value; RaisePropertyChanged(nameof(P3)); RaisePropertyChanged(nameof(P3Value)); } }
        }

        /// <summary>P4 位置点（degree）。</summary>
        [SerializeMember]
        public double P4
        {
            get => _p4;
            set { if (_p4 != value) { _p4 = value; RaisePropertyChanged(nameof(P4)); RaisePropertyChanged(nameof(P4Value)); } }
        }

        /// <summary>P5 位置点（degree）。</summary>
        [SerializeMember]
        public double P5
        {
            get => _p5;
            set { if (_p5 != value) { _p5 = value; RaisePropertyChanged(nameof(P5)); RaisePropertyChanged(nameof(P5Value)); } }
        }

        /// <summary>P6 位置点（degree）。</summary>
        [SerializeMember]
        public double P6
        {
            get => _p6;
            set { if (_p6 != value) { _p6 = value; RaisePropertyChanged(nameof(P6)); RaisePropertyChanged(nameof(P6Value)); } }
        }

        /// <summary>P7 位置点（degree）。</summary>
        [SerializeMember]
        public double P7
        {
            get => _p7;
            set { if (_p7 != value) { _p7 = value; RaisePropertyChanged(nameof(P7)); RaisePropertyChanged(nameof(P7Value)); } }
        }

        /// <summary>P8 位置点（degree）。</summary>
        [SerializeMember]
        public double P8
        {
            get => _p8;
            set { if (_p8 != value) { _p8 = value; RaisePropertyChanged(nameof(P8)); RaisePropertyChanged(nameof(P8Value)); } }
        }

        /// <summary>P9 位置点（degree）。</summary>
        [SerializeMember]
        public double P9
        {
            get => _p9;
            set { if (_p9 != value) { _p9 = value; RaisePropertyChanged(nameof(P9)); RaisePropertyChanged(nameof(P9Value)); } }
        }

        /// <summary>按索引获取P点值（0~9）。</summary>
        public double GetPPoint(int index)
        {
            // Maps 0 to 9 onto the matching field. Any other index returns 0.0 instead of
            // throwing, so a caller cannot tell an out-of-range index from a point at 0°.
            return index switch
            {
                0 => _p0,
                1 => _p1,
                2 => _p2,
                3 => _p3,
                4 => _p4,
                5 => _p5,
                6 => _p6,
                7 => _p7,
                8 => _p8,
                9 => _p9,
                _ => 0.0
            };
        }

        /// <summary>按端点枚举获取P点值。</summary>
        public double GetPPoint(HomeEndPointEnum p) => GetPPoint((int)p);

        // ==================== 雕刻速度/分层 ====================

        private double _speedPercent = 100.0;

        /// <summary>雕刻速度比例（0~100）。</summary>
        [SerializeMember]
        public double SpeedPercent
        {
            // Stored as given. The 0 to 100 range in the summary is enforced neither by the setter
            // nor by Validate.
            get => _speedPercent;
            set
            {
                if (_speedPercent != value)
                {
                    _speedPercent = value;
                    RaisePropertyChanged(nameof(SpeedPercent));
                }
            }
        }

        /// <summary>
        /// Stored as entered and not part of the Unit mirror set, so Unit changes leave it alone.
        /// </summary>
        private double _jogStep = 0.05;

        /// <summary>Jog 单步距离（mm）。</summary>
        [SerializeMember]
        public double JogStep
        {
            get => _jogStep;
            set
            {
                if (_jogStep != value)
                {
                    _jogStep = value;
                    RaisePropertyChanged(nameof(JogStep));
                }
            }
        }

        /// <summary>
        /// Validate requires it to be positive and strictly greater than Overlap.
        /// </summary>
        private double _splitSize = 5.0;

        /// <summary>分层大小（mm）。</summary>
        [SerializeMember]
        public double SplitSize
        {
            get => _splitSize;
            set
            {
                if (_splitSize != value)
                {
                    _splitSize = value;
                    RaisePropertyChanged(nameof(SplitSize));
                }
            }
        }

        /// <summary>
        /// Validate requires 0 ≤ Overlap &lt; SplitSize. With SplitSize 5, the default 0.1 passes,
        /// while 5 or more fails.
        /// </summary>
        private double _overlap = 0.1;

        /// <summary>层叠量（mm）。</summary>
        [SerializeMember]
        public double Overlap
        {
            get => _overlap;
            set
            {
                if (_overlap != value)
                {
                    _overlap = value;
                    RaisePropertyChanged(nameof(Overlap));
                }
            }
        }

        private AfterMarkAction _afterMarkMode = AfterMarkAction.None;

        /// <summary>
        /// 雕刻完成后动作。
        /// </summary>
        [SerializeMember]
        public AfterMarkAction AfterMarkMode
        {
            get => _afterMarkMode;
            set
            {
                if (_afterMarkMode != value)
                {
                    _afterMarkMode = value;
                    RaisePropertyChanged(nameof(AfterMarkMode));
                }
            }
        }

        // ==================== 轴心方向（固定字段，切换时校验运动状态） ====================

        private RotaryAxisDirection _axisDirection = RotaryAxisDirection.X;

        /// <summary>
        /// 轴心方向（X 或 Y），决定旋转轴绕哪个物理轴旋转。
        /// 切换时会校验是否在运动模式，若正在执行会弹出警告提示（不抛异常）。
        /// </summary>
        [SerializeMember]
        public RotaryAxisDirection AxisDirection
        {
            get => _axisDirection;
            set
            {
                // Assigning the current value returns before the busy check, so no warning appears
                // for a no-op.
                if (_axisDirection == value)
                    return;

                // 运动模式下禁止切换轴心
                if (IsMotionBusyProvider?.Invoke() == true)
                {
                    // When the provider reports busy, a warning is shown and the value is
                    // rejected. A null provider counts as not busy, because the null-conditional
                    // call yields null, which is not equal to true.
                    Messages.Warning(Tr.T("Ctl_RotaryCannotSwitchAxisDir"));
                    // Raised even though nothing changed, so a two-way binding that already shows
                    // the rejected choice reads the stored value back and reverts.
                    RaisePropertyChanged(nameof(AxisDirection));
                    return;
                }

                // Changing the axis direction neither clears the shape cache nor raises the
                // workpiece-shape event.
                _axisDirection = value;
                RaisePropertyChanged(nameof(AxisDirection));
            }
        }

        /// <summary>
        /// 运动状态回调，返回 true 时禁止切换轴心方向。
        /// </summary>
        [JsonIgnore]
        public Func<bool>? IsMotionBusyProvider { get; set; }

        // ==================== 工件形状源 ====================

        private RotaryShapeSourceType _shapeSource = RotaryShapeSourceType.Cylinder;

        /// <summary>
        /// 工件形状源类型。决定工件几何是来自预设类型自动生成、外部模型导入，还是当前文档中已有 Body。
        /// </summary>
        [SerializeMember]
        public RotaryShapeSourceType ShapeSource
        {
            get => _shapeSource;
            set
            {
                if (_shapeSource != value)
                {
                    // Dropping the cache makes the next GetWorkpieceVisualShape build geometry for
                    // the new source, even at an unchanged size.
                    _shapeSource = value;
                    _cachedWorkpieceShape = null;
                    RaisePropertyChanged(nameof(ShapeSource));
                    // WorkpieceShapeChanged is a constant true, so raising it only makes bindings
                    // re-query. Unlike the axis and body setters, this setter does not fire
                    // WorkpieceShapeChangedEvent.
                    RaisePropertyChanged(nameof(WorkpieceShapeChanged));
                    RaisePropertyChanged(nameof(IsImportMode));
                    RaisePropertyChanged(nameof(IsDocBodyMode));
                }
            }
        }

        /// <summary>
        /// In-memory bytes of the imported or document shape. They are not serialized themselves,
        /// so they are recovered from the file named by _importedShapeFilePath.
        /// </summary>
        private byte[]? _importedShapeData;
        /// <summary>
        /// File name relative to the settings folder, serialized through ImportedShapeFilePath.
        /// </summary>
        private string? _importedShapeFilePath;

        /// <summary>
        /// 导入的模型数据。为空时按需从 Settings 目录下的文件读取，设置时同步写入该文件。
        /// </summary>
        public byte[]? ImportedShapeData
        {
            get
            {
                // Loads lazily, only when no bytes are held and a file name is known. Once read,
                // the bytes stay until ImportedShapeFilePath changes or new data is assigned.
                if (_importedShapeData == null && !string.IsNullOrEmpty(_importedShapeFilePath))
                {
                    // 从磁盘文件读取
                    try
                    {
                        // The folder is the roaming application-data folder plus two fixed
                        // subfolders, the same path the setter writes to.
                        string dir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "MivaNo", "Settings");
                        string fullPath = Path.Combine(dir, _importedShapeFilePath);
                        // A missing file, or any exception while reading, leaves the data null and
                        // the getter returns null. The read is attempted again on every later get.
                        if (File.Exists(fullPath))
                            _importedShapeData = File.ReadAllBytes(fullPath);
                    }
                    catch (Exception) { }
                }
                return _importedShapeData;
            }
            set
            {
                // The bytes are kept and the cache dropped before the disk write, so the new data
                // is used in this session even if writing fails.
                _importedShapeData = value;
                _cachedWorkpieceShape = null;

                // 将数据写入 Settings 目录下的文件，供下次启动时恢复
                if (value != null && value.Length > 0)
                {
                    try
                    {
                        string dir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "MivaNo", "Settings");
                        // Creating a directory that already exists is not an error, so this runs
                        // on every non-empty assignment.
                        Directory.CreateDirectory(dir);
                        // Every import writes to the same fixed file name, so only one imported
                        // shape is kept on disk at a time.
                        _importedShapeFilePath = "RotaryImportedShape.brep";
                        string fullPath = Path.Combine(dir, _importedShapeFilePath);
                        // A failed directory creation or write clears the path. The bytes stay in
                        // memory for this session, but no file is restored at the next
                        // start.
                        File.WriteAllBytes(fullPath, value);
                    }
                    catch (Exception) { _importedShapeFilePath = null; }
                }
                else
                {
                    // Null or empty data clears the file name, so later reads do not fall back to
                    // an older file; that file itself is left on disk.
                    _importedShapeFilePath = null;
                }

                // Notifies and fires WorkpieceShapeChangedEvent on every assignment, even when the
                // same bytes are assigned again.
                RaisePropertyChanged(nameof(ImportedShapeData));
                RaisePropertyChanged(nameof(WorkpieceShapeChanged));
                OnWorkpieceShapeChanged();
            }
        }

        /// <summary>
        /// 导入的外部模型文件临时保存路径的相对路径（相对于 Settings 目录）。
        /// </summary>
        [SerializeMember]
        public string? ImportedShapeFilePath
        {
            get => _importedShapeFilePath;
            set
            {
                // A different file name drops the held bytes, so the next ImportedShapeData read
                // loads from the new file. The shape cache is not cleared here, and no shape event
                // is fired.
                if (_importedShapeFilePath != value)
                {
                    _importedShapeFilePath = value;
                    // 清空缓存数据，强制下次从新路径读取
                    _importedShapeData = null;
                    RaisePropertyChanged(nameof(ImportedShapeFilePath));
                }
            }
        }

        /// <summary>
        /// Display text only. SetImportedShape sets it to the given file name, and SetShapeFromBody
        /// sets it to a localized label built from the body name.
        /// </summary>
        private string? _importedFileName;

        /// <summary>
        /// 导入的文件名（用于 UI 显示）。非导入模式时为空。
        /// </summary>
        [SerializeMember]
        public string? ImportedFileName
        {
            get => _importedFileName;
            set
            {
                if (_importedFileName != value)
                {
                    _importedFileName = value;
                    RaisePropertyChanged(nameof(ImportedFileName));
                }
            }
        }

        /// <summary>
        /// Orientation of the imported geometry, passed as the source axis to NormalizeToAxis.
        /// SetShapeFromBody forces it to X.
        /// </summary>
        private ImportAxisType _importAxis = ImportAxisType.Z;

        /// <summary>
        /// 导入时选择的方向轴。
        /// </summary>
        [SerializeMember]
        public ImportAxisType ImportAxis
        {
            get => _importAxis;
            set
            {
                if (_importAxis != value)
                {
                    // An axis change makes the cached shape stale, so the cache is cleared and the
                    // shape event fires, as in TargetImportAxis and SelectedBodyGuid.
                    _importAxis = value;
                    _cachedWorkpieceShape = null;
                    RaisePropertyChanged(nameof(ImportAxis));
                    RaisePropertyChanged(nameof(WorkpieceShapeChanged));
                    OnWorkpieceShapeChanged();
                }
            }
        }

        /// <summary>
        /// Starts at the enum's default value. It is the destination axis of the first
        /// NormalizeToAxis call and both axes of the re-alignment after scaling.
        /// </summary>
        private ImportAxisType _targetImportAxis;

        /// <summary>
        /// 导入后的几何目标轴向。
        /// </summary>
        [SerializeMember]
        public ImportAxisType TargetImportAxis
        {
            get => _targetImportAxis;
            set
            {
                if (_targetImportAxis != value)
                {
                    _targetImportAxis = value;
                    _cachedWorkpieceShape = null;
                    RaisePropertyChanged(nameof(TargetImportAxis));
                    RaisePropertyChanged(nameof(WorkpieceShapeChanged));
                    OnWorkpieceShapeChanged();
                }
            }
        }

        /// <summary>
        /// Guid.Empty means no body is selected. The displayed geometry comes from the bytes
        /// captured by SetShapeFromBody, not from reading the body again.
        /// </summary>
        private Guid _selectedBodyGuid = Guid.Empty;

        /// <summary>
        /// 选中的 Body 的 GUID（文档 Body 模式专用）。
        /// </summary>
        [SerializeMember]
        public Guid SelectedBodyGuid
        {
            get => _selectedBodyGuid;
            set
            {
                if (_selectedBodyGuid != value)
                {
                    _selectedBodyGuid = value;
                    _cachedWorkpieceShape = null;
                    RaisePropertyChanged(nameof(SelectedBodyGuid));
                    RaisePropertyChanged(nameof(WorkpieceShapeChanged));
                    OnWorkpieceShapeChanged();
                }
            }
        }

        /// <summary>
        /// 工件形状变更通知所用的标志位（始终为 true）。
        /// </summary>
        public bool WorkpieceShapeChanged => true;

        /// <summary>是否为导入模式。</summary>
        public bool IsImportMode => _shapeSource == RotaryShapeSourceType.ImportFile;

        /// <summary>是否为文档 Body 模式。</summary>
        public bool IsDocBodyMode => _shapeSource == RotaryShapeSourceType.DocumentBody;

        /// <summary>
        /// 获取当前工件的可视形状（自动根据 ShapeSource 调整）。
        /// 用于 3D 视口渲染。结果会被缓存，直到形状源或参数变化时才重新生成。
        /// </summary>
        public TopoDS_Shape GetWorkpieceVisualShape(double radius, double length)
        {
            // 缓存检查：若参数未变，直接返回缓存
            if (_cachedWorkpieceShape != null &&
                Math.Abs(_cachedRadius - radius) < 1e-6 &&
                Math.Abs(_cachedLength - length) < 1e-6)
            {
                // A cache hit requires a cached shape and a radius and length both within 1e-6 of
                // the last call, and it returns the same instance each time. The source,
                // imported-data, import-axis and body-GUID setters and InvalidateShapeCache null
                // the cache.
                return _cachedWorkpieceShape;
            }

            TopoDS_Shape? shape = null;

            try
            {
                // A source value with no case leaves shape null, and execution ends at the
                // fallback cylinder.
                switch (_shapeSource)
                {
                    case RotaryShapeSourceType.Cylinder:
                        // Generated shapes take radius and length directly from the caller.
                        shape = RotaryShapeHelper.MakeCylinderShape(radius, length);
                        break;

                    case RotaryShapeSourceType.Cone:
                        shape = RotaryShapeHelper.MakeConeShape(radius, length);
                        break;

                    case RotaryShapeSourceType.Sphere:
                        // The sphere uses only the radius. Length is still part of the cache key,
                        // so a length change rebuilds it.
                        shape = RotaryShapeHelper.MakeSphereShape(radius);
                        break;

                    // Import and document-body sources build from the same stored bytes, because
                    // SetShapeFromBody saves the body's geometry into ImportedShapeData.
                    case RotaryShapeSourceType.ImportFile:
                    case RotaryShapeSourceType.DocumentBody:
                        // The property getter may read the file from disk here. With no data, the
                        // case leaves shape null and the fallback cylinder is used.
                        if (ImportedShapeData != null && ImportedShapeData.Length > 0)
                        {
                            TopoDS_Shape? rawImported = RotaryShapeHelper.BytesToShape(ImportedShapeData);
                            if (rawImported != null)
                            {
                                // 根据导入时选择的方向轴对齐到目标垂直轴
                                shape = RotaryShapeHelper.NormalizeToAxis(rawImported, _importAxis, _targetImportAxis);

                                // 根据工件直径自动缩放到匹配大小
                                Bnd_Box box = new Bnd_Box();
                                // Bounding box of the aligned shape, used to fit its widest
                                // cross-section to the workpiece diameter.
                                BRepBndLib.Add(shape, box);
                                if (!box.IsVoid())
                                {
                                    double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
                                    box.Get(ref xmin, ref ymin, ref zmin,
                                            ref xmax, ref ymax, ref zmax);
                                    double oriH = zmax - zmin;
                                    // The Z extent is treated as height and the larger of the X
                                    // and Y extents as the diameter to match.
                                    double oriD = Math.Max(xmax - xmin, ymax - ymin);

                                    // A box with no X or Y extent skips scaling and keeps the
                                    // aligned shape as it is.
                                    if (oriD > 1e-6)
                                    {
                                        // 使用工件直径作为缩放基准（工件直径）
                                        double targetDiameter = radius * 2.0;
                                        // Scale factor to reach 2·radius. An aligned shape 20 wide
                                        // in X and 30 in Y with radius 25 gives a ratio of 50 / 30
                                        // ≈ 1.667.
                                        double ratio = targetDiameter / oriD;
                                        // Ratios within 1e-6 of 1 skip the transform and the
                                        // second alignment.
                                        if (Math.Abs(ratio - 1.0) > 1e-6)
                                        {
                                            Trsf scaleT = new Trsf();
                                            scaleT.SetScale(Pnt.Origin, ratio);
                                            // Applies a uniform scale about the origin through the
                                            // helper, passing along the shape's mesh-only status.
                                            shape = RotaryShapeHelper.ApplyTransform(shape, scaleT, RotaryShapeHelper.IsMeshOnly(shape));
                                            // 缩放后重新对齐以确保轴正确
                                            shape = RotaryShapeHelper.NormalizeToAxis(shape, _targetImportAxis, _targetImportAxis);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception)
            {
                // 任何形状生成异常时降级为默认圆柱体
            }

            // Reached when the source has no case, the imported data is missing or does not
            // convert, or any step above threw.
            if (shape == null)
            {
                shape = RotaryShapeHelper.MakeCylinderShape(radius, length);
            }

            // The fallback cylinder is cached too, so a failed import is not retried until the
            // cache is cleared or the size changes.
            _cachedWorkpieceShape = shape;
            _cachedRadius = radius;
            _cachedLength = length;
            return shape;
        }

        /// <summary>
        /// 将导入的外部模型设置为工件形状源。
        /// 调用方需确保已完成轴对齐和尺寸缩放。
        /// </summary>
        /// <param name="importedShape">已完成轴对齐和缩放的形状副本</param>
        /// <param name="axis">导入时选择的方向轴</param>
        /// <param name="targetAxis">目标工件轴向</param>
        /// <param name="fileName">原始文件名（用于UI显示）</param>
        /// <returns>是否成功设置</returns>
        public bool SetImportedShape(TopoDS_Shape importedShape, ImportAxisType axis, ImportAxisType targetAxis, string fileName)
        {
            try
            {
                // A null shape returns false before any state changes.
                if (importedShape == null) return false;

                // 烘焙 transform 到 Location 后保存，确保序列化时形状数据正确。
                // 纯网格形状无需烘焙。
                TopoDS_Shape shapeToSave = RotaryShapeHelper.IsMeshOnly(importedShape)
                    ? importedShape
                    : RotaryShapeHelper.BakeTransform(importedShape);

                // Assigning through the property writes the file and fires the shape event. The
                // axis setters that follow fire it again only when their value differs.
                ImportedShapeData = RotaryShapeHelper.ShapeToBytes(shapeToSave);
                ImportAxis = axis;
                TargetImportAxis = targetAxis;
                ImportedFileName = fileName;
                // ShapeSource is set last. If an earlier step throws, the catch returns false, but
                // properties already assigned keep their new values.
                ShapeSource = RotaryShapeSourceType.ImportFile;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 从文档加载 Body 形状（文档 Body 模式专用）。
        /// </summary>
        /// <param name="bodyGuid">目标 Body 的 GUID</param>
        /// <returns>是否成功设置</returns>
        public bool SetShapeFromBody(Guid bodyGuid)
        {
            // Returns false without changing anything when there is no current document, the GUID
            // does not resolve to a Body, or the body has no shape or BRep.
            Model? doc = CoreContext.Current?.Document;
            if (doc == null) return false;

            Body? body = doc.FindInstance(bodyGuid) as Body;
            if (body == null) return false;

            var wires = body.Shape;
            if (wires == null) return false;

            TopoDS_Shape? brep = wires.GetBRep();
            if (brep == null) return false;

            // 应用 Body 的变换矩阵到形状
            var bodyTrsf = body.GetTransformation();
            // The body's transformation is applied as a location, so the saved geometry sits where
            // the body appears in the document. It is then baked so the location survives
            // conversion to bytes.
            TopoDS_Shape transformedShape = brep.Moved(new TopLoc_Location(bodyTrsf));

            // 烘焙 transform 到 Location 后保存，确保序列化时形状数据正确
            TopoDS_Shape bakedShape = RotaryShapeHelper.BakeTransform(transformedShape);

            // 保存形状数据（作为参考模板）
            ImportedShapeData = RotaryShapeHelper.ShapeToBytes(bakedShape);
            // Only ImportAxis is reset to X; TargetImportAxis keeps whatever value it already had.
            ImportAxis = ImportAxisType.X;
            // Without a body name, the first eight characters of the GUID's default string form
            // serve as the label.
            ImportedFileName = Tr.F("Rotary_DocumentShapeName", body.Name ?? bodyGuid.ToString().Substring(0, 8));
            SelectedBodyGuid = bodyGuid;
            // Unlike SetImportedShape, these steps have no try/catch, so exceptions from the shape
            // helpers or the document lookup reach the caller.
            ShapeSource = RotaryShapeSourceType.DocumentBody;

            return true;
        }

        /// <summary>
        /// 失效形状缓存。当 ImportAxis 被更新或外始形状变更后调用。
        /// </summary>
        public void InvalidateShapeCache()
        {
            // Clears the cache but keeps the stored bytes, so the next render rebuilds from the
            // same data.
            _cachedWorkpieceShape = null;
            RaisePropertyChanged(nameof(WorkpieceShapeChanged));
            OnWorkpieceShapeChanged();
        }

        /// <summary>
        /// The cache key holds only radius and length; source and axis changes invalidate it by
        /// nulling this field.
        /// </summary>
        private TopoDS_Shape? _cachedWorkpieceShape;
        private double _cachedRadius;
        private double _cachedLength;

        /// <summary>工件形状变更事件。</summary>
        public event EventHandler? WorkpieceShapeChangedEvent;

        /// <summary>触发工件形状变更事件。</summary>
        private void OnWorkpieceShapeChanged()
        {
            // Invoked synchronously on the calling thread, with this object as the sender.
            WorkpieceShapeChangedEvent?.Invoke(this, EventArgs.Empty);
        }

        // ==================== 转换系数计算方法 ====================

        /// <summary>
        /// 将工件线速度（mm/s）转换为轴转角速度（degree/s）。
        /// </summary>
        /// <param name="mm">工件上的线速度（mm/s）</param>
        /// <returns>轴转角速度（degree/s）</returns>
        public double MmToDegrees(double mm)
        {
            // A diameter at or below 1e-6 has no usable circumference, so 0 is returned instead of
            // dividing. Every millimetre-mode mirror setter then stores 0.
            if (WorkDiameter <= 1e-6) return 0.0;
            // Distance divided by circumference gives revolutions, and times 360 gives degrees. At
            // D = 50 the circumference is about 157.08, so 10 mm becomes about 22.92°; the same
            // factor converts mm/s to °/s.
            return (mm / (Math.PI * WorkDiameter)) * 360.0;
        }

        /// <summary>
        /// 将角度转换为脉冲数。
        /// </summary>
        /// <param name="degrees">轴转角度（degree）</param>
        /// <returns>应发送的脉冲数</returns>
        public int DegreesToPulses(double degrees)
        {
            // Pulses for one full axis turn, for example 90000 × 1 with the defaults.
            double ration = PulsesPerRevolution * ReductionRatio;
            // Revolutions times pulses per turn, rounded by Math.Round's default ties-to-even
            // rule. 90° at 90000 × 1 is exactly 22500, while 0.002° gives 0.5, which rounds to 0.
            return (int)Math.Round((degrees / 360.0) * ration);
        }

        /// <summary>
        /// 将线速度直接转换为脉冲频率参数。
        /// 内部计算：先转 degree/s，再转换为 pulses/s。
        /// </summary>
        /// <param name="mm">工件上的线速度（mm/s）</param>
        /// <returns>应发送给控制器的脉冲数/秒</returns>
        public int MmToPulses(double mm)
        {
            // Chains the two conversions: 10 mm at D = 50 becomes about 22.918°, then 5729.6
            // pulses, rounded to 5730. With a near-zero diameter the result is 0.
            double degrees = MmToDegrees(mm);
            return DegreesToPulses(degrees);
        }

        /// <summary>
        /// 获取角速度对应的线速度（工件表面速度）。
        /// </summary>
        /// <param name="degrees">角速度（degree/s）</param>
        /// <returns>对应的线速度（mm/s）</returns>
        public double DegreesToMm(double degrees)
        {
            // Same guard as MmToDegrees, so a near-zero diameter makes every millimetre mirror
            // read 0.
            if (WorkDiameter <= 1e-6) return 0.0;
            // Inverse of MmToDegrees: 360° at D = 50 gives about 157.08 mm.
            return (degrees / 360.0) * (Math.PI * WorkDiameter);
        }

        // ==================== 参数验证 ====================

        /// <summary>
        /// 验证当前配置是否合法。
        /// </summary>
        /// <returns>错误列表；若为空则表示配置通过</returns>
        public IReadOnlyList<string> Validate()
        {
            // Collects every failing rule instead of stopping at the first. It reads only backing
            // fields and assigns no property.
            var errors = new List<string>();

            // All checks run on the stored degree values, so the result does not depend on Unit.
            if (_workDiameter <= 1e-6)
                errors.Add(Tr.T("CfgRot_WorkDiameterPositive"));

            if (_pulsesPerRevolution <= 0)
                errors.Add(Tr.T("CfgRot_PulsesPerRevPositive"));

            if (_reductionRatio <= 1e-9)
                errors.Add(Tr.T("CfgRot_ReductionRatioPositive"));

            if (_speed <= 0)
                errors.Add(Tr.T("Cfg_SpeedPositive"));

            if (_maxSpeed <= 0)
                errors.Add(Tr.T("Cfg_MaxSpeedPositive"));

            if (_minSpeed < 0)
                errors.Add(Tr.T("Cfg_MinSpeedNonNegative"));

            if (_startSpeed < 0)
                errors.Add(Tr.T("Cfg_StartSpeedNonNegative"));

            // The 1e-9 slack lets equal values pass: MinSpeed 20 with Speed 20 is accepted, while
            // 20.1 is reported with both numbers.
            if (_minSpeed > _speed + 1e-9)
                errors.Add(string.Format(Tr.T("Cfg_MinSpeedNotExceedSpeed"), _minSpeed, _speed));

            // Speed must not exceed MaxSpeed; the defaults of 20 and 100 pass.
            if (_speed > _maxSpeed + 1e-9)
                errors.Add(string.Format(Tr.T("Cfg_SpeedNotExceedMaxSpeed"), _speed, _maxSpeed));

            if (_startSpeed > _speed + 1e-9)
                errors.Add(string.Format(Tr.T("Cfg_StartSpeedNotExceedSpeed"), _startSpeed, _speed));

            if (_accelTime < 0)
                errors.Add(Tr.T("Cfg_AccelTimeNonNegative"));

            if (_useSoftLimits)
            {
                // Equal limits fail, because the negative limit must lie below the positive one by
                // more than 1e-9. The defaults of 0 and 100 pass.
                if (_negativeLimit >= _positiveLimit - 1e-9)
                    errors.Add(string.Format(Tr.T("Cfg_NegLimitLessThanPosLimit"), _negativeLimit, _positiveLimit));

                // All ten P points are checked, including those left at their default 0, which
                // falls inside the default 0 to 100 range. A NegativeLimit of 10 therefore reports
                // every point still at 0.
                foreach (var (value, name) in new[]
                {
                    (_p0, "P0"), (_p1, "P1"), (_p2, "P2"), (_p3, "P3"), (_p4, "P4"),
                    (_p5, "P5"), (_p6, "P6"), (_p7, "P7"), (_p8, "P8"), (_p9, "P9")
                })
                {
                    if (value < _negativeLimit - 1e-9 || value > _positiveLimit + 1e-9)
                        errors.Add(string.Format(Tr.T("Cfg_PointOutOfSoftLimits"), name, value, _negativeLimit, _positiveLimit));
                }

                // None skips this check. Any other member goes through GetPPoint, where an int
                // outside 0 to 9 yields 0.0.
                if (_homeEndPoint != HomeEndPointEnum.None)
                {
                    double pointVal = GetPPoint(_homeEndPoint);
                    if (pointVal < _negativeLimit - 1e-9 || pointVal > _positiveLimit + 1e-9)
                        errors.Add(string.Format(Tr.T("CfgRot_HomeEndPointOutOfSoftLimits"), _homeEndPoint, pointVal));
                }
            }

            if (_splitSize <= 0)
                errors.Add(Tr.T("CfgRot_SplitSizePositive"));

            if (_overlap < 0)
                errors.Add(Tr.T("CfgRot_OverlapNonNegative"));

            // The SplitSize > 0 guard means a non-positive split size reports only its own error,
            // without a second overlap message.
            if (_splitSize > 0 && _overlap >= _splitSize)
                errors.Add(string.Format(Tr.T("CfgRot_OverlapLessThanSplitSize"), _overlap, _splitSize));

            // The switch levels and the stop mode must be exactly 0 or 1; any other int, such as 2
            // or -1, adds one message.
            if (_limitSwitchLevel != 0 && _limitSwitchLevel != 1)
                errors.Add(Tr.T("Cfg_LimitLevel01"));

            if (_homeSwitchLevel != 0 && _homeSwitchLevel != 1)
                errors.Add(Tr.T("Cfg_HomeLevel01"));

            if (_indexSwitchLevel != 0 && _indexSwitchLevel != 1)
                errors.Add(Tr.T("Cfg_IndexLevel01"));

            if (_limitStopMode != 0 && _limitStopMode != 1)
                errors.Add(Tr.T("Cfg_LimitStopMode01"));

            // An empty list means the configuration passed; the list is returned through a
            // read-only interface.
            return errors;
        }
    }
}
