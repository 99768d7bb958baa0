/*
 * Defines the contract a mechanical Z driver implements and a process-wide slot that holds the
 * active driver. Several interface members have default bodies: the config-taking overloads fall
 * back to their config-free counterparts, jog falls back to a relative move, and the
 * confirmed-position moves and the confirmed home throw NotSupportedException unless a driver
 * overrides them. The host reads and writes the slot with volatile semantics, so callers on any
 * thread see the latest registration.
 */
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Interaction.Panels.Relief
{
    /// <summary>
    /// Seam for a hardware mechanical-Z driver.
    /// </summary>
    public interface IReliefMechanicalStageRuntime
    {
        /// <summary>
        /// Defaults to 0 for drivers that keep no motion revision; the confirmed-position overloads
        /// below take such a revision as an expected value.
        /// </summary>
        long MotionRevision => 0;
        /// <summary>
        /// Default ignores config and returns the shared PositionMm.
        /// </summary>
        double? GetPositionMm(ExtensionAxisConfig config)
            => PositionMm;
        void ConfigurationChanged(ExtensionAxisConfig config) { }
        bool IsConnected { get; }
        double? PositionMm { get; }
        bool ReadInputBit(ExtensionAxisConfig config, int bit)
            => ReadInputBit(bit);
        Task<double> ReadPositionMmAsync(ExtensionAxisConfig config, CancellationToken ct);
        bool ReadInputBit(int bit);
        Task MoveByMmAsync(ExtensionAxisConfig config, double deltaMm, CancellationToken ct);
        Task MoveToMmAsync(ExtensionAxisConfig config, double targetMm, CancellationToken ct);
        Task JogByMmAsync(ExtensionAxisConfig config, double deltaMm, CancellationToken ct)
            => MoveByMmAsync(config, deltaMm, ct);
        /// <summary>
        /// Default throws, so a caller learns that this driver cannot check the expected position
        /// before it moves.
        /// </summary>
        Task MoveFromConfirmedPositionMmAsync(
            ExtensionAxisConfig config, double expectedPositionMm,
            double deltaMm, CancellationToken ct)
            => throw new System.NotSupportedException(
                "The mechanical Z runtime cannot verify a surface-focus move.");
        Task<bool> HomeAsync(ExtensionAxisConfig config, CancellationToken ct);
        /// <summary>
        /// Record the current physical position as the new zero reference.
        /// </summary>
        void ResetOrigin();
        Task StopAsync();
        Task MoveFromConfirmedPositionMmAsync(
            ExtensionAxisConfig config, double expectedPositionMm,
            double deltaMm, long expectedMotionRevision,
            CancellationToken ct)
            => throw new System.NotSupportedException(
                "The mechanical Z runtime cannot verify the recorded motion revision.");

        Task<double> HomeFromConfirmedPositionMmAsync(
            ExtensionAxisConfig config, double expectedPositionMm,
            long expectedMotionRevision, CancellationToken ct)
            => throw new System.NotSupportedException(
                "The mechanical Z runtime cannot bind Home to the confirmed counter and connection revision.");
    }

    /// <summary>
    /// Host registration seam: the component that brings the hardware adapter up
    /// installs it here and clears it again when it goes away.
    /// </summary>
    public static class ReliefMechanicalStageHost
    {
        private static IReliefMechanicalStageRuntime? _current;
        public static IReliefMechanicalStageRuntime? Current
        {
            get => Volatile.Read(ref _current);
            set => Volatile.Write(ref _current, value);
        }
        /// <summary>
        /// Compare-and-swap: clears the slot only when it still holds this same instance, so a
        /// driver that another component installed in the meantime is not removed.
        /// </summary>
        public static void ClearIfCurrent(IReliefMechanicalStageRuntime? value)
            => Interlocked.CompareExchange(ref _current, null, value);
    }
}
