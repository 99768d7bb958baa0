namespace TELVIBEX.Window;

/// <summary>
/// Estimated processing time in seconds and path lengths in millimetres for a document.
/// </summary>
internal sealed record DocumentProcessingEstimate(
    double Seconds,
    double MarkLengthMm,
    double JumpLengthMm,
    bool HasExternalIo)
{
    /// <summary>
    /// Marked plus jump travel, e.g. 120 + 30 = 150 mm.
    /// </summary>
    public double TotalLengthMm => MarkLengthMm + JumpLengthMm;
}
