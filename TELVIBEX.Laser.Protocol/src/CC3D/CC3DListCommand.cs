/*
 * Wraps one validated LIST frame together with its maximum record cost, copying bytes in and out
 * so callers cannot change the stored frame.
 */
using System;

namespace TELVIBEX.Laser.Protocol.CC3D;

/// <summary>
///     One complete binary LIST command in its exact device representation,
///     including the optional pad byte.  Commands are immutable.
/// </summary>
internal sealed class CC3DListCommand
{
    private readonly byte[] _frame;

    private CC3DListCommand(
        ReadOnlySpan<byte> frame,
        int maximumRecordCost)
    {
        _frame = frame.ToArray();
        MaximumRecordCost = maximumRecordCost;
    }

    public byte[] Frame => (byte[])_frame.Clone();
    internal int FrameLength => _frame.Length;
    internal long MovementMicroseconds
        => CC3DBinaryFeedPlan.MovementMicroseconds(_frame);

    internal void CopyFrameTo(Span<byte> destination)
    {
        _frame.AsSpan().CopyTo(destination);
    }

    public byte Opcode => _frame[0];
    public int MaximumRecordCost { get; }

    /// <summary>
    /// Opcode 75 marks a cost that is only an upper bound; CoversRemaining returns false when it
    /// reaches such a command.
    /// </summary>
    public bool IsExactRecordCost
        => Opcode != 75;

    internal static CC3DListCommand FromValidatedFrame(
        byte[] frame,
        int maximumRecordCost)
    {
        ArgumentNullException.ThrowIfNull(frame);
        return FromValidatedFrame(frame.AsSpan(), maximumRecordCost);
    }

    /// <summary>
    /// Validates against maximumRecordCost before copying, so every instance holds a frame that
    /// passed ValidateRecordFrame.
    /// </summary>
    internal static CC3DListCommand FromValidatedFrame(
        ReadOnlySpan<byte> frame,
        int maximumRecordCost)
    {
        CC3DListProtocol.ValidateRecordFrame(frame, maximumRecordCost);
        return new CC3DListCommand(frame, maximumRecordCost);
    }
}
