using System;
using System.Collections.Generic;

namespace TELVIBEX.Laser.Protocol.Frames;

/// <summary>
/// Ordered list of <see cref="Frame"/>s.
/// Converts to a byte array by concatenating 12-byte frames in order.
/// </summary>
public sealed class FrameStream
{
    /// <summary>
    /// Append order is wire order; nothing here reorders frames.
    /// </summary>
    private readonly List<Frame> _frames = new();

    /// <summary>Ordered list of frames.</summary>
    public IReadOnlyList<Frame> Frames => _frames;

    /// <summary>
    /// Input-wait 标记：(帧索引, waitA, beamOffA, clearsInvBit, waitType)。
    /// </summary>
    public List<(int frameIdx, ushort waitA, ushort beamOffA, bool clearsInvBit, string waitType)>
        InputWaitMarkers { get; } = new();

    /// <summary>Append a single frame.</summary>
    public void Append(Frame frame) => _frames.Add(frame);

    /// <summary>Append multiple frames.</summary>
    public void Extend(IEnumerable<Frame> frames) => _frames.AddRange(frames);

    /// <summary>
    /// Concatenates all frames into a single byte buffer (arbitrary length).
    /// </summary>
    public byte[] ToBytes()
    {
        // The buffer holds exactly 12 bytes per frame, so an empty stream gives an empty array.
        byte[] result = new byte[_frames.Count * 12];
        for (int i = 0; i < _frames.Count; i++)
            _frames[i].WriteTo(result.AsSpan(i * 12));

        return result;
    }
}
