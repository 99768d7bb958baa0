namespace TELVIBEX.Laser.Protocol.V3;

internal sealed partial class V3SessionExecutor
{
    /// <summary>
    /// One read of the FPGA's pipeline counters (registers 0x5B, 0x5C, 0x55, 0x61). The counters
    /// are 16 bits wide and wrap, so deltas are taken modulo 2^16.
    /// </summary>
    internal struct PipelineCensus
    {
        /// <summary>Points the executor has run.</summary>
        public ushort Moved;
        /// <summary>POINT_ACK frames pushed to the host.</summary>
        public ushort Ack;
        /// <summary>Frame resynchronisations (9 bits).</summary>
        public ushort HdrReject;
        /// <summary>Points waiting in the ring.</summary>
        public ushort FifoFill;
        /// <summary>Stalls on an empty ring.</summary>
        public ushort StarveCnt;
        /// <summary>48 MHz cycles spent stalled; saturates at 0xFFFF.</summary>
        public ushort StarveCyc;
    }

    /// <summary>
    /// A focus-axis operation queued for the executor thread: TryBegin claims it once, then
    /// Execute runs it there.
    /// </summary>
    private interface IFocusAxisCommand
    {
        bool TryBegin();
        void Execute(V3SessionExecutor executor, CancellationToken ct);
    }
}
