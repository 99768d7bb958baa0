/*
 * Keeps up to four axes in memory, indexed 0 to 3, for adapters derived from it. Moves and homing
 * only change the stored pulse count and return an already completed task, without waiting or
 * using the cancellation token. Queries read the same arrays, so a position written by one member
 * is what the others report. Each member is virtual so a derived class can replace it.
 */
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.ExtensionAxis;

public abstract class ExtensionAxisHardwareAdapterBase : IExtensionAxisHardwareAdapter
{
    /// <summary>
    /// Each array has four slots, one per axis index; the range checks in every indexed member keep
    /// to this size.
    /// </summary>
    protected readonly int[] _positions = new int[4];
    /// <summary>
    /// No member of this class sets these flags, so unless a derived class writes them they stay
    /// false.
    /// </summary>
    protected readonly bool[] _moving = new bool[4];
    protected readonly double[] _startSpeeds = new double[4];
    protected readonly double[] _maxSpeeds = new double[4];
    protected readonly double[] _accelTimes = new double[4];

    /// <summary>
    /// Relative move: adds the pulse count to the stored position.
    /// </summary>
    public virtual Task MoveExtensionAxisAsync(int axisIndex, int pulses, CancellationToken ct = default)
    {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));
        _positions[axisIndex] += pulses;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Absolute move: replaces the stored position with the given pulse count.
    /// </summary>
    public virtual Task MoveExtensionAxisAbsoluteAsync(int axisIndex, int pulses, CancellationToken ct = default)
    {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));
        _positions[axisIndex] = pulses;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ignores accurateZero; homing just sets the position to 0.
    /// </summary>
    public virtual Task HomeExtensionAxisAsync(int axisIndex, bool accurateZero, CancellationToken ct = default)
    {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));
        _positions[axisIndex] = 0;
        return Task.CompletedTask;
    }

    public virtual int GetExtensionAxisPosition(int axisIndex)
    {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));
        return _positions[axisIndex];
    }

    public virtual void ResetExtensionAxisPosition(int axisIndex)
    {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));
        _positions[axisIndex] = 0;
    }

    public virtual bool IsExtensionAxisMoving(int axisIndex)
    {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));
        return _moving[axisIndex];
    }

    public virtual bool IsExtensionAxisHomeActive(int axisIndex)
    {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));
        // Counts as home within 99 pulses either side of 0. For example, 99 or -99 is home, while
        // 100 is not.
        return Math.Abs(_positions[axisIndex]) < 100;
    }

    /// <summary>
    /// The limit queries do no index check and always report inactive.
    /// </summary>
    public virtual bool IsExtensionAxisPositiveLimitActive(int axisIndex)
    {
        return false;
    }

    public virtual bool IsExtensionAxisNegativeLimitActive(int axisIndex)
    {
        return false;
    }

    /// <summary>
    /// The base stores these values but none of its own members reads them.
    /// </summary>
    public virtual void SetExtensionAxisSpeed(int axisIndex, double startSpeed, double maxSpeed, double accelTime)
    {
        if (axisIndex < 0 || axisIndex > 3)
            throw new ArgumentException(Tr.T("Ext_Error_AxisIndexRange"));
        _startSpeeds[axisIndex] = startSpeed;
        _maxSpeeds[axisIndex] = maxSpeed;
        _accelTimes[axisIndex] = accelTime;
    }
}
