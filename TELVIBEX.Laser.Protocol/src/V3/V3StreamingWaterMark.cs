namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// Default board FIFO water marks (points) for streaming flow control: submission pauses above
/// the high mark and resumes once the fill is back at the low mark, which callers keep at least
/// 500 points lower.
/// </summary>
internal static class V3StreamingWaterMark
{
    public const int DefaultHighWaterPoints = 3000;
    public const int DefaultLowWaterPoints = 2500;
}
