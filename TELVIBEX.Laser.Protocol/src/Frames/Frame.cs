using System;
using System.Buffers.Binary;

namespace TELVIBEX.Laser.Protocol.Frames;

/// <summary>
/// A 12-byte TELVIBEX protocol frame (big-endian).
/// Layout: [CN:u8][CL:u8][A:u16BE][B:u16BE][C:u16BE][D:u16BE][E:u16BE]
/// </summary>
public readonly struct Frame
{
    public readonly byte Category;    // frame[0]
    public readonly byte Command;     // frame[1]
    public readonly ushort A;         // param slot 1
    public readonly ushort B;         // param slot 2
    public readonly ushort C;         // param slot 3
    public readonly ushort D;         // param slot 4
    public readonly ushort E;         // param slot 5

    /// <summary>
    /// Omitted slots default to zero, so every frame is still a full 12 bytes.
    /// </summary>
    public Frame(byte category, byte command, ushort a = 0, ushort b = 0, ushort c = 0, ushort d = 0, ushort e = 0)
    {
        Category = category;
        Command = command;
        A = a;
        B = b;
        C = c;
        D = d;
        E = e;
    }

    /// <summary>Serialize this frame into a 12-byte span (big-endian).</summary>
    public void WriteTo(Span<byte> dest)
    {
        // Only the first 12 bytes are written. FrameStream relies on this to write each frame at
        // its own offset in one shared buffer.
        if (dest.Length < 12)
            throw new ArgumentException("Destination span must be at least 12 bytes.");

        dest[0] = Category;
        dest[1] = Command;
        // Slots are big-endian: A = 0x1234 puts 0x12 in byte 2 and 0x34 in byte 3.
        BinaryPrimitives.WriteUInt16BigEndian(dest[2..], A);
        BinaryPrimitives.WriteUInt16BigEndian(dest[4..], B);
        BinaryPrimitives.WriteUInt16BigEndian(dest[6..], C);
        BinaryPrimitives.WriteUInt16BigEndian(dest[8..], D);
        BinaryPrimitives.WriteUInt16BigEndian(dest[10..], E);
    }

    /// <summary>Serialize to a new byte array.</summary>
    public byte[] ToBytes()
    {
        var result = new byte[12];
        WriteTo(result);
        return result;
    }

    /// <summary>Parse a frame from a byte span.</summary>
    public static Frame FromBytes(ReadOnlySpan<byte> data)
    {
        // Bytes past the first 12 are ignored.
        if (data.Length < 12)
            throw new ArgumentException("Data must be at least 12 bytes.");

        return new Frame(
            data[0],
            data[1],
            BinaryPrimitives.ReadUInt16BigEndian(data[2..]),
            BinaryPrimitives.ReadUInt16BigEndian(data[4..]),
            BinaryPrimitives.ReadUInt16BigEndian(data[6..]),
            BinaryPrimitives.ReadUInt16BigEndian(data[8..]),
            BinaryPrimitives.ReadUInt16BigEndian(data[10..])
        );
    }

    /// <summary>Category 0x0C (12) — Crypto/Auth frame.</summary>
    public const byte SofCrypto = 0x0C;

    /// <summary>Category 0x2F (47) — Peripheral/Laser parameter frame.</summary>
    public const byte SofPeripheral = 0x2F;

    /// <summary>Category 0x02 — Downstream/Session frame.</summary>
    public const byte SofDown = 0x02;

    /// <summary>Category 0x01 — Control frame.</summary>
    public const byte SofCtrl = 0x01;

    /// <summary>Category 0x00 — Realtime frame.</summary>
    public const byte SofRealtime = 0x00;
}
