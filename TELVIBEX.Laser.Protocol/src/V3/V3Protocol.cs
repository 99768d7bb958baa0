using System.Buffers.Binary;
using TELVIBEX.Core.Laser.Usb;
using static TELVIBEX.Core.Laser.Usb.ILaserProtocol;

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// V3 wire codec. Every EP2 command is one 12-byte frame: SOF 0x03, the command byte, then ten
/// payload bytes (zero unless a command fills them), multi-byte fields little-endian. EP4 answers
/// are 12-byte frames too: status reports start with 0x5A, responses with 0x04 and a response
/// code (0x02 register read, 0x80 point ACK, 0x81 batch ACK).
/// The SOF values, the point/extension, session and crypto command codes and the response codes
/// are the ones the transport and the executors check. Inferred, as no file shows them: the byte
/// order, the field slots of the point, register and status frames and of both ACKs, the register
/// write/read codes 0x01/0x02 (0x02 is also the transport's challenge command), pause/resume
/// 0x22/0x23, GPIO set/release 0x30/0x31 with the red pointer on GPIO 4 and stop on GPIO 5, and
/// the bit layouts of the fiber, AUX and MOPA command words.
/// </summary>
internal sealed class V3Protocol : ILaserProtocol
{
    public const int FrameSize = 12;
    private const byte ControlSof = 0x03;
    private const byte ResponseSof = 0x04;
    private const byte StatusSof = 0x5A;

    private const byte CmdRegWrite = 0x01;
    private const byte CmdRegRead = 0x02;
    private const byte CmdPoint = 0x10;
    private const byte CmdExtA = 0x11;
    private const byte CmdExtB = 0x12;
    private const byte CmdSessionStart = 0x20;
    private const byte CmdSessionEnd = 0x21;
    private const byte CmdPause = 0x22;
    private const byte CmdResume = 0x23;
    private const byte CmdAbort = 0x24;
    private const byte CmdGpioSet = 0x30;
    private const byte CmdGpioRelease = 0x31;
    private const byte CmdCryptoTime = 0xF0;
    private const byte CmdCryptoRandA = 0xF1;
    private const byte CmdCryptoRandB = 0xF2;
    private const byte CmdCryptoVerify = 0xF3;
    private const byte CmdCryptoAck = 0xF4;

    private const byte RespRegRead = 0x02;
    private const byte RespPointAck = 0x80;
    private const byte RespBatchAck = 0x81;

    /// <summary>GPIO outputs driven by the fixed-purpose encoders.</summary>
    private const byte RedPointerGpio = 4;
    private const byte StopGpio = 5;

    /// <summary>
    /// True (the default) sends each point as one POINT frame (12 bytes); false is the
    /// compatibility layout, a POINT/EXT_A/EXT_B triple (36 bytes).
    /// </summary>
    public static bool PointOnlyMode { get; set; } = true;

    public static int BytesPerPoint => BytesPerPointFor(PointOnlyMode);

    public static int BytesPerPointFor(bool pointOnlyMode) => pointOnlyMode ? FrameSize : 3 * FrameSize;

    /// <summary>The board ring keeps one POINT frame, three 32-bit words, per point.</summary>
    public const int WordsPerPoint = FrameSize / 4;

    /// <summary>14 points per EP2 batch: 168 bytes POINT-only, 504 bytes in triples.</summary>
    public const int MaximumPointsPerBatch = 14;

    /// <summary>Laser type codes as written to the board (register 20).</summary>
    public enum LaserType : byte
    {
        Fiber = 0,
        Mopa = 3,
    }

    private static byte[] Control(byte command)
    {
        var frame = new byte[FrameSize];
        frame[0] = ControlSof;
        frame[1] = command;
        return frame;
    }

    private static byte[] Control64(byte command, ulong value)
    {
        var frame = Control(command);
        BinaryPrimitives.WriteUInt64LittleEndian(frame.AsSpan(2, 8), value);
        return frame;
    }

    private static byte[] Ext(byte command, ushort d1, ushort d2, ushort d3, ushort d4)
    {
        var frame = Control(command);
        WriteExt(frame, command, d1, d2, d3, d4);
        return frame;
    }

    private static void WriteExt(Span<byte> frame, byte command, ushort d1, ushort d2, ushort d3, ushort d4)
    {
        frame.Slice(0, FrameSize).Clear();
        frame[0] = ControlSof;
        frame[1] = command;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.Slice(2), d1);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.Slice(4), d2);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.Slice(6), d3);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.Slice(8), d4);
    }

    /// <summary>
    /// POINT frame: [2] flags (bit0 laser on), [3] sequence, [4..5] X, [6..7] Y, [8..9] hold
    /// cycles, [10] power, [11] zero.
    /// </summary>
    private static void WritePointFrame(Span<byte> frame, ushort x, ushort y, ushort holdCycles, bool laserEn, byte power, byte seq)
    {
        frame.Slice(0, FrameSize).Clear();
        frame[0] = ControlSof;
        frame[1] = CmdPoint;
        frame[2] = laserEn ? (byte)0x01 : (byte)0x00;
        frame[3] = seq;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.Slice(4), x);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.Slice(6), y);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.Slice(8), holdCycles);
        frame[10] = power;
    }

    /// <summary>
    /// Writes one point at the start of destination in the current layout (BytesPerPoint bytes):
    /// the POINT frame, followed in compatibility mode by empty EXT_A and EXT_B frames.
    /// </summary>
    public static void EncodePointInto(Span<byte> destination, in V3Point p, byte seq) =>
        EncodePointInto(destination, in p, seq, PointOnlyMode);

    private static void EncodePointInto(Span<byte> destination, in V3Point p, byte seq, bool pointOnlyMode)
    {
        WritePointFrame(destination, p.X, p.Y, p.HoldCycles, p.LaserEn, p.Power, seq);
        if (pointOnlyMode) return;
        WriteExt(destination.Slice(FrameSize), CmdExtA, 0, 0, 0, 0);
        WriteExt(destination.Slice(2 * FrameSize), CmdExtB, 0, 0, 0, 0);
    }

    /// <summary>
    /// Re-stamps the sequence byte of every POINT frame in an encoded batch, counting on from seq
    /// (wrapping at 256); seq ends one past the last stamped value.
    /// </summary>
    public static void RewritePointSequences(byte[] bytes, int bytesPerPoint, ref byte seq)
    {
        for (int offset = 0; offset + FrameSize <= bytes.Length; offset += bytesPerPoint)
        {
            bytes[offset + 3] = seq;
            seq = unchecked((byte)(seq + 1));
        }
    }

    /// <summary>
    /// Extends the 32-bit completed total of a batch ACK to a running 64-bit count. The first
    /// total is taken as it is; later totals advance by their forward distance from the previous
    /// raw value (so wrap-around counts on). A total behind the previous one is rejected and leaves
    /// the references unchanged.
    /// </summary>
    public static bool TryExtendBatchCompleted(ref bool initialized, ref uint previousRaw, ref long completed, uint rawTotal)
    {
        if (!initialized)
        {
            initialized = true;
            previousRaw = rawTotal;
            completed = rawTotal;
            return true;
        }
        int delta = unchecked((int)(rawTotal - previousRaw));
        if (delta < 0) return false;
        previousRaw = rawTotal;
        completed += delta;
        return true;
    }

    public byte[] EncodePoint(ushort x, ushort y, ushort holdCycles, bool laserEn, byte power, byte seq)
    {
        var frame = new byte[FrameSize];
        WritePointFrame(frame, x, y, holdCycles, laserEn, power, seq);
        return frame;
    }

    /// <summary>EXT_A/EXT_B: four 16-bit words at [2..9].</summary>
    public byte[] EncodeExtA(ushort extData1 = 0, ushort extData2 = 0, ushort extData3 = 0, ushort extData4 = 0) =>
        Ext(CmdExtA, extData1, extData2, extData3, extData4);

    public byte[] EncodeExtB(ushort extData1 = 0, ushort extData2 = 0, ushort extData3 = 0, ushort extData4 = 0) =>
        Ext(CmdExtB, extData1, extData2, extData3, extData4);

    public byte[] EncodeSessionStart() => Control(CmdSessionStart);
    public byte[] EncodeSessionEnd() => Control(CmdSessionEnd);
    public byte[] EncodePause() => Control(CmdPause);
    public byte[] EncodeResume() => Control(CmdResume);
    public byte[] EncodeAbort() => Control(CmdAbort);

    /// <summary>REG_WRITE: [2] register, [4..7] value.</summary>
    public byte[] EncodeRegWrite(byte regAddr, uint value)
    {
        var frame = Control(CmdRegWrite);
        frame[2] = regAddr;
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), value);
        return frame;
    }

    /// <summary>REG_READ: [2] register; the board answers 0x04 0x02.</summary>
    public byte[] EncodeRegRead(byte regAddr)
    {
        var frame = Control(CmdRegRead);
        frame[2] = regAddr;
        return frame;
    }

    /// <summary>GPIO_SET / GPIO_RELEASE: [2] output index.</summary>
    public byte[] EncodeGpioSet(byte gpioIdx)
    {
        var frame = Control(CmdGpioSet);
        frame[2] = gpioIdx;
        return frame;
    }

    public byte[] EncodeGpioRelease(byte gpioIdx)
    {
        var frame = Control(CmdGpioRelease);
        frame[2] = gpioIdx;
        return frame;
    }

    /// <summary>The red pointer is GPIO output 4: set to switch it on, released to switch it off.</summary>
    public byte[] EncodeRedPointer(bool enabled) =>
        enabled ? EncodeGpioSet(RedPointerGpio) : EncodeGpioRelease(RedPointerGpio);

    /// <summary>
    /// The STOP line is GPIO output 5, held set for a normal run and released while the
    /// emergency stop is active.
    /// </summary>
    public byte[] EncodeStop(bool emergencyStopActive) =>
        emergencyStopActive ? EncodeGpioRelease(StopGpio) : EncodeGpioSet(StopGpio);

    /// <summary>Crypto handshake frames; the 64-bit values go at [2..9].</summary>
    public byte[] EncodeCryptoTime(ulong timestamp) => Control64(CmdCryptoTime, timestamp);
    public byte[] EncodeCryptoRandA(ulong randHigh64) => Control64(CmdCryptoRandA, randHigh64);
    public byte[] EncodeCryptoRandB(ulong randLow64) => Control64(CmdCryptoRandB, randLow64);
    public byte[] EncodeCryptoVerify() => Control(CmdCryptoVerify);
    public byte[] EncodeCryptoAck() => Control(CmdCryptoAck);

    public byte[] EncodeBatchPoints(List<V3Point> points) => EncodeBatchPoints(points, PointOnlyMode);

    /// <summary>All points back to back in the given layout, each with its own Seq.</summary>
    public byte[] EncodeBatchPoints(List<V3Point> points, bool pointOnlyMode)
    {
        int bpp = BytesPerPointFor(pointOnlyMode);
        var bytes = new byte[points.Count * bpp];
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            EncodePointInto(bytes.AsSpan(i * bpp), in p, p.Seq, pointOnlyMode);
        }
        return bytes;
    }

    public Ep4FrameType IdentifyEp4FrameType(byte[] data)
    {
        RequireFrame(data);
        return data[0] switch
        {
            StatusSof => Ep4FrameType.Status,
            ResponseSof => Ep4FrameType.Response,
            _ => throw new ArgumentException($"Unknown V3 EP4 frame 0x{data[0]:X2}.", nameof(data)),
        };
    }

    /// <summary>
    /// Status report: [1] frame sequence, [2] session status, [3] alarm flags, [4..5] FIFO fill,
    /// [6..7] X, [8..9] Y, [10] laser type, [11] GPIO inputs.
    /// </summary>
    public V3Status DecodeStatus(byte[] data)
    {
        RequireFrame(data, StatusSof);
        return new V3Status
        {
            FrameSeq = data[1],
            SessionStatus = data[2],
            AlarmFlags = data[3],
            FifoFill = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4)),
            CurrentX = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6)),
            CurrentY = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8)),
            LaserType = data[10],
            GpioIn = data[11],
            RawGpioIn = data[11],
        };
    }

    /// <summary>
    /// Point ACK (0x04 0x80): [2] status, [3] sequence echo, then the point as sent: [4..5] X,
    /// [6..7] Y, [8..9] hold, [10] power, [11] laser on (bit0).
    /// </summary>
    public V3PointAck DecodePointAck(byte[] data)
    {
        RequireResponse(data, RespPointAck);
        return new V3PointAck
        {
            Status = data[2],
            SeqEcho = data[3],
            XEcho = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4)),
            YEcho = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6)),
            HoldEcho = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8)),
            PowerEcho = data[10],
            LaserEnEcho = (data[11] & 0x01) != 0,
        };
    }

    /// <summary>Batch ACK (0x04 0x81): [2] status, [3] batch sequence, [4..7] total completed, [8..11] elapsed ms.</summary>
    public V3BatchAck DecodeBatchAck(byte[] data)
    {
        RequireResponse(data, RespBatchAck);
        return new V3BatchAck
        {
            Status = data[2],
            BatchSeq = data[3],
            TotalCompleted = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)),
            ElapsedMilliseconds = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8)),
        };
    }

    /// <summary>Register read response (0x04 0x02): [2] register, [4..7] value. Any other frame gives false.</summary>
    public bool DecodeRegReadResponse(byte[] data, out byte regAddr, out uint value)
    {
        regAddr = 0;
        value = 0;
        if (data == null || data.Length < FrameSize || data[0] != ResponseSof || data[1] != RespRegRead)
            return false;
        regAddr = data[2];
        value = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4));
        return true;
    }

    private static void RequireFrame(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length < FrameSize)
            throw new ArgumentException($"A V3 frame is {FrameSize} bytes; got {data.Length}.", nameof(data));
    }

    private static void RequireFrame(byte[] data, byte sof)
    {
        RequireFrame(data);
        if (data[0] != sof)
            throw new ArgumentException($"Expected V3 frame 0x{sof:X2}, got 0x{data[0]:X2}.", nameof(data));
    }

    private static void RequireResponse(byte[] data, byte code)
    {
        RequireFrame(data, ResponseSof);
        if (data[1] != code)
            throw new ArgumentException($"Expected V3 response 0x{code:X2}, got 0x{data[1]:X2}.", nameof(data));
    }

    // ─── MOPA / fiber registers ─────────────────────────────────────────

    /// <summary>Fiber profile (register 25): model id in bits 0..7, variant in 8..15, mode flags in bits 16..18.</summary>
    public static uint BuildFiberProfile(byte modelId, byte variant, bool useSolidState, bool pulsedFiberMopa, bool pulsedFiberDual) =>
        modelId
        | (uint)variant << 8
        | (useSolidState ? 1u << 16 : 0u)
        | (pulsedFiberMopa ? 1u << 17 : 0u)
        | (pulsedFiberDual ? 1u << 18 : 0u);

    /// <summary>AUX timing (register 27): half period in cycles in bits 0..15, pre guard (µs) in 16..23, post guard in 24..31.</summary>
    public static uint BuildFiberAuxTiming(ushort halfCycles, byte preGuardUs, byte postGuardUs) =>
        halfCycles | (uint)preGuardUs << 16 | (uint)postGuardUs << 24;

    /// <summary>AUX control (register 28): bit 0 starts a transfer of bitCount bits (bits 8..15).</summary>
    public static uint BuildFiberAuxStart(byte bitCount) => 1u | (uint)bitCount << 8;

    /// <summary>IPG MOPA answers carry 0xA5 in bits 16..23; a pulse answer carries the width below it.</summary>
    private const uint IpgMopaResponseMarker = 0xA50000u;
    private const uint MopaPulseWriteCommand = 0x01u;
    private const uint MopaPulseReadCommand = 0x02u;

    /// <summary>AUX word: command in bits 16..23, value in bits 0..15.</summary>
    public static uint BuildMopaPulseCommand(ushort pulseParameter) => MopaPulseWriteCommand << 16 | pulseParameter;

    public static uint BuildMopaReadCommand() => MopaPulseReadCommand << 16;

    public static bool IsIpgMopaWriteResponse(uint value) => (value & MopaHardwareConfiguration.V2CommandMask) == IpgMopaResponseMarker;

    public static bool IsIpgMopaPulseResponse(uint value, ushort expectedPulseParameter) =>
        (value & MopaHardwareConfiguration.V2CommandMask) == (IpgMopaResponseMarker | expectedPulseParameter);

    /// <summary>This codec always speaks V3, so MOPA and rotary are available; nothing to reject.</summary>
    public void RequireV3ForMopa() { }

    public void RequireV3ForRotary() { }
}
