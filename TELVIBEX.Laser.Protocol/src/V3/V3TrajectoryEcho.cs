/*
 * Holds a read-back description of a trajectory in init-only properties. The top object carries
 * field size, bytes per point and a calibration flag, and owns a list of segments. Each segment
 * has its points, group end indices and an optional rotary move after it. No class here has logic
 * apart from IsZeroMove.
 */
namespace TELVIBEX.Laser.Protocol.V3
{
    public sealed class V3TrajectoryEcho
    {
        public double FieldSizeMm { get; init; }

        public int BytesPerPoint { get; init; }

        public bool CalibrationActive { get; init; }

        public IReadOnlyList<V3TrajectoryEchoSegment> Segments { get; init; } = new List<V3TrajectoryEchoSegment>();
    }

    public sealed class V3TrajectoryEchoSegment
    {
        /// <summary>
        /// Label and GroupEndIndices default to null despite their non-nullable types, so whoever
        /// creates a segment must set them in the initializer.
        /// </summary>
        public string Label { get; init; } = null!;

        public IReadOnlyList<V3TrajectoryEchoPoint> Points { get; init; } = new List<V3TrajectoryEchoPoint>();

        public int[] GroupEndIndices { get; init; } = null!;

        public double MoveAfterDegrees { get; init; }

        public V3RotaryMoveEcho? MoveAfterEcho { get; init; }

        public long PointPacketBytes { get; init; }

        public double TotalHoldMilliseconds { get; init; }
    }

    public sealed class V3TrajectoryEchoPoint
    {
        public ushort RawX { get; init; }

        public ushort RawY { get; init; }

        public ushort HoldCycles { get; init; }

        public bool LaserEn { get; init; }

        public byte Power { get; init; }

        public byte Seq { get; init; }

        public double XMm { get; init; }

        public double YMm { get; init; }

        public double BoardXMm { get; init; }

        public double BoardYMm { get; init; }
    }

    public sealed class V3RotaryMoveEcho
    {
        public double LogicalDeltaDegrees { get; init; }

        public double PhysicalDeltaDegrees { get; init; }

        public double QuantizedLogicalDeltaDegrees { get; init; }

        public double PulsesPerRevolution { get; init; }

        public long StartPositionPulses { get; init; }

        public long EndPositionPulses { get; init; }

        public uint Pulses { get; init; }

        public bool DirectionBit { get; init; }

        public bool InvertDirection { get; init; }

        public uint MoveRegisterValue { get; init; }

        /// <summary>
        /// True exactly when Pulses is zero, whatever the degree values are.
        /// </summary>
        public bool IsZeroMove => Pulses == 0;
    }
}
