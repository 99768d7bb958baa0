/*
 * Holds the stored settings of a two-axis motion stage: pulse scaling, speeds, switch levels,
 * homing, limits and delays for each axis, plus shared options such as end-point modes,
 * compensation files and ten work points. Most settings sit in a private field behind a
 * SerializeMember property. Its setter stores the value and calls RaisePropertyChanged; a few
 * setters first clamp or normalize the value and notify only on a real change. The two axis-name
 * setters keep the names paired, and IsAxisSwapped and MapToPhysicalAxis read that pairing to
 * exchange axes. Conversion helpers scale between millimetres and pulses. Validate gathers
 * readable problems from ValidateAxis and from checks on points, names and end points.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.XYStage;

[SerializeType]
public class XYStageConfig : BaseObject
{
    /// <summary>
    /// Holds the normalized name, which is the letter X or Y for recognized input. The getter
    /// returns the Tr.T result for those two letters instead, so any code that compares against the
    /// letters must read this field, as Validate and IsAxisSwapped do.
    /// </summary>
    private string _X_AxisName = "X";
    [SerializeMember]
    public string X_AxisName
    {
        get => DisplayAxisName(_X_AxisName);
        // Setting this name also drives Y_AxisName. With Y holding "Y", assigning " x-axis "
        // normalizes to "X" and leaves Y alone. Assigning "y" stores "Y" here and moves Y to "X".
        // A notification is raised for each property that changed. Any other name, such as "Z", is
        // stored trimmed and leaves Y untouched, so both names can end up outside X and Y until
        // Validate reports it.
        set
        {
            string normalized = NormalizeAxisName(value);
            // Comparing normalized values means that re-assigning the same name in another
            // spelling, e.g. "x" when "X" is stored, neither notifies nor touches the partner
            // axis.
            if (_X_AxisName == normalized) return;
            _X_AxisName = normalized;
            // Listeners notified here still see the partner axis's old name, because the partner
            // is reassigned only after this call.
            RaisePropertyChanged(nameof(X_AxisName));
            
            // 自动互换Y轴名称
            string newYAxisName = normalized == "X" ? "Y" : (normalized == "Y" ? "X" : null);
            // Only the letters X and Y have a counterpart. The partner is rewritten only when it
            // differs, so a pair that already matches raises no second notification.
            if (newYAxisName != null && _Y_AxisName != newYAxisName)
            {
                // The partner is written through its field, not its setter, so the swap does not
                // re-enter the other setter and trigger a second exchange.
                _Y_AxisName = newYAxisName;
                RaisePropertyChanged(nameof(Y_AxisName));
            }
        }
    }
    
    private double _X_ProgramOrigin = 0;
    [SerializeMember]
    public double X_ProgramOrigin
    {
        get => _X_ProgramOrigin;
        // Like most plain setters here, this one notifies on every assignment, even an unchanged
        // value. Only the clamped and normalized setters skip equal values.
        set { _X_ProgramOrigin = value; RaisePropertyChanged(nameof(X_ProgramOrigin)); }
    }

    /// <summary>
    /// 脉冲移动1mm所需脉冲数（走步电机输出脉冲x个，机械位移1mm）
    /// </summary>
    private double _X_AxisUnit = 50.0;
    [SerializeMember]
    public double X_AxisUnit
    {
        get => _X_AxisUnit;
        // Values below 0.001, including zero and negatives, are raised to 0.001. A request of -5
        // stores 0.001 and still notifies, and the pulse conversions never divide by zero through
        // this setter.
        set { _X_AxisUnit = Math.Max(0.001, value); RaisePropertyChanged(nameof(X_AxisUnit)); }
    }

    /// <summary>
    /// 编码器移动1mm所需脉冲数（编码器记录脉冲y个，机械位移1mm）
    /// </summary>
    private double _X_EncoderUnit = 250.0;
    [SerializeMember]
    public double X_EncoderUnit
    {
        get => _X_EncoderUnit;
        // Encoder units are floored at 1.0 pulse per millimetre; a request of 0.5 stores 1.0.
        set { _X_EncoderUnit = Math.Max(1.0, value); RaisePropertyChanged(nameof(X_EncoderUnit)); }
    }

    /// <summary>
    /// X轴电机工作速度，mm/s
    /// </summary>
    private double _X_Speed = 100.0;
    [SerializeMember]
    public double X_Speed
    {
        get => _X_Speed;
        set { _X_Speed = value; RaisePropertyChanged(nameof(X_Speed)); }
    }

    private double _X_Backlash = 0.0;
    [SerializeMember]
    public double X_Backlash
    {
        get => _X_Backlash;
        set { _X_Backlash = value; RaisePropertyChanged(nameof(X_Backlash)); }
    }

    private bool _X_InvertMotor = false;
    [SerializeMember]
    public bool X_InvertMotor
    {
        get => _X_InvertMotor;
        set { _X_InvertMotor = value; RaisePropertyChanged(nameof(X_InvertMotor)); }
    }

    private bool _X_InvertJog = false;
    [SerializeMember]
    public bool X_InvertJog
    {
        get => _X_InvertJog;
        set { _X_InvertJog = value; RaisePropertyChanged(nameof(X_InvertJog)); }
    }

    private bool _X_InvertEncoder = false;
    [SerializeMember]
    public bool X_InvertEncoder
    {
        get => _X_InvertEncoder;
        set { _X_InvertEncoder = value; RaisePropertyChanged(nameof(X_InvertEncoder)); }
    }

    /// <summary>
    /// The setter accepts any integer. Only ValidateAxis limits switch levels to 0 or 1, so a
    /// stored 2 is kept until validation reports it. The same holds for the home, index and
    /// position levels below.
    /// </summary>
    private int _X_LimitSwitchLevel = 1;
    [SerializeMember]
    public int X_LimitSwitchLevel
    {
        get => _X_LimitSwitchLevel;
        set { _X_LimitSwitchLevel = value; RaisePropertyChanged(nameof(X_LimitSwitchLevel)); }
    }

    private int _X_HomeSwitchLevel = 1;
    [SerializeMember]
    public int X_HomeSwitchLevel
    {
        get => _X_HomeSwitchLevel;
        set { _X_HomeSwitchLevel = value; RaisePropertyChanged(nameof(X_HomeSwitchLevel)); }
    }

    private int _X_IndexSwitchLevel = 1;
    [SerializeMember]
    public int X_IndexSwitchLevel
    {
        get => _X_IndexSwitchLevel;
        set { _X_IndexSwitchLevel = value; RaisePropertyChanged(nameof(X_IndexSwitchLevel)); }
    }

    private int _X_PositionSwitchLevel = 1;
    [SerializeMember]
    public int X_PositionSwitchLevel
    {
        get => _X_PositionSwitchLevel;
        set { _X_PositionSwitchLevel = value; RaisePropertyChanged(nameof(X_PositionSwitchLevel)); }
    }

    /// <summary>
    /// Validate accepts zero but reports a negative value; the setter stores either.
    /// </summary>
    private double _X_AccelTime = 0.1;
    [SerializeMember]
    public double X_AccelTime
    {
        get => _X_AccelTime;
        set { _X_AccelTime = value; RaisePropertyChanged(nameof(X_AccelTime)); }
    }

    /// <summary>
    /// Must lie between zero and X_Speed for Validate to pass. The defaults of 10 and 100 satisfy
    /// both rules, while the setter itself stores any value.
    /// </summary>
    private double _X_StartSpeed = 10;
    [SerializeMember]
    public double X_StartSpeed
    {
        get => _X_StartSpeed;
        set { _X_StartSpeed = value; RaisePropertyChanged(nameof(X_StartSpeed)); }
    }

    private double _X_PositionTimeout = 30;
    [SerializeMember]
    public double X_PositionTimeout
    {
        get => _X_PositionTimeout;
        set { _X_PositionTimeout = value; RaisePropertyChanged(nameof(X_PositionTimeout)); }
    }

    private double _X_PositionDelay = 0.02;
    /// <summary>
    /// X轴端点延时：电机步进结束后额外等待的时间，单位秒。
    /// </summary>
    [SerializeMember]
    public double X_PositionDelay
    {
        get => _X_PositionDelay;
        set { _X_PositionDelay = value; RaisePropertyChanged(nameof(X_PositionDelay)); }
    }

    private double _X_IndexDelay = 0.4;
    /// <summary>
    /// X轴切点延时：电机步进结束后额外等待的时间，单位秒。
    /// </summary>
    [SerializeMember]
    public double X_IndexDelay
    {
        get => _X_IndexDelay;
        set { _X_IndexDelay = value; RaisePropertyChanged(nameof(X_IndexDelay)); }
    }

    private int _X_ExternalHome = 0;
    [SerializeMember]
    public int X_ExternalHome
    {
        get => _X_ExternalHome;
        set { _X_ExternalHome = value; RaisePropertyChanged(nameof(X_ExternalHome)); }
    }

    private int _X_ExternalJogPositive = 0;
    [SerializeMember]
    public int X_ExternalJogPositive
    {
        get => _X_ExternalJogPositive;
        set { _X_ExternalJogPositive = value; RaisePropertyChanged(nameof(X_ExternalJogPositive)); }
    }

    private int _X_ExternalJogNegative = 0;
    [SerializeMember]
    public int X_ExternalJogNegative
    {
        get => _X_ExternalJogNegative;
        set { _X_ExternalJogNegative = value; RaisePropertyChanged(nameof(X_ExternalJogNegative)); }
    }

    private double _X_HomeSpeed = 50;
    [SerializeMember]
    public double X_HomeSpeed
    {
        get => _X_HomeSpeed;
        set { _X_HomeSpeed = value; RaisePropertyChanged(nameof(X_HomeSpeed)); }
    }

    private double _X_LeaveHomeSpeed = 25;
    [SerializeMember]
    public double X_LeaveHomeSpeed
    {
        get => _X_LeaveHomeSpeed;
        set { _X_LeaveHomeSpeed = value; RaisePropertyChanged(nameof(X_LeaveHomeSpeed)); }
    }

    private bool _X_InvertHome = false;
    [SerializeMember]
    public bool X_InvertHome
    {
        get => _X_InvertHome;
        set { _X_InvertHome = value; RaisePropertyChanged(nameof(X_InvertHome)); }
    }

    private int _X_HomeLimitTouchMode = 0;                  // 0-原点信号遇正压反触发;1-正限位遇负触发。
    [SerializeMember]
    public int X_HomeLimitTouchMode
    {
        get => _X_HomeLimitTouchMode;
        set
        {
            // Any positive input collapses to 1, and zero or negative input to 0: 5 stores 1 and
            // -3 stores 0. The field therefore always holds one of the two modes the comment
            // defines.
            int norm = value > 0 ? 1 : 0;
            if (_X_HomeLimitTouchMode != norm) { _X_HomeLimitTouchMode = norm; RaisePropertyChanged(nameof(X_HomeLimitTouchMode)); }
        }
    }

    private int _X_IndexDirection = 0;                      // 0 - 负方向；1 - 正方向； 2 – 横向搜索
    [SerializeMember]
    public int X_IndexDirection
    {
        get => _X_IndexDirection;
        set
        {
            // Clamps into 0–2: -1 becomes 0 and 7 becomes 2. A notification fires only when the
            // clamped value differs from the stored one.
            int norm = value < 0 ? 0 : (value > 2 ? 2 : value);
            if (_X_IndexDirection != norm) { _X_IndexDirection = norm; RaisePropertyChanged(nameof(X_IndexDirection)); }
        }
    }

    private int _X_LimitStopMode = 0;                       // 0-设备默认；1-自由状态
    [SerializeMember]
    public int X_LimitStopMode
    {
        get => _X_LimitStopMode;
        set
        {
            // Same collapse as the touch mode: any positive value becomes 1, and anything else
            // becomes 0.
            int norm = value > 0 ? 1 : 0;
            if (_X_LimitStopMode != norm) { _X_LimitStopMode = norm; RaisePropertyChanged(nameof(X_LimitStopMode)); }
        }
    }

    private double _X_HomeOffset = 0.0;     // 单位： mm
    [SerializeMember]
    public double X_HomeOffset
    {
        get => _X_HomeOffset;
        set { _X_HomeOffset = value; RaisePropertyChanged(nameof(X_HomeOffset)); }
    }

    /// <summary>
    /// Off by default. When turned on, Validate checks the soft-limit pair, compares travel against
    /// their span and checks each work point's X against them.
    /// </summary>
    private bool _X_UseSoftLimits = false;
    [SerializeMember]
    public bool X_UseSoftLimits
    {
        get => _X_UseSoftLimits;
        set { _X_UseSoftLimits = value; RaisePropertyChanged(nameof(X_UseSoftLimits)); }
    }

    /// <summary>
    /// Validate does not read this pair of limits; its soft-limit checks use X_PositiveSoftLimit
    /// and X_NegativeSoftLimit.
    /// </summary>
    private double _X_PositiveLimit = 200.0;
    [SerializeMember]
    public double X_PositiveLimit
    {
        get => _X_PositiveLimit;
        set { _X_PositiveLimit = value; RaisePropertyChanged(nameof(X_PositiveLimit)); }
    }

    private double _X_NegativeLimit = 0.0;
    [SerializeMember]
    public double X_NegativeLimit
    {
        get => _X_NegativeLimit;
        set { _X_NegativeLimit = value; RaisePropertyChanged(nameof(X_NegativeLimit)); }
    }

    private bool _X_PositionErrorDetection = false;
    [SerializeMember]
    public bool X_PositionErrorDetection
    {
        get => _X_PositionErrorDetection;
        set { _X_PositionErrorDetection = value; RaisePropertyChanged(nameof(X_PositionErrorDetection)); }
    }

    private double _X_PositionErrorTolerance = 0.001;
    [SerializeMember]
    public double X_PositionErrorTolerance
    {
        get => _X_PositionErrorTolerance;
        set { _X_PositionErrorTolerance = value; RaisePropertyChanged(nameof(X_PositionErrorTolerance)); }
    }

    /// <summary>
    /// With soft limits enabled, Validate requires travel to be at least the soft-limit span. The
    /// defaults give a span of 180 - (-180) = 360, which exceeds this 100. Enabling soft limits
    /// without adjusting either value therefore yields a travel-span message.
    /// </summary>
    private double _X_Travel = 100.0;
    [SerializeMember]
    public double X_Travel
    {
        get => _X_Travel;
        set { _X_Travel = value; RaisePropertyChanged(nameof(X_Travel)); }
    }

    private double _X_PositiveSoftLimit = 180.0;
    [SerializeMember]
    public double X_PositiveSoftLimit
    {
        get => _X_PositiveSoftLimit;
        set { _X_PositiveSoftLimit = value; RaisePropertyChanged(nameof(X_PositiveSoftLimit)); }
    }

    /// <summary>
    /// The default pair is symmetric about zero, so the work points' default (0, 0) lies inside it.
    /// </summary>
    private double _X_NegativeSoftLimit = -180.0;
    [SerializeMember]
    public double X_NegativeSoftLimit
    {
        get => _X_NegativeSoftLimit;
        set { _X_NegativeSoftLimit = value; RaisePropertyChanged(nameof(X_NegativeSoftLimit)); }
    }

    // --- Y Axis ---
    private string _Y_AxisName = "Y";
    /// <summary>
    /// Mirrors X_AxisName: the stored value is normalized, and the getter returns the Tr.T result
    /// for X or Y. Setting X or Y here reassigns the X axis name to the other letter.
    /// </summary>
    [SerializeMember]
    public string Y_AxisName
    {
        get => DisplayAxisName(_Y_AxisName);
        set
        {
            string normalized = NormalizeAxisName(value);
            if (_Y_AxisName == normalized) return;
            _Y_AxisName = normalized;
            RaisePropertyChanged(nameof(Y_AxisName));
            
            // 自动互换X轴名称
            string newXAxisName = normalized == "X" ? "Y" : (normalized == "Y" ? "X" : null);
            // With X at "X", assigning "x" here stores "X" and flips X to "Y", which makes
            // IsAxisSwapped true.
            if (newXAxisName != null && _X_AxisName != newXAxisName)
            {
                _X_AxisName = newXAxisName;
                RaisePropertyChanged(nameof(X_AxisName));
            }
        }
    }
    
    private double _Y_ProgramOrigin = 0;
    [SerializeMember]
    public double Y_ProgramOrigin
    {
        get => _Y_ProgramOrigin;
        set { _Y_ProgramOrigin = value; RaisePropertyChanged(nameof(Y_ProgramOrigin)); }
    }

    /// <summary>
    /// 脉冲移动1mm所需脉冲数（走步电机输出脉冲x个，机械位移1mm）
    /// </summary>
    private double _Y_AxisUnit = 50.0;
    [SerializeMember]
    public double Y_AxisUnit
    {
        get => _Y_AxisUnit;
        // Same floor as X_AxisUnit: anything under 0.001 is stored as 0.001.
        set { _Y_AxisUnit = Math.Max(0.001, value); RaisePropertyChanged(nameof(Y_AxisUnit)); }
    }

    /// <summary>
    /// 编码器移动1mm所需脉冲数（编码器记录脉冲y个，机械位移1mm）
    /// </summary>
    private double _Y_EncoderUnit = 250.0;
    [SerializeMember]
    public double Y_EncoderUnit
    {
        get => _Y_EncoderUnit;
        // Floored at 1.0, as for the X encoder.
        set { _Y_EncoderUnit = Math.Max(1.0, value); RaisePropertyChanged(nameof(Y_EncoderUnit)); }
    }

    private double _Y_Speed = 100.0;
    [SerializeMember]
    public double Y_Speed
    {
        get => _Y_Speed;
        set { _Y_Speed = value; RaisePropertyChanged(nameof(Y_Speed)); }
    }

    private double _Y_Backlash = 0.0;
    [SerializeMember]
    public double Y_Backlash
    {
        get => _Y_Backlash;
        set { _Y_Backlash = value; RaisePropertyChanged(nameof(Y_Backlash)); }
    }

    private bool _Y_InvertMotor = false;
    [SerializeMember]
    public bool Y_InvertMotor
    {
        get => _Y_InvertMotor;
        set { _Y_InvertMotor = value; RaisePropertyChanged(nameof(Y_InvertMotor)); }
    }

    private bool _Y_InvertJog = false;
    [SerializeMember]
    public bool Y_InvertJog
    {
        get => _Y_InvertJog;
        set { _Y_InvertJog = value; RaisePropertyChanged(nameof(Y_InvertJog)); }
    }

    private bool _Y_InvertEncoder = false;
    [SerializeMember]
    public bool Y_InvertEncoder
    {
        get => _Y_InvertEncoder;
        set { _Y_InvertEncoder = value; RaisePropertyChanged(nameof(Y_InvertEncoder)); }
    }

    /// <summary>
    /// As on X, the level setters store any integer, and ValidateAxis limits them to 0 or 1.
    /// </summary>
    private int _Y_LimitSwitchLevel = 1;
    [SerializeMember]
    public int Y_LimitSwitchLevel
    {
        get => _Y_LimitSwitchLevel;
        set { _Y_LimitSwitchLevel = value; RaisePropertyChanged(nameof(Y_LimitSwitchLevel)); }
    }

    private int _Y_HomeSwitchLevel = 1;
    [SerializeMember]
    public int Y_HomeSwitchLevel
    {
        get => _Y_HomeSwitchLevel;
        set { _Y_HomeSwitchLevel = value; RaisePropertyChanged(nameof(Y_HomeSwitchLevel)); }
    }

    private int _Y_IndexSwitchLevel = 1;
    [SerializeMember]
    public int Y_IndexSwitchLevel
    {
        get => _Y_IndexSwitchLevel;
        set { _Y_IndexSwitchLevel = value; RaisePropertyChanged(nameof(Y_IndexSwitchLevel)); }
    }

    private int _Y_PositionSwitchLevel = 1;
    [SerializeMember]
    public int Y_PositionSwitchLevel
    {
        get => _Y_PositionSwitchLevel;
        set { _Y_PositionSwitchLevel = value; RaisePropertyChanged(nameof(Y_PositionSwitchLevel)); }
    }

    private double _Y_AccelTime = 0.1;
    [SerializeMember]
    public double Y_AccelTime
    {
        get => _Y_AccelTime;
        set { _Y_AccelTime = value; RaisePropertyChanged(nameof(Y_AccelTime)); }
    }

    /// <summary>
    /// As on X, Validate requires the start speed to be non-negative and no more than Y_Speed plus
    /// 1e-9.
    /// </summary>
    private double _Y_StartSpeed = 10;
    [SerializeMember]
    public double Y_StartSpeed
    {
        get => _Y_StartSpeed;
        set { _Y_StartSpeed = value; RaisePropertyChanged(nameof(Y_StartSpeed)); }
    }

    private double _Y_PositionTimeout = 30;
    [SerializeMember]
    public double Y_PositionTimeout
    {
        get => _Y_PositionTimeout;
        set { _Y_PositionTimeout = value; RaisePropertyChanged(nameof(Y_PositionTimeout)); }
    }

    private double _Y_PositionDelay = 0.02;
    /// <summary>
    /// Y轴端点延时：电机步进结束后额外等待的时间，单位秒。
    /// </summary>
    [SerializeMember]
    public double Y_PositionDelay
    {
        get => _Y_PositionDelay;
        set { _Y_PositionDelay = value; RaisePropertyChanged(nameof(Y_PositionDelay)); }
    }

    private double _Y_IndexDelay = 0.4;
    /// <summary>
    /// Y轴切点延时：电机步进结束后额外等待的时间，单位秒。
    /// </summary>
    [SerializeMember]
    public double Y_IndexDelay
    {
        get => _Y_IndexDelay;
        set { _Y_IndexDelay = value; RaisePropertyChanged(nameof(Y_IndexDelay)); }
    }

    private int _Y_ExternalHome = 0;
    [SerializeMember]
    public int Y_ExternalHome
    {
        get => _Y_ExternalHome;
        set { _Y_ExternalHome = value; RaisePropertyChanged(nameof(Y_ExternalHome)); }
    }

    private int _Y_ExternalJogPositive = 0;
    [SerializeMember]
    public int Y_ExternalJogPositive
    {
        get => _Y_ExternalJogPositive;
        set { _Y_ExternalJogPositive = value; RaisePropertyChanged(nameof(Y_ExternalJogPositive)); }
    }

    private int _Y_ExternalJogNegative = 0;
    [SerializeMember]
    public int Y_ExternalJogNegative
    {
        get => _Y_ExternalJogNegative;
        set { _Y_ExternalJogNegative = value; RaisePropertyChanged(nameof(Y_ExternalJogNegative)); }
    }

    private double _Y_HomeSpeed = 50;
    [SerializeMember]
    public double Y_HomeSpeed
    {
        get => _Y_HomeSpeed;
        set { _Y_HomeSpeed = value; RaisePropertyChanged(nameof(Y_HomeSpeed)); }
    }

    private double _Y_LeaveHomeSpeed = 25;
    [SerializeMember]
    public double Y_LeaveHomeSpeed
    {
        get => _Y_LeaveHomeSpeed;
        set { _Y_LeaveHomeSpeed = value; RaisePropertyChanged(nameof(Y_LeaveHomeSpeed)); }
    }

    private bool _Y_InvertHome = false;
    [SerializeMember]
    public bool Y_InvertHome
    {
        get => _Y_InvertHome;
        set { _Y_InvertHome = value; RaisePropertyChanged(nameof(Y_InvertHome)); }
    }

    private int _Y_HomeLimitTouchMode = 0;                  // 0-原点信号遇正压反触发;1-正限位遇负触发。
    [SerializeMember]
    public int Y_HomeLimitTouchMode
    {
        get => _Y_HomeLimitTouchMode;
        set
        {
            // Positive values collapse to 1 and all others to 0, matching X_HomeLimitTouchMode.
            int norm = value > 0 ? 1 : 0;
            if (_Y_HomeLimitTouchMode != norm) { _Y_HomeLimitTouchMode = norm; RaisePropertyChanged(nameof(Y_HomeLimitTouchMode)); }
        }
    }

    private int _Y_IndexDirection = 0;                      // 0 - 负方向；1 - 正方向；2 - 横向搜索
    [SerializeMember]
    public int Y_IndexDirection
    {
        get => _Y_IndexDirection;
        set
        {
            // Same 0–2 clamp as X_IndexDirection.
            int norm = value < 0 ? 0 : (value > 2 ? 2 : value);
            if (_Y_IndexDirection != norm) { _Y_IndexDirection = norm; RaisePropertyChanged(nameof(Y_IndexDirection)); }
        }
    }

    private int _Y_LimitStopMode = 0;                       // 0-设备默认；1-自由状态
    [SerializeMember]
    public int Y_LimitStopMode
    {
        get => _Y_LimitStopMode;
        set
        {
            // Same collapse to 0 or 1 as X_LimitStopMode.
            int norm = value > 0 ? 1 : 0;
            if (_Y_LimitStopMode != norm) { _Y_LimitStopMode = norm; RaisePropertyChanged(nameof(Y_LimitStopMode)); }
        }
    }

    private double _Y_HomeOffset = 0.0;     // 单位： mm
    [SerializeMember]
    public double Y_HomeOffset
    {
        get => _Y_HomeOffset;
        set { _Y_HomeOffset = value; RaisePropertyChanged(nameof(Y_HomeOffset)); }
    }

    /// <summary>
    /// When enabled, each work point's Y is checked against the Y soft limits with 1e-9 slack.
    /// </summary>
    private bool _Y_UseSoftLimits = false;
    [SerializeMember]
    public bool Y_UseSoftLimits
    {
        get => _Y_UseSoftLimits;
        set { _Y_UseSoftLimits = value; RaisePropertyChanged(nameof(Y_UseSoftLimits)); }
    }

    private double _Y_PositiveLimit = 200.0;
    [SerializeMember]
    public double Y_PositiveLimit
    {
        get => _Y_PositiveLimit;
        set { _Y_PositiveLimit = value; RaisePropertyChanged(nameof(Y_PositiveLimit)); }
    }

    private double _Y_NegativeLimit = 0.0;
    [SerializeMember]
    public double Y_NegativeLimit
    {
        get => _Y_NegativeLimit;
        set { _Y_NegativeLimit = value; RaisePropertyChanged(nameof(Y_NegativeLimit)); }
    }

    private bool _Y_PositionErrorDetection = false;
    [SerializeMember]
    public bool Y_PositionErrorDetection
    {
        get => _Y_PositionErrorDetection;
        set { _Y_PositionErrorDetection = value; RaisePropertyChanged(nameof(Y_PositionErrorDetection)); }
    }

    private double _Y_PositionErrorTolerance = 0.001;
    [SerializeMember]
    public double Y_PositionErrorTolerance
    {
        get => _Y_PositionErrorTolerance;
        set { _Y_PositionErrorTolerance = value; RaisePropertyChanged(nameof(Y_PositionErrorTolerance)); }
    }

    /// <summary>
    /// The same travel-against-span rule applies as on X. The default soft limits give a span of
    /// 360, which is larger than this default of 100.
    /// </summary>
    private double _Y_Travel = 100.0;
    [SerializeMember]
    public double Y_Travel
    {
        get => _Y_Travel;
        set { _Y_Travel = value; RaisePropertyChanged(nameof(Y_Travel)); }
    }

    private double _Y_PositiveSoftLimit = 180.0;
    [SerializeMember]
    public double Y_PositiveSoftLimit
    {
        get => _Y_PositiveSoftLimit;
        set { _Y_PositiveSoftLimit = value; RaisePropertyChanged(nameof(Y_PositiveSoftLimit)); }
    }

    private double _Y_NegativeSoftLimit = -180.0;
    [SerializeMember]
    public double Y_NegativeSoftLimit
    {
        get => _Y_NegativeSoftLimit;
        set { _Y_NegativeSoftLimit = value; RaisePropertyChanged(nameof(Y_NegativeSoftLimit)); }
    }

    /// <summary>
    /// Stored without any range check, and Validate does not read it; the same applies to JogStep.
    /// </summary>
    private double _SpeedPercent = 100.0;
    [SerializeMember]
    public double SpeedPercent
    {
        get => _SpeedPercent;
        set { _SpeedPercent = value; RaisePropertyChanged(nameof(SpeedPercent)); }
    }

    private double _JogStep = 1.0;
    [SerializeMember]
    public double JogStep
    {
        get => _JogStep;
        set { _JogStep = value; RaisePropertyChanged(nameof(JogStep)); }
    }

    // 进入雕刻界面前须先返回原点 
    private bool _ConfirmHomeBeforeEngraving = false;
    [SerializeMember]
    public bool ConfirmHomeBeforeEngraving
    {
        get => _ConfirmHomeBeforeEngraving;
        set { _ConfirmHomeBeforeEngraving = value; RaisePropertyChanged(nameof(ConfirmHomeBeforeEngraving)); }
    }

    // 记忆终止位置 
    private bool _RememberPosition = true;
    [SerializeMember]
    public bool RememberPosition
    {
        get => _RememberPosition;
        set { _RememberPosition = value; RaisePropertyChanged(nameof(RememberPosition)); }
    }

    // 机器初始位置 X  
    private double _InitialPositionX = 0.0;
    [SerializeMember]
    public double InitialPositionX
    {
        get => _InitialPositionX;
        set { _InitialPositionX = value; RaisePropertyChanged(nameof(InitialPositionX)); }
    }

    // 机器初始位置 Y 
    private double _InitialPositionY = 0.0;
    [SerializeMember]
    public double InitialPositionY
    {
        get => _InitialPositionY;
        set { _InitialPositionY = value; RaisePropertyChanged(nameof(InitialPositionY)); }
    }

    // 编码器初始位置 X 
    private double _EncoderInitialPositionX = 0.0;
    [SerializeMember]
    public double EncoderInitialPositionX
    {
        get => _EncoderInitialPositionX;
        set { _EncoderInitialPositionX = value; RaisePropertyChanged(nameof(EncoderInitialPositionX)); }
    }

    // 编码器初始位置 Y  
    private double _EncoderInitialPositionY = 0.0;
    [SerializeMember]
    public double EncoderInitialPositionY
    {
        get => _EncoderInitialPositionY;
        set { _EncoderInitialPositionY = value; RaisePropertyChanged(nameof(EncoderInitialPositionY)); }
    }

    // 坐标系设置
    private CoordinateSystemType _CoordinateSystem = CoordinateSystemType.ProgramCoordinates;
    [SerializeMember]
    public CoordinateSystemType CoordinateSystem
    {
        get => _CoordinateSystem;
        set { _CoordinateSystem = value; RaisePropertyChanged(nameof(CoordinateSystem)); }
    }

    // 修正模式设置
    private CompensationMode _CompensationMode = CompensationMode.None;
    [SerializeMember]
    public CompensationMode CompensationMode
    {
        get => _CompensationMode;
        set { _CompensationMode = value; RaisePropertyChanged(nameof(CompensationMode)); }
    }

    /// <summary>
    /// Empty by default. The setter stores any string, and nothing here or in Validate checks the
    /// path; the same holds for the two per-axis paths below.
    /// </summary>
    private string _CompensationFilePath = "";
    [SerializeMember]
    public string CompensationFilePath
    {
        get => _CompensationFilePath;
        set { _CompensationFilePath = value; RaisePropertyChanged(nameof(CompensationFilePath)); }
    }

    private string _CompensationRtlFilePathX = "";
    [SerializeMember]
    public string CompensationRtlFilePathX
    {
        get => _CompensationRtlFilePathX;
        set { _CompensationRtlFilePathX = value; RaisePropertyChanged(nameof(CompensationRtlFilePathX)); }
    }

    private string _CompensationRtlFilePathY = "";
    [SerializeMember]
    public string CompensationRtlFilePathY
    {
        get => _CompensationRtlFilePathY;
        set { _CompensationRtlFilePathY = value; RaisePropertyChanged(nameof(CompensationRtlFilePathY)); }
    }

    // 雕刻完成所在点模式
    // 0：当前  1：加工初始位置  2：左端中心点  3：左上角   4：上延中心点
    // 5：右上角   6：右端中心点   7：右下角  8：下延中心点  9：左下角  10：中心点
    private int _WorkEndPoint = 0;
    [SerializeMember]
    public int WorkEndPoint
    {
        get => _WorkEndPoint;
        set
        {
            // Clamps into 0–10 so the field stays one of the eleven modes listed above: 12 stores
            // 10 and -1 stores 0. Equal values raise no notification.
            int norm = Math.Max(0, Math.Min(10, value));
            if (_WorkEndPoint != norm)
            {
                _WorkEndPoint = norm;
                RaisePropertyChanged(nameof(WorkEndPoint));
            }
        }
    }

    // 首次回原点停留所在点模式，编码同 WorkEndPoint。
    private int _HomeEndPoint = 0;
    [SerializeMember]
    public int HomeEndPoint
    {
        get => _HomeEndPoint;
        set
        {
            // Uses the same 0–10 clamp as WorkEndPoint.
            int norm = Math.Max(0, Math.Min(10, value));
            if (_HomeEndPoint != norm)
            {
                _HomeEndPoint = norm;
                RaisePropertyChanged(nameof(HomeEndPoint));
            }
        }
    }

    // 指定工作点 P0-P9 (X, Y)
    [SerializeMember] public double P0_X { get; set; } = 0;
    /// <summary>
    /// Unlike the other settings, these work-point coordinates are auto-properties, so assigning
    /// them raises no change notification. GetPPoint reads them by index, and Validate checks them
    /// against the soft limits.
    /// </summary>
    [SerializeMember] public double P0_Y { get; set; } = 0;
    [SerializeMember] public double P1_X { get; set; } = 0;
    [SerializeMember] public double P1_Y { get; set; } = 0;
    [SerializeMember] public double P2_X { get; set; } = 0;
    [SerializeMember] public double P2_Y { get; set; } = 0;
    [SerializeMember] public double P3_X { get; set; } = 0;
    [SerializeMember] public double P3_Y { get; set; } = 0;
    [SerializeMember] public double P4_X { get; set; } = 0;
    [SerializeMember] public double P4_Y { get; set; } = 0;
    [SerializeMember] public double P5_X { get; set; } = 0;
    [SerializeMember] public double P5_Y { get; set; } = 0;
    [SerializeMember] public double P6_X { get; set; } = 0;
    [SerializeMember] public double P6_Y { get; set; } = 0;
    [SerializeMember] public double P7_X { get; set; } = 0;
    [SerializeMember] public double P7_Y { get; set; } = 0;
    [SerializeMember] public double P8_X { get; set; } = 0;
    [SerializeMember] public double P8_Y { get; set; } = 0;
    [SerializeMember] public double P9_X { get; set; } = 0;
    [SerializeMember] public double P9_Y { get; set; } = 0;

    /// <summary>
    /// True only when the two names are exactly exchanged. Any other pair, including one with a
    /// name other than X or Y, counts as unswapped. It reads the fields, not the getters, because
    /// the getters return Tr.T text rather than the letters.
    /// </summary>
    public bool IsAxisSwapped => _X_AxisName == "Y" && _Y_AxisName == "X";

    private static string NormalizeAxisName(string value)
    {
        // Null becomes empty: value?.Trim() yields null and the ?? returns string.Empty.
        // Whitespace-only input trims to an empty string and is returned as that.
        string valStr = value?.Trim();
        if (string.IsNullOrEmpty(valStr)) return valStr ?? string.Empty;
        // Only the first character decides, ignoring case: "x", "X-Axis" and "xyz" all normalize
        // to "X", and "Yaw" gives "Y". Anything else, like "Z1", is kept trimmed but otherwise
        // unchanged.
        if (valStr.StartsWith("X", StringComparison.OrdinalIgnoreCase)) return "X";
        if (valStr.StartsWith("Y", StringComparison.OrdinalIgnoreCase)) return "Y";
        return valStr;
    }

    private static string DisplayAxisName(string value)
    {
        // Only the exact stored letters go through Tr.T. Any other stored name, including an empty
        // one, is returned unchanged.
        if (value == "X") return TELVIBEX.Resources.Localization.Tr.T("XYSet_XAxis");
        if (value == "Y") return TELVIBEX.Resources.Localization.Tr.T("XYSet_YAxis");
        return value;
    }

    public XYAxis MapToPhysicalAxis(XYAxis logicalAxis)
    {
        // When the names are swapped, a request for XYAxis.X maps to XYAxis.Y, and any other value
        // maps to XYAxis.X. Without a swap, the input is returned unchanged.
        if (IsAxisSwapped)
        {
            return logicalAxis == XYAxis.X ? XYAxis.Y : XYAxis.X;
        }
        return logicalAxis;
    }

    public (double X, double Y) GetPPoint(int index)
    {
        // Index 0 to 9 selects the stored pair. Any other index, such as -1 or 10, yields (0, 0)
        // instead of throwing, and callers cannot tell that apart from a point stored at the
        // origin.
        return index switch
        {
            0 => (P0_X, P0_Y),
            1 => (P1_X, P1_Y),
            2 => (P2_X, P2_Y),
            3 => (P3_X, P3_Y),
            4 => (P4_X, P4_Y),
            5 => (P5_X, P5_Y),
            6 => (P6_X, P6_Y),
            7 => (P7_X, P7_Y),
            8 => (P8_X, P8_Y),
            9 => (P9_X, P9_Y),
            _ => (0, 0)
        };
    }

    // Helper methods
    public int X_MmToPulses(double mm) => (int)Math.Round(mm * X_AxisUnit);
    /// <summary>
    /// Both millimetre-to-pulse helpers scale by the axis unit and round with Math.Round's default
    /// round-half-to-even rule before the int cast. With 50 pulses per mm, 2.5 mm gives 125, and
    /// 0.01 mm gives 0.5, which rounds to 0. The product must fit in an int for the cast to give a
    /// meaningful count.
    /// </summary>
    public int Y_MmToPulses(double mm) => (int)Math.Round(mm * Y_AxisUnit);
    
    /// <summary>
    /// Divides pulses by the axis unit, returning 0 when the unit lies within 1e-9 of zero. With 50
    /// pulses per mm, 125 pulses give 2.5 mm and 3 pulses give 0.06 mm.
    /// </summary>
    public double X_PulsesToMm(int pulses) => Math.Abs(X_AxisUnit) < 1e-9 ? 0 : pulses / X_AxisUnit;
    public double Y_PulsesToMm(int pulses) => Math.Abs(Y_AxisUnit) < 1e-9 ? 0 : pulses / Y_AxisUnit;

    /// <summary>
    /// 校验当前配置可用于雕刻/运动（单位、速度、限位、工作点、轴名等）。
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        // Validate does not throw for bad settings. It appends one message per failed rule and
        // returns the list, so an empty result means every check passed. Messages come out in a
        // fixed order: X axis, Y axis, work points, axis names, then end points.
        var issues = new List<string>();
        // The raw fields are passed, so the checks see stored values, with the setter floors and
        // clamps already applied.
        ValidateAxis(issues, "X", _X_AxisUnit, _X_EncoderUnit, _X_Speed, _X_StartSpeed,
                     _X_AccelTime, _X_Travel, _X_UseSoftLimits,
                     _X_PositiveSoftLimit, _X_NegativeSoftLimit,
                     _X_LimitSwitchLevel, _X_HomeSwitchLevel, _X_IndexSwitchLevel,
                     _X_PositionSwitchLevel, _X_LimitStopMode, _X_HomeLimitTouchMode);
        ValidateAxis(issues, "Y", _Y_AxisUnit, _Y_EncoderUnit, _Y_Speed, _Y_StartSpeed,
                     _Y_AccelTime, _Y_Travel, _Y_UseSoftLimits,
                     _Y_PositiveSoftLimit, _Y_NegativeSoftLimit,
                     _Y_LimitSwitchLevel, _Y_HomeSwitchLevel, _Y_IndexSwitchLevel,
                     _Y_PositionSwitchLevel, _Y_LimitStopMode, _Y_HomeLimitTouchMode);

        // All ten work points are checked on each axis whose soft limits are enabled, and each
        // axis is checked independently. The 1e-9 slack lets a point on a limit pass. With limits
        // of ±180, a point at 180.0000000005 passes, while one at 180.01 is reported with its
        // index, its coordinate and both limits.
        for (int idx = 0; idx < 10; ++idx)
        {
            var (px, py) = GetPPoint(idx);
            if (_X_UseSoftLimits &&
                (px < _X_NegativeSoftLimit - 1e-9 || px > _X_PositiveSoftLimit + 1e-9))
            {
                issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_PointXOutOfSoftLimits"), idx, px, _X_NegativeSoftLimit, _X_PositiveSoftLimit));
            }
            if (_Y_UseSoftLimits &&
                (py < _Y_NegativeSoftLimit - 1e-9 || py > _Y_PositiveSoftLimit + 1e-9))
            {
                issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_PointYOutOfSoftLimits"), idx, py, _Y_NegativeSoftLimit, _Y_PositiveSoftLimit));
            }
        }

        // Only names other than X and Y reach this message, and for those the getter returns the
        // stored text unchanged. The message therefore shows what was saved, e.g. an empty string
        // after a null assignment.
        if (_X_AxisName != "X" && _X_AxisName != "Y")
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_FirstAxisNameInvalid"), X_AxisName));
        }
        if (_Y_AxisName != "X" && _Y_AxisName != "Y")
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_SecondAxisNameInvalid"), Y_AxisName));
        }
        // Flags equal names, e.g. both set to "Z" or both emptied; the setters' swap leaves such a
        // pair untouched.
        if (_X_AxisName == _Y_AxisName)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_AxisNamesMustDiffer"), X_AxisName));
        }
        // Reports the stored end-point number when it lies outside 0–10; the work end point below
        // is checked the same way.
        if (_HomeEndPoint < 0 || _HomeEndPoint > 10)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_HomeEndPointRange"), _HomeEndPoint));
        }
        if (_WorkEndPoint < 0 || _WorkEndPoint > 10)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_WorkEndPointRange"), _WorkEndPoint));
        }

        return issues;
    }

    /// <summary>
    /// Applies one axis's rules and appends one message per failure, tagged with the axis name,
    /// touching nothing but the list. One value can produce several messages: a speed of 0 with a
    /// start speed of 10 reports both a non-positive speed and a start speed above speed.
    /// </summary>
    private static void ValidateAxis(List<string> issues, string name,
        double axisUnit, double encoderUnit,
        double speed, double startSpeed, double accelTime, double travel,
        bool useSoftLimits, double posSoftLimit, double negSoftLimit,
        int limitLvl, int homeLvl, int indexLvl, int posLvl, int limitStopMode, int homeLimitTouchMode)
    {
        if (axisUnit <= 0)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_AxisUnitPositive"), name));
        }
        if (encoderUnit <= 0)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_EncoderUnitPositive"), name));
        }
        if (speed <= 0)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_SpeedPositive"), name));
        }
        if (startSpeed < 0)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_StartSpeedNonNegative"), name));
        }
        // A start speed equal to the speed passes because of the 1e-9 slack. A start speed of 100
        // against a speed of 100 passes, while 100.001 against 100 is reported with both numbers.
        if (startSpeed > speed + 1e-9)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_StartSpeedNotExceedSpeed"), name, startSpeed, speed));
        }
        if (accelTime < 0)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_AccelTimeNonNegative"), name));
        }
        if (travel <= 0)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_TravelPositive"), name));
        }
        if (useSoftLimits)
        {
            // Equal limits are rejected too, since the lower limit must sit more than 1e-9 below
            // the upper one. Limits of -180 and 180 pass; limits of 50 and 50 fail.
            if (negSoftLimit >= posSoftLimit - 1e-9)
            {
                issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_NegSoftLimitLessThanPos"), name, negSoftLimit, posSoftLimit));
            }
            // 行程长度不应小于软限位跨度。
            double span = posSoftLimit - negSoftLimit;
            // Skipped when travel is not positive, because the earlier rule has already reported
            // that value. Example: travel 100 with limits -180 and 180 gives a span of 360. Since
            // 100 + 1e-9 < 360, the message is added with 100 and 360.
            if (travel > 0 && travel + 1e-9 < span)
            {
                issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_TravelLessThanLimitSpan"), name, travel, span));
            }
        }
        // These level and mode rules accept only 0 or 1. The two mode setters already collapse
        // input to 0 or 1, but the four level setters store any integer, so a level of 2 or -1 is
        // reported here.
        if (limitLvl != 0 && limitLvl != 1)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_LimitLevel01"), name));
        }
        if (homeLvl != 0 && homeLvl != 1)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_HomeLevel01"), name));
        }
        if (indexLvl != 0 && indexLvl != 1)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_IndexLevel01"), name));
        }
        if (posLvl != 0 && posLvl != 1)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_PositionLevel01"), name));
        }
        if (limitStopMode != 0 && limitStopMode != 1)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_LimitStopMode01"), name));
        }
        if (homeLimitTouchMode != 0 && homeLimitTouchMode != 1)
        {
            issues.Add(string.Format(TELVIBEX.Resources.Localization.Tr.T("CfgXY_HomeLimitTouchMode01"), name));
        }
    }
}
