using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Core.ExtensionAxis
{
    /// <summary>
    /// Extension-axis motion in pulses for axis indices 0 to 3: the part of a motion card the
    /// extension-axis controllers drive.
    /// </summary>
    public interface IExtensionAxisHardwareAdapter
    {
        Task MoveExtensionAxisAsync(int axisIndex, int pulses, CancellationToken ct = default);
        Task MoveExtensionAxisAbsoluteAsync(int axisIndex, int pulses, CancellationToken ct = default);
        Task HomeExtensionAxisAsync(int axisIndex, bool accurateZero, CancellationToken ct = default);
        int GetExtensionAxisPosition(int axisIndex);
        void ResetExtensionAxisPosition(int axisIndex);
        bool IsExtensionAxisMoving(int axisIndex);
        bool IsExtensionAxisHomeActive(int axisIndex);
        bool IsExtensionAxisPositiveLimitActive(int axisIndex);
        bool IsExtensionAxisNegativeLimitActive(int axisIndex);
        void SetExtensionAxisSpeed(int axisIndex, double startSpeed, double maxSpeed, double accelTime);
    }

    /// <summary>
    /// A rotary axis driven by angle: the V3 FPGA driver and the CC3D driver. Positions are
    /// accumulated absolute pulses.
    /// </summary>
    public interface IRotaryAxisDriver
    {
        long PositionPulses { get; }

        /// <summary>
        /// Whether the driver is used even when the axis is not configured as rotary; a driver
        /// that only exists for a rotary configuration says so. Defaults to false.
        /// </summary>
        bool RequiresRotaryConfiguration => false;

        void ResetPosition();

        /// <summary>Marks the position unknown after a failed or cancelled move; a driver that always knows it ignores this.</summary>
        void InvalidatePosition() { }

        /// <summary>Records a rotation done outside the driver so the accumulated angle stays right.</summary>
        void CommitExternalRotation(double angleDeg);

        Task RotateByAsync(double angleDeg, CancellationToken ct = default);
        Task<bool> HomeAsync(CancellationToken ct = default);
        Task<bool> ReadInputAsync(int bit, CancellationToken ct = default);
        void Abort();
    }

    /// <summary>
    /// The register channel of the V3 rotary axis: speed half-period, move, status and inputs.
    /// </summary>
    public interface IRotaryAxisTransport
    {
        bool IsConnected { get; }
        bool EnsureReady();
        bool SetSpeed(uint halfPeriod);
        bool Move(bool dir, uint pulses);
        bool ReadStatus(out bool busy, out uint remainingPulses);
        bool ReadInput(int bit);
        void Abort();
    }
}
