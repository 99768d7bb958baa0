/*
 * Adapts the extension-axis hardware interface to a non-simulated IMotionCard. Every override
 * forwards its arguments unchanged to the card method of the same name and returns the card's
 * result. Moves, homing, position, limit and home-switch reads, and speed setup therefore all come
 * straight from the card, with no state kept here beyond the card reference.
 */
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Core.ExtensionAxis
{
    /// <summary>
    /// Extension-axis command adapter that forwards to a real (non-simulated) motion card.
    /// </summary>
    public class TELVIBEXExtensionAxisHardwareAdapter : ExtensionAxisHardwareAdapterBase
    {
        private readonly IMotionCard _motionCard;

        public TELVIBEXExtensionAxisHardwareAdapter(IMotionCard motionCard)
        {
            // The card is stored without a null check; TryCreate is the path that screens out
            // null.
            _motionCard = motionCard;
        }

        /// <summary>
        /// Returns null for a missing card or one that reports itself as simulated, so this adapter
        /// is only built around a card that reports itself as real.
        /// </summary>
        public static TELVIBEXExtensionAxisHardwareAdapter? TryCreate(IMotionCard? motionCard)
            => motionCard == null || motionCard.IsSimulated ? null : new TELVIBEXExtensionAxisHardwareAdapter(motionCard);

        public override Task MoveExtensionAxisAsync(int axisIndex, int pulses, CancellationToken ct = default)
            => _motionCard.MoveExtensionAxisAsync(axisIndex, pulses, ct);

        public override Task MoveExtensionAxisAbsoluteAsync(int axisIndex, int pulses, CancellationToken ct = default)
            => _motionCard.MoveExtensionAxisAbsoluteAsync(axisIndex, pulses, ct);

        /// <summary>
        /// accurateZero is passed through as is; its effect is decided by the card.
        /// </summary>
        public override Task HomeExtensionAxisAsync(int axisIndex, bool accurateZero, CancellationToken ct = default)
            => _motionCard.HomeExtensionAxisAsync(axisIndex, accurateZero, ct);

        /// <summary>
        /// Returns the card's pulse count for the axis as it is, with no unit conversion or
        /// direction handling.
        /// </summary>
        public override int GetExtensionAxisPosition(int axisIndex)
            => _motionCard.GetExtensionAxisPosition(axisIndex);

        public override void ResetExtensionAxisPosition(int axisIndex)
            => _motionCard.ResetExtensionAxisPosition(axisIndex);

        public override bool IsExtensionAxisMoving(int axisIndex)
            => _motionCard.IsExtensionAxisMoving(axisIndex);

        public override bool IsExtensionAxisHomeActive(int axisIndex)
            => _motionCard.IsExtensionAxisHomeActive(axisIndex);

        public override bool IsExtensionAxisPositiveLimitActive(int axisIndex)
            => _motionCard.IsExtensionAxisPositiveLimitActive(axisIndex);

        public override bool IsExtensionAxisNegativeLimitActive(int axisIndex)
            => _motionCard.IsExtensionAxisNegativeLimitActive(axisIndex);

        /// <summary>
        /// No unit conversion happens here; the values go to the card exactly as given.
        /// </summary>
        public override void SetExtensionAxisSpeed(int axisIndex, double startSpeed, double maxSpeed, double accelTime)
            => _motionCard.SetExtensionAxisSpeed(axisIndex, startSpeed, maxSpeed, accelTime);
    }
}
