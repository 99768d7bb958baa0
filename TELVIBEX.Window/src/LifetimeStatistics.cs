/*
 * Serializable running totals of processed parts and processing time in milliseconds, both kept as
 * 64-bit counters.
 */
using TELVIBEX.Common.Serialization;
namespace TELVIBEX.Window;
[SerializeType]
public sealed class LifetimeStatistics
{
    [SerializeMember]
    public long TotalProcessedPartCount
    {
        get; set;
    }
    [SerializeMember]
    public long TotalProcessingTimeMs
    {
        get; set;
    }
}
