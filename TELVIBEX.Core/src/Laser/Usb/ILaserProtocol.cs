/*
 * Defines the contract for encoding host commands and decoding device replies on the laser USB
 * link. It also holds the timing constants, the static conversions into device units and the
 * packed status records the device reports. Times count in cycles of 48 per microsecond, positions
 * in 16-bit DAC codes centred at 32768, and power as a byte from 0 to 255. Implementations build
 * the byte frames, and the static helpers compute the values those frames carry.
 */
using System;
using System.Collections.Generic;

namespace TELVIBEX.Core.Laser.Usb
{
    internal interface ILaserProtocol
    {
        /// <summary>
        /// At 48 cycles per microsecond: the hold limit 65535 is about 1.365 ms, move 480 is 10 µs,
        /// settle and laser open/close 4800 are 100 µs, and corner 240 is 5 µs.
        /// </summary>
        public const ushort MaxHoldCycles = 65535;
        public const ushort MoveTimeCycles = 480;
        public const ushort SettleTimeCycles = 4800;
        public const ushort CornerDelayCycles = 240;
        public const ushort LaserOpenDelayCycles = 4800;
        public const ushort LaserCloseDelayCycles = 4800;

        byte[] EncodePoint(ushort x, ushort y, ushort holdCycles, bool laserEn, byte power, byte seq);
        byte[] EncodeExtA(ushort extData1 = 0, ushort extData2 = 0, ushort extData3 = 0, ushort extData4 = 0);
        byte[] EncodeExtB(ushort extData1 = 0, ushort extData2 = 0, ushort extData3 = 0, ushort extData4 = 0);
        byte[] EncodeSessionStart();
        byte[] EncodeSessionEnd();
        byte[] EncodePause();
        byte[] EncodeResume();
        byte[] EncodeAbort();
        byte[] EncodeRegWrite(byte regAddr, uint value);
        byte[] EncodeRegRead(byte regAddr);
        byte[] EncodeGpioSet(byte gpioIdx);
        byte[] EncodeGpioRelease(byte gpioIdx);
        byte[] EncodeCryptoTime(ulong timestamp);
        byte[] EncodeCryptoRandA(ulong randHigh64);
        byte[] EncodeCryptoRandB(ulong randLow64);
        byte[] EncodeCryptoVerify();
        byte[] EncodeCryptoAck();
        Ep4FrameType IdentifyEp4FrameType(byte[] data);
        V3Status DecodeStatus(byte[] data);
        V3PointAck DecodePointAck(byte[] data);
        V3BatchAck DecodeBatchAck(byte[] data);
        bool DecodeRegReadResponse(byte[] data, out byte regAddr, out uint value);
        byte[] EncodeBatchPoints(List<V3Point> points);

        /// <summary>
        /// Casting truncates fractions: 1.03 µs gives 49.44, stored as 49 cycles.
        /// </summary>
        public static uint UsToCycles(double us)
            => (uint)(us * 48.0);

        public static uint MsToCycles(double ms)
            => (uint)(ms * 48_000.0);

        public static uint SecondsToCycles(double s)
            => (uint)(s * 48_000_000.0);

        /// <summary>
        /// Offsets from a 32768 centre, rounds half away from zero, then clamps. With a 110 mm
        /// field, 55 mm gives 65535.5 → 65536 → 65535, and −55 mm gives 0.5 → 1.
        /// </summary>
        public static ushort MmToDac(double mm, double fieldMm = 110.0)
        {
            int dac = (int)Math.Round(32768.0 + mm * 65535.0 / fieldMm, MidpointRounding.AwayFromZero);
            return (ushort)Math.Max(0, Math.Min(65535, dac));
        }

        /// <summary>
        /// Clamps to 0–100% and truncates, so 50% gives 127.5 → 127 and 100% gives 255.
        /// </summary>
        public static byte PowerPctToDac(double pct)
            => (byte)(Math.Max(0.0, Math.Min(100.0, pct)) * 255.0 / 100.0);

        /// <summary>
        /// Cycles per pulse period at 48 MHz, truncated: 20 kHz gives 2400.
        /// </summary>
        public static uint FreqToPeriod(double freqHz)
            => (uint)(48_000_000.0 / freqHz);

        public struct V3Point
        {
            public ushort X;
            public ushort Y;
            public ushort HoldCycles;
            public bool LaserEn;
            public byte Power;
            public byte Seq;

            /// <summary>
            /// Jump moves with the laser off and power 0. Mark turns the laser on at the given
            /// power.
            /// </summary>
            public static V3Point Jump(ushort x, ushort y, ushort holdCycles, byte seq = 0)
                => new V3Point { X = x, Y = y, HoldCycles = holdCycles, LaserEn = false, Power = 0, Seq = seq };

            public static V3Point Mark(ushort x, ushort y, ushort holdCycles, byte power, byte seq = 0)
                => new V3Point { X = x, Y = y, HoldCycles = holdCycles, LaserEn = true, Power = power, Seq = seq };
        }

        public struct V3Status
        {
            public byte FrameSeq;
            public byte SessionStatus;
            public byte AlarmFlags;
            public ushort FifoFill;
            public ushort CurrentX;
            public ushort CurrentY;
            public byte LaserType;
            public byte GpioIn;
            public byte RawGpioIn;

            /// <summary>
            /// GPIO readings count only when the reserved alarm bits 4–7 are clear and LaserType is
            /// at most 4.
            /// </summary>
            public bool GpioInputValid => (AlarmFlags & 0xF0) == 0 && LaserType <= 4;
            public bool SessionActive => (SessionStatus & 0x01) != 0;
            public bool MarkingActive => (SessionStatus & 0x02) != 0;
            public bool Paused => (SessionStatus & 0x04) != 0;
            public bool Authenticated => (SessionStatus & 0x08) != 0;
            /// <summary>
            /// Bits 0–3 of SessionStatus are flags, and the upper nibble is a diagnostic value.
            /// </summary>
            public byte RingDiagnostic => (byte)(SessionStatus >> 4);
            public bool FifoUnderflow => (AlarmFlags & 0x01) != 0;
            public bool WatchdogExpire => (AlarmFlags & 0x02) != 0;
            public bool AuthError => (AlarmFlags & 0x04) != 0;
            public bool IoAbort => (AlarmFlags & 0x08) != 0;
            public bool AlarmReservedBitsValid => (AlarmFlags & 0xF0) == 0;
        }

        public struct V3PointAck
        {
            public byte Status;
            public byte SeqEcho;
            public ushort XEcho;
            public ushort YEcho;
            public bool LaserEnEcho;
            public byte PowerEcho;
            public ushort HoldEcho;

            public bool Done => (Status & 0x01) != 0;
            public bool FifoUnderflowRecovered => (Status & 0x02) != 0;
            public bool WatchdogWarn => (Status & 0x04) != 0;
            public bool Ep4Overflow => (Status & 0x80) != 0;
        }

        public struct V3BatchAck
        {
            public byte Status;
            public byte BatchSeq;
            public uint TotalCompleted;
            public uint ElapsedMilliseconds;

            public bool Valid => (Status & 0x01) != 0;
            public bool Final => (Status & 0x02) != 0;
            public bool WatchdogWarn => (Status & 0x04) != 0;
            public bool Coalesced => (Status & 0x80) != 0;
            /// <summary>
            /// Mask 0x78 selects bits 3–6, which lie between the WatchdogWarn bit and the Coalesced
            /// bit.
            /// </summary>
            public byte ReservedBits => (byte)(Status & 0x78);
        }

        /// <summary>
        /// The two frame kinds IdentifyEp4FrameType can report.
        /// </summary>
        public enum Ep4FrameType : byte
        {
            Status = 0x5A,
            Response = 0x04,
        }
    }
}
