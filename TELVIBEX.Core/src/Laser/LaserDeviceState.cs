using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// Process-wide context describing the active laser system: its broad
/// technology type and the user-entered fiber-source model string.
/// <para/>
/// Default on process start: <see cref="LaserPhysicalType.Fiber"/>.
/// </summary>
public static class LaserDeviceState
{
    /// <summary>
    /// Global fallback used when no object snapshot is supplied.
    /// </summary>
    private static LaserPhysicalType _type = LaserPhysicalType.Fiber;

    /// <summary>
    /// Whether the user has explicitly enabled Q-pulse width and Q-pulse delay
    /// for the current fiber process. Default false.
    /// </summary>
    private static bool _qPulseEditable;

    /// <summary>
    /// Broad laser technology. Setting a different value raises <see cref="Changed"/>.
    /// </summary>
    public static LaserPhysicalType CurrentType
    {
        get => _type;
        set
        {
            // Only a real change raises Changed, so writing the same value again does not make
            // subscribed panels refresh.
            if (_type == value)
                return;
            _type = value;
            // Handlers run synchronously inside the setter. The null check lets the setter work
            // when nothing has subscribed.
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Toggles whether the user wants to explicitly write Q-pulse width / Q-pulse
    /// delay. Setting a different value raises <see cref="Changed"/>.
    /// </summary>
    public static bool QPulseEditable
    {
        get => _qPulseEditable;
        set
        {
            if (_qPulseEditable == value)
                return;
            _qPulseEditable = value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// PRR timing setting for CC3D fiber systems. Default is (false, 1).
    /// <para/>
    /// Owned by LaserDeviceState; laser-marking panels subscribe to
    /// <see cref="Changed"/> to refresh their UI when the value changes.
    /// </summary>
    public static (bool IsNative, double Scalar) Cc3dFiberPrrTiming
    {
        get => _cc3dFiberPrrTiming;
        set
        {
            // Tuple equality compares both IsNative and Scalar, so changing either one alone
            // raises Changed.
            if (_cc3dFiberPrrTiming.Equals(value))
                return;
            _cc3dFiberPrrTiming = value;
            Changed?.Invoke();
        }
    }

    private static (bool IsNative, double Scalar) _cc3dFiberPrrTiming = new(false, 1);

    /// <summary>
    /// Raised when any of the laser device state properties changes, so the UI can
    /// refresh its parameter panels.
    /// </summary>
    public static event Action? Changed;

    private static string _fiberModel = "";
    /// <summary>
    /// User-entered fiber-source model designation. Empty means "no model selected".
    /// </summary>
    public static string CurrentFiberModel
    {
        get => _fiberModel;
        set
        {
            // Never store null: an empty string means "no model selected".
            if (value == null) value = "";
            // Null is mapped to empty before the comparison, so writing null over an empty model
            // counts as no change.
            if (_fiberModel == value) return;
            _fiberModel = value;
            Changed?.Invoke();
        }
    }

    private static string _boardModel = "";
    /// <summary>
    /// Communication-board model designation. Null is stored as an empty string.
    /// </summary>
    public static string BoardModel
    {
        get => _boardModel;
        set
        {
            // Same null-to-empty rule as CurrentFiberModel, applied before the equality check.
            if (value == null) value = "";
            if (_boardModel == value) return;
            _boardModel = value;
            Changed?.Invoke();
        }
    }

    private static string _boardSn = "";
    /// <summary>
    /// Communication-board serial number. Null is stored as an empty string.
    /// </summary>
    public static string BoardSn
    {
        get => _boardSn;
        set
        {
            if (value == null) value = "";
            if (_boardSn == value) return;
            _boardSn = value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// -1 is only the starting value. Writes accept any int, with no range enforced.
    /// </summary>
    private static int _boardModelCode = -1;
    /// <summary>
    /// Communication-board model code; -1 by default.
    /// </summary>
    public static int BoardModelCode
    {
        get => _boardModelCode;
        set
        {
            if (_boardModelCode == value) return;
            _boardModelCode = value;
            Changed?.Invoke();
        }
    }
}
