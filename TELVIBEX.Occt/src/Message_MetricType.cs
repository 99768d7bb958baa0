/*
 * Metric kinds are numbered 0 to 12; None is 0, so a default-initialized value means no metric.
 */
namespace TELVIBEX.Occt;

public enum Message_MetricType : int
{
    None = 0,
    ThreadCPUUserTime = 1,
    ThreadCPUSystemTime = 2,
    ProcessCPUUserTime = 3,
    ProcessCPUSystemTime = 4,
    WallClock = 5,
    MemPrivate = 6,
    MemVirtual = 7,
    MemWorkingSet = 8,
    MemWorkingSetPeak = 9,
    MemSwapUsage = 10,
    MemSwapUsagePeak = 11,
    MemHeapUsage = 12,
}
