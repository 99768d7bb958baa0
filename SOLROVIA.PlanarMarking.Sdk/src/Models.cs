/*
 * Holds immutable records describing a marking device, its status and its server, plus snapshots
 * of 16 digital input and output channels and 2D geometry helpers. Each channel snapshot pairs a
 * Value word with a ValidMask word, and IsHigh reads a channel's Value bit only after its
 * ValidMask bit is set. Transform2D maps Point2D values through an affine matrix.
 */
using System;

namespace SOLROVIA.PlanarMarking.Sdk;

public sealed record PlanarDeviceInfo(
    string Id,
    string DisplayName,
    string SerialNumber,
    PlanarDeviceCapabilities Capabilities
)
{
    /// <summary>
    /// Nullable, so an absent value stays distinct from false.
    /// </summary>
    public bool? IsSimulation { get; init; }
}

public sealed record PlanarDeviceStatus(
    PlanarDeviceState State,
    bool IsConnected,
    bool IsReady,
    string? FaultCode = null,
    string? FaultMessage = null
);

public sealed record PlanarServerInfo(
    string Product,
    string Version,
    int ApiMajor,
    int ApiMinor
)
{
    public bool? IsSimulation { get; init; }
    public bool SupportsRawGalvoSessions { get; init; }
}

public sealed record PlanarDigitalInputState(
    ushort Value,
    ushort ValidMask
)
{
    /// <summary>
    /// Bit n of ValidMask covers channel n; for example, ValidMask 0x0005 makes channels 0 and 2
    /// valid.
    /// </summary>
    public bool IsValid(int channel)
    {
        ValidateChannel(channel);
        return (ValidMask & (1 << channel)) != 0;
    }

    /// <summary>
    /// Throws rather than returning false, so an unsampled channel is not read as low; with Value
    /// 0x0004 and ValidMask 0x0005, channel 2 is high, channel 0 is low and channel 1 throws.
    /// </summary>
    public bool IsHigh(int channel)
    {
        ValidateChannel(channel);
        if (!IsValid(channel))
        {
            throw new InvalidOperationException(
                $"Digital input channel {channel} has no valid sample.");
        }

        return (Value & (1 << channel)) != 0;
    }

    /// <summary>
    /// Accepts 0 to 15, one channel per bit of the ushort words.
    /// </summary>
    private static void ValidateChannel(int channel)
    {
        if (channel is < 0 or > 15)
        {
            throw new ArgumentOutOfRangeException(nameof(channel));
        }
    }
}

/// <summary>
/// Uses the same bit layout as the input snapshot, where a set ValidMask bit marks a confirmed
/// output state.
/// </summary>
public sealed record PlanarDigitalOutputState(
    ushort Value,
    ushort ValidMask
)
{
    public bool IsValid(int channel)
    {
        ValidateChannel(channel);
        return (ValidMask & (1 << channel)) != 0;
    }

    public bool IsHigh(int channel)
    {
        ValidateChannel(channel);
        if (!IsValid(channel))
        {
            throw new InvalidOperationException(
                $"Digital output channel {channel} has no confirmed state.");
        }

        return (Value & (1 << channel)) != 0;
    }

    private static void ValidateChannel(int channel)
    {
        if (channel is < 0 or > 15)
        {
            throw new ArgumentOutOfRangeException(nameof(channel));
        }
    }
}

public readonly record struct Point2D(double X, double Y);

public readonly record struct Transform2D(
    double M11,
    double M12,
    double M21,
    double M22,
    double OffsetX,
    double OffsetY)
{
    public static Transform2D Identity { get; } =
        new(1.0, 0.0, 0.0, 1.0, 0.0, 0.0);

    /// <summary>
    /// Multiplies the point as a row vector; with M11=2, M22=1 and OffsetX=5, the point (1,3) maps
    /// to (7,3).
    /// </summary>
    public Point2D Apply(Point2D point)
    {
        return new Point2D(
            (point.X * M11) + (point.Y * M21) + OffsetX,
            (point.X * M12) + (point.Y * M22) + OffsetY);
    }
}
