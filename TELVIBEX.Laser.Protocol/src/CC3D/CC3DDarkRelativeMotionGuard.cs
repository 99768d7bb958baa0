/*
 * Tracks one dark-motion diagnostic as a small state machine over outgoing frames. The public
 * constructor admits one relative record. ForStage, ForRotary and ForZHome admit ordered move-to
 * records or a single home record, and every record is checked when the guard is built.
 * ValidateWrite only tests a frame against the current state. ConfirmWrite tests it again and then
 * advances the counters, so only confirmed writes move the sequence forward. Queries are checked
 * separately against a fixed list.
 */
using System;
using System.Collections.Generic;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
/// Permits only the expected sequence of dark-motion writes and queries: selection, the
/// configured finite motion records, preview, commit, a single start and stop frames.
/// </summary>
internal sealed class CC3DDarkRelativeMotionGuard
{
    static readonly byte[] Preview = [0x4C, 0x06, 0x00, 0x00, 0x00, 0x01];
    /// <summary>
    /// Expected record frames, matched byte for byte in order; _motionsWritten indexes the next
    /// one.
    /// </summary>
    readonly byte[][] _motions;
    readonly bool _requiresPreview;
    readonly bool _zHome;
    bool _selected;
    bool _previewWritten;
    bool _committed;
    int _motionsWritten;
    /// <summary>
    /// Never reset, so after one confirmed start no further selection or start is accepted.
    /// </summary>
    int _starts;
    /// <summary>
    /// Survives the 0xE5 reset, so the home record can be written only once per guard.
    /// </summary>
    bool _homeWritten;
    internal CC3DDarkRelativeMotionGuard(CC3DListCommand motion)
        : this([motion], orderedPositioning: false)
    {
        var frame = (ReadOnlySpan<byte>)_motions[0];
        // Reads big-endian fields at offsets 2, 4, 6 and 10. Exactly one of dx and dy must be
        // nonzero, because the comparison is true when both are zero or both are nonzero.
        short dx = CC3DBigEndian.ReadInt16(frame[2..]), dy = CC3DBigEndian.ReadInt16(frame[4..]);
        int count = CC3DBigEndian.ReadInt32(frame[6..]); uint hz = CC3DBigEndian.ReadUInt32(frame[10..]);
        // The last term is ceil(count × 1,000,000 / hz), computed in long. Count 4000 at hz
        // 10,000,000 gives 400 and passes, while hz 9,999,999 gives 401 and throws.
        if (dx == 0 == (dy == 0) || count > 4000 || hz > 20000000 ||
            ((long)count * 1000000 + hz - 1) / hz > 400)
            throw new ArgumentException("Diagnostic permits one axis, at most 4000 steps and at most 400 Hz.");
    }
    internal static CC3DDarkRelativeMotionGuard ForStage(
        IReadOnlyList<CC3DListCommand> motions, bool concurrentAxes=false) =>
        new(motions, orderedPositioning: true, concurrentAxes: concurrentAxes);
    internal static CC3DDarkRelativeMotionGuard ForRotary(
        IReadOnlyList<CC3DListCommand> motions) =>
        new(motions, orderedPositioning: true, rotary: true);
    internal static CC3DDarkRelativeMotionGuard ForZHome() =>
        new([CC3DListProtocol.Home(4)], orderedPositioning: false, zHome: true);
    CC3DDarkRelativeMotionGuard(IReadOnlyList<CC3DListCommand> motions,
        bool orderedPositioning, bool concurrentAxes = false,
        bool rotary = false, bool zHome = false)
    {
        // Null, empty or longer lists throw in every mode.
        if (motions == null || motions.Count is < 1 or > 2)
            throw new ArgumentException("Expected one or two finite axis records.");
        _requiresPreview = !zHome; _zHome = zHome;
        _motions = new byte[motions.Count][];
        for (int i = 0; i < motions.Count; i++)
        {
            _motions[i] = motions[i].Frame;
            var f = (ReadOnlySpan<byte>)_motions[i];
            if (zHome)
            {
                if (motions.Count != 1 || !f.SequenceEqual<byte>([0x34, 0x04, 0x00, 0x04]))
                    throw new ArgumentException("Home LIST permits only one Z-axis home handshake.");
            }
            else if (orderedPositioning)
            {
                // Byte 3 must be 1 only for two concurrent records, otherwise 0. Byte 2 must be 3
                // for a single rotary record and at most 2 otherwise, and it must strictly
                // increase across records: values 0 then 1 pass, 1 then 0 throw.
                byte expected = concurrentAxes && motions.Count == 2 ? (byte)1 : (byte)0;
                if (f[0] != 0x2F || (rotary && (motions.Count != 1 || f[2] != 3) ||
                    (!rotary && f[2] > 2)) || f[3] != expected || (i > 0 && f[2] <= _motions[i - 1][2]))
                    throw new ArgumentException(
                        "Stage LIST permits only the requested finite mechanical move-to records.");
            }
            else if (f[0] != 0x48) throw new ArgumentException("Only finite relative diagnostic motion is allowed.");
        }
    }
    internal static bool IsStop(ReadOnlySpan<byte> f) =>
        f is [0xc5,3,0,0] or [0xc5,3,3,0] or [0xc5,3,1,0] or [0xc5,3,2,0] or [0xe5,4,0,0] or [0x84,4,0,0]
            or [0xeb,4,0,0];
    internal void ValidateWrite(ReadOnlySpan<byte> f)
    {
        // Stop frames pass in any state, except that a Z home guard admits 0xC5 stops only with
        // byte 2 equal to 2. Each other branch admits a step only after the earlier steps are
        // confirmed: selection before any start, records in order after selection, preview after
        // the last record when required, then commit, then one start.
        bool ok = (IsStop(f) && !(_zHome && f[0] == 0xc5 && f[2] != 2)) ||
            (_motionsWritten == 0 && _starts == 0 && f.SequenceEqual<byte>([0xa7,4,0,0])) ||
            (!_selected && _starts == 0 && f.SequenceEqual<byte>([0xe3,4,0,0])) ||
            (_selected && _motionsWritten < _motions.Length && !(_zHome && _homeWritten) &&
                f.SequenceEqual(_motions[_motionsWritten])) ||
            (_requiresPreview && _motionsWritten == _motions.Length && !_previewWritten &&
                f.SequenceEqual(Preview)) ||
            (_motionsWritten == _motions.Length && (!_requiresPreview || _previewWritten) && !_committed &&
                f.SequenceEqual<byte>([0x18,0x02])) ||
            (_committed && _starts == 0 && f.SequenceEqual<byte>([0x86,6,0,0,0,0]));
        if (!ok) throw new InvalidOperationException("Dark motion diagnostic rejected an unexpected, repeated or premature write.");
    }
    internal void ConfirmWrite(ReadOnlySpan<byte> f)
    {
        ValidateWrite(f);
        switch (f[0])
        {
            case 0x2F: case 0x48: _motionsWritten++; break;
            case 0x34: _motionsWritten++; _homeWritten = true; break;
            case 0x4C: _previewWritten = true; break;
            case 0x18: _committed = true; break;
            case 0x86: _starts++; break;
            case 0xe3: _selected = true; break;
            // Resets the sequence before a start so it can be replayed. It leaves _starts and
            // _homeWritten untouched, so once a start is confirmed only stop frames remain
            // acceptable.
            case 0xe5: _selected = false; _previewWritten = false; _committed = false; _motionsWritten = 0; break;
        }
    }
    /// <summary>
    /// Stateless: a query passes only if it equals one of the listed frames exactly.
    /// </summary>
    internal static void ValidateQuery(ReadOnlySpan<byte> f)
    {
        if (!(f.SequenceEqual<byte>([0x7d,4,0,0]) || f.SequenceEqual<byte>([0x6b,2]) || f.SequenceEqual<byte>([0xa4,4,0,0]) ||
            f.SequenceEqual<byte>([0xd7,2]) || f.SequenceEqual<byte>([0x8d,2]) || f.SequenceEqual<byte>([0xe1,2]) ||
            f.SequenceEqual<byte>([0x93,2]) || f.SequenceEqual<byte>([0x90,4,0,0]) || f.SequenceEqual<byte>([0x9f,4,0,0]) ||
            f.SequenceEqual<byte>([0x9d,4,0,0]) || f.SequenceEqual<byte>([0xd4,2]) || f.SequenceEqual<byte>([0xc8,4,0,0]) ||
            f.SequenceEqual<byte>([0xc6,4,0,0]) || f.SequenceEqual<byte>([0xc9,3,3,0])))
            throw new InvalidOperationException("Dark motion diagnostic rejected an unexpected query.");
    }
}
