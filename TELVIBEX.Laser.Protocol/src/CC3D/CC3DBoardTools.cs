/*
 * Builds request frames and checks replies for board maintenance commands: the real-time clock,
 * offline task control and status, PDM channel dividers and analog calibration nodes. Each builder
 * checks its arguments, packs a big-endian payload and passes it to CC3DFrameCodec.EncodeRequest
 * through Frame. Each parser sends the raw reply through Payload, which decodes it against the
 * same opcode and rejects trailing bytes or a wrong payload length. Errors the board reports
 * become CC3DBoardToolException, and malformed replies throw InvalidDataException. No state is
 * shared, so a caller pairs each request with the parser for the same opcode.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;

namespace TELVIBEX.Laser.Protocol.CC3D;

readonly record struct CC3DPdmSettings(ushort Channel, ushort Divider, uint ClockHz)
{
    /// <summary>
    /// Clock divided by divider in floating point, e.g. ClockHz 1000000 with Divider 250 gives
    /// 4000; ParsePdm never builds a zero divider.
    /// </summary>
    public double UpdatesPerSecond => ClockHz / (double)Divider;
}

sealed class CC3DBoardToolException(string message, byte[] response) : InvalidOperationException(message)
{
    /// <summary>
    /// The array is cloned so that later changes to the caller's buffer cannot alter the recorded
    /// reply.
    /// </summary>
    public byte[] RawResponse { get; } = (byte[])response.Clone();
    public override string ToString() => $"{base.ToString()} Response={Convert.ToHexString(RawResponse)}";
}

static class CC3DBoardToolsProtocol
{
    public static byte[] ReadRtc() => Frame(0x91, new byte[2]);

    public static byte[] SetRtc(DateTimeOffset instant)
    {
        // Tens go in the high nibble and units in the low nibble, so 59 becomes 0x59; this holds
        // only for 0..99.
        static byte Bcd(int n) => (byte)((n / 10 << 4) | (n % 10));
        var time = instant.UtcDateTime;
        // Only the last two year digits are sent, so years outside 2000..2099 cannot be encoded.
        if (time.Year is < 2000 or > 2099)
            throw new ArgumentOutOfRangeException(nameof(instant));
        // Payload order is a leading 0xFF, then second, minute, hour, day, weekday, month and
        // two-digit year; Sunday (0) is sent as 7, so weekdays run 1..7.
        return Frame(0xFC,
        [
            0xFF, Bcd(time.Second), Bcd(time.Minute), Bcd(time.Hour),
            Bcd(time.Day), Bcd(time.DayOfWeek == 0 ? 7 : (int)time.DayOfWeek),
            Bcd(time.Month), Bcd(time.Year - 2000),
        ]);
    }

    public static DateTimeOffset ParseRtc(byte[] response)
    {
        // The reply is a four-byte big-endian Unix seconds count, not the BCD fields SetRtc
        // writes, so the result always has offset zero.
        var value = BinaryPrimitives.ReadUInt32BigEndian(Payload(0x91, response, 4));
        if (value == uint.MaxValue)
            throw new CC3DBoardToolException("板卡时钟无效，请检查电池或重新校时。", response);
        var instant = DateTimeOffset.FromUnixTimeSeconds(value);
        if (instant.Year is < 2000 or > 2099)
            throw new InvalidDataException("RTC returned a date outside its documented range.");
        return instant;
    }

    public static void ParseSetRtc(byte[] response)
    {
        // An empty payload means success. A single byte is an error code, which is mapped to a
        // message and thrown.
        var result = Payload(0xFC, response);
        if (result.Length == 0)
            return;
        if (result.Length != 1)
            throw new InvalidDataException("Invalid RTC result length.");
        var text = result[0] switch
        {
            1 => "板卡拒绝校时：日期参数无效。",
            2 => "板卡时钟未应答。",
            3 => "板卡时钟通信超时。",
            4 => "板卡时钟电压低，请检查电池。",
            5 => "板卡时钟通信格式错误。",
            _ => "板卡返回未知校时错误。",
        };
        throw new CC3DBoardToolException(text, response);
    }

    public static byte[] Offline(CC3DOfflineAction action, uint value = 0)
    {
        // IsDefined rejects integers cast to the enum that name no member.
        if (!Enum.IsDefined(action)) throw new ArgumentOutOfRangeException(nameof(action));
        var hasValue = action is CC3DOfflineAction.SelectSlot or CC3DOfflineAction.ProgramFile;
        if (action is CC3DOfflineAction.SelectSlot && value > 15) throw new ArgumentOutOfRangeException(nameof(value));
        if (!hasValue && value != 0) throw new ArgumentException("This offline action has no value.", nameof(value));
        // The payload is the action byte, followed by the big-endian value when there is one;
        // SelectSlot 3 gives [action, 00, 00, 00, 03].
        var payload = new byte[hasValue ? 5 : 1];
        payload[0] = (byte)action;
        if (hasValue) BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(1), value);
        return Frame(0xED, payload);
    }

    public static void ParseOfflineResult(byte[] response)
    {
        var result = Payload(0xED, response, 1)[0];
        if (result == 0) return;
        var text = result switch
        {
            1 => "板卡拒绝脱机操作：所选任务或参数无效。",
            2 => "板卡拒绝脱机操作：认证失败。",
            3 => "板卡正在执行任务，请等待结束或停止。",
            4 => "板卡保存脱机数据失败。",
            255 => "当前固件不支持这项脱机操作。",
            _ => "板卡返回未知脱机错误。",
        };
        throw new CC3DBoardToolException(text, response);
    }

    public static CC3DOfflineProgress ParseOfflineProgress(byte[] response)
    {
        // Nine bytes: a state byte, then two big-endian uint32 values at offsets 1 and 5
        // (value[^4..] is bytes 5..8).
        var value = OfflinePayload(response, 9);
        var state = State(value[0]);
        return new(state, BinaryPrimitives.ReadUInt32BigEndian(value[1..]), BinaryPrimitives.ReadUInt32BigEndian(value[^4..]));
    }

    public static CC3DOfflineSelection ParseOfflineSelection(byte[] response)
    {
        var value = OfflinePayload(response, 8);
        // Byte 0 must be 1. Bytes 1 and 3 must be 0..15. Byte 2 must be 0..15 or 0xFF, and 0xFF
        // becomes null. Bytes 6 and 7 must be zero.
        if (value[0] != 1 || value[1] > 15 || value[3] > 15 || (value[2] != 0xFF && value[2] > 15) || (value[6] != 0) || (value[7] != 0))
            throw new InvalidDataException("Invalid CC3D offline selection response.");
        return new(value[1], value[2] == 0xFF ? null : value[2], value[3], State(value[4]), value[5]);
    }

    private static ReadOnlySpan<byte> OfflinePayload(byte[] response, int count)
    {
        var payload = Payload(0xED, response);
        // A one-byte payload is a result code: a nonzero code throws its board message, and a zero
        // code falls to the length check below.
        if (payload.Length == 1) ParseOfflineResult(response);
        if (payload.Length != count) throw new InvalidDataException("Offline response has no requested state.");
        return payload;
    }

    private static CC3DOfflineState State(byte value)
    {
        // Only states 0..5 are accepted.
        if (value > 5) throw new InvalidDataException("Unknown CC3D offline state.");
        return (CC3DOfflineState)value;
    }

    public static byte[] ReadPdm(ushort channel) => Pdm(channel, null);

    public static byte[] SetPdm(ushort channel, ushort divider)
    {
        if (divider == 0) throw new ArgumentOutOfRangeException(nameof(divider));
        return Pdm(channel, divider);
    }

    private static byte[] Pdm(ushort channel, ushort? divider)
    {
        Channel(channel);
        // A read is "PDM1" plus the channel (6 bytes); a set appends the divider (8 bytes).
        var payload = new byte[divider is null ? 6 : 8];
        "PDM1"u8.CopyTo(payload);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(4), channel);
        if (divider is ushort value)
            BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(6), value);
        return Frame(0xAE, payload);
    }

    public static CC3DPdmSettings ParsePdm(byte[] response, ushort expectedChannel)
    {
        // The reply is 12 bytes: signature, channel, divider and a 32-bit clock, all big-endian.
        var value = Payload(0xAE, response, 12);
        if (!value[..4].SequenceEqual("PDM1"u8)) throw new InvalidDataException("PDM signature mismatch.");
        var channel = BinaryPrimitives.ReadUInt16BigEndian(value[4..]);
        var divider = BinaryPrimitives.ReadUInt16BigEndian(value[6..]);
        var clock = BinaryPrimitives.ReadUInt32BigEndian(value[8..]);
        // A channel outside 1..3 in the reply throws ArgumentOutOfRangeException, not
        // InvalidDataException.
        Channel(channel);
        if (channel != expectedChannel || divider == 0 || clock == 0)
            throw new InvalidDataException("Invalid PDM settings reply.");
        return new(channel, divider, clock);
    }

    public static byte[] SetAnalogCalibrationNode(short table, short index, int value)
    {
        // One exception, named after value, covers all three ranges.
        if (table is < 0 or > 2 || index is < 0 or > 10 || value is < 0 or > 1023)
            throw new ArgumentOutOfRangeException(nameof(value), "DA calibration is table 0..2, node 0..10, raw 0..1023.");
        var payload = new CC3DPayloadWriter().I16(table).I16(index).I32(value).ToArray();
        return Frame(0xFE, payload);
    }

    private static void Channel(ushort channel)
    {
        if (channel is < 1 or > 3) throw new ArgumentOutOfRangeException(nameof(channel));
    }

    internal static byte[] Frame(byte opcode, ReadOnlySpan<byte> payload) =>
        CC3DFrameCodec.EncodeRequest(opcode, payload);

    internal static ReadOnlySpan<byte> Payload(byte opcode, byte[] response, int? expectedLength = null)
    {
        ArgumentNullException.ThrowIfNull(response);
        var payload = CC3DFrameCodec.DecodeStandardResponse((CC3DOpcode)opcode, response, response.Length).Span;
        // Byte 1 holds the declared frame length. The reply passes if its length equals that
        // value, or if the value is odd and exactly one byte longer: declared 7 with length 8
        // passes, declared 8 with length 9 fails.
        var declared = response[1];
        if (response.Length != declared &&
            (declared % 2 != 1 || response.Length != declared + 1))
            throw new InvalidDataException("Unexpected trailing bytes in CC3D response.");
        if (expectedLength is not null && payload.Length != expectedLength)
            throw new InvalidDataException("Unexpected CC3D response payload length.");
        return payload;
    }
}
