/*
 * Describes which input and output bits each controller board exposes, their names, and which
 * outputs are active-low. ForBoardCode picks one of the static maps from a model code, using
 * BoardModelInfo to classify the series, and Current applies it to
 * LaserDeviceState.BoardModelCode. Callers check access with AllowsInput and AllowsOutput, convert
 * levels with ProtocolHighForPhysical, and label bits with the name lookups. No member changes a
 * map after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TELVIBEX.Core.Laser
{
    /// <summary>
    /// Physical I/O map keyed by the controller model code.  CC3D exposes
    /// sixteen input and output lines.
    /// </summary>
    public sealed class BoardIoMap
    {
        /// <summary>
        /// ForBoardCode tests this code before any catalog lookup.
        /// </summary>
        public const int Cc3dModelCode = 0x0C03;
        private readonly HashSet<int> _InvertedOutputBits;

        public string Series { get; }
        public IReadOnlyList<Port> Inputs { get; }
        public IReadOnlyList<Port> Outputs { get; }
        public int RemarkBit { get; }

        private BoardIoMap(
            string series,
            IReadOnlyList<Port> inputs,
            IReadOnlyList<Port> outputs,
            int remarkBit,
            IReadOnlyCollection<int>? invertedOutputBits = null)
        {
            Series = series;
            Inputs = inputs;
            Outputs = outputs;
            RemarkBit = remarkBit;
            // The set is a new copy, so later edits to the caller's collection have no effect;
            // null means no output is inverted.
            _InvertedOutputBits = invertedOutputBits == null ? [] : [.. invertedOutputBits];
        }

        /// <summary>XD-CS has three inputs and a single 1/0 output.</summary>
        public static readonly BoardIoMap Cs = new(
            "CS",
            [new Port("IN0", 0), new Port("RMK", 1), new Port("IN1", 2)],
            [new Port("OUT0", 0)],
            remarkBit: 1,
            invertedOutputBits: [0]);

        /// <summary>CC-D board: IN0-IN2/RMK and OUT0/1/3/4.</summary>
        public static readonly BoardIoMap Cc = new(
            "CC",
            [new Port("IN0", 0), new Port("IN1", 1), new Port("IN2", 2), new Port("RMK", 3)],
            [new Port("OUT0", 0), new Port("OUT1", 1), new Port("OUT3", 6), new Port("OUT4", 7)],
            remarkBit: 3);

        public static readonly BoardIoMap LegacySafe = new(
            "LEGACY",
            [new Port("IN0", 0), new Port("IN1", 1), new Port("IN2", 2), new Port("RMK", 3)],
            [new Port("OUT0", 0), new Port("OUT1", 1)],
            remarkBit: 3);

        public static readonly BoardIoMap Standard = new(
            "STD",
            [new Port("IN0", 0), new Port("IN1", 1), new Port("IN2", 2), new Port("RMK", 3)],
            [new Port("OUT0", 0), new Port("OUT1", 1), new Port("OUT3", 6), new Port("OUT4", 7)],
            remarkBit: 3);

        /// <summary>
        /// With no ports, every access check returns false; only a bit equal to the remark bit of
        /// -1 gets a name.
        /// </summary>
        public static readonly BoardIoMap UnknownSafe = new("UNKNOWN", [], [], remarkBit: -1);

        /// <summary>
        /// Bits are zero-based and names one-based: bit 0 is INPUT1 and bit 15 is OUTPUT16.
        /// </summary>
        public static readonly BoardIoMap Cc3d = new(
            "CC3D",
            Enumerable.Range(0, 16).Select(bit => new Port($"INPUT{bit + 1}", bit)).ToArray(),
            Enumerable.Range(0, 16).Select(bit => new Port($"OUTPUT{bit + 1}", bit)).ToArray(),
            remarkBit: -1);

        /// <summary>
        /// Order matters: negative codes would otherwise fall through to UnknownSafe. For example,
        /// 0x003 maps to Cs, 0x001 to Cc, and 0x0E to UnknownSafe.
        /// </summary>
        public static BoardIoMap ForBoardCode(int code) =>
            code == Cc3dModelCode ? Cc3d
            : code < 0 ? LegacySafe
            : BoardModelInfo.IsCs(code) ? Cs
            : BoardModelInfo.IsCc(code) ? Cc
            : BoardModelInfo.IsKnown(code) ? Standard : UnknownSafe;

        /// <summary>
        /// Evaluated on every access, so it follows changes to the board code without caching.
        /// </summary>
        public static BoardIoMap Current => ForBoardCode(LaserDeviceState.BoardModelCode);
        /// <summary>
        /// Matches port bit numbers, not list positions: on Cc, 6 (OUT3) is allowed and 2 is
        /// rejected.
        /// </summary>
        public bool AllowsOutput(int idx) => idx >= 0 && Outputs.Any(port => port.Bit == idx);

        /// <summary>True for active-low outputs such as the measured CS OUT0.</summary>
        public bool IsOutputInverted(int idx) => _InvertedOutputBits.Contains(idx);

        /// <summary>
        /// Convert a user-facing ("this I/O is ON/OFF") level to the protocol bit.
        /// Inverted outputs are driven with the opposite level.
        /// </summary>
        public bool ProtocolHighForPhysical(int idx, bool physicalHigh) =>
            IsOutputInverted(idx) ? !physicalHigh : physicalHigh;

        public bool AllowsInput(int bit) => bit >= 0 && Inputs.Any(port => port.Bit == bit);

        /// <summary>
        /// A listed port name takes precedence; otherwise "RMK" is returned when the bit equals
        /// RemarkBit, else null.
        /// </summary>
        public string? InputNameForBit(int bit) =>
            Inputs.FirstOrDefault(port => port.Bit == bit)?.Name is { } name ? name
            : bit == RemarkBit ? "RMK"
            : null;

        public string? OutputNameForBit(int idx) =>
            Outputs.FirstOrDefault(port => port.Bit == idx)?.Name;

        public sealed record Port(string Name, int Bit);
    }
}
