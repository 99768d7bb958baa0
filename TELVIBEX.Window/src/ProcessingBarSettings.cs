/*
 * Serialized processing-bar counters and preferences; RecordCompletion adds a batch's passes to
 * the displayed count and ResetBatchCount zeroes both counters.
 */
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Window;

/// <summary>
/// 加工条累计用户设置。
/// LifetimePartCount：最近一次非预览加工批次的张数；
/// CompletedPassCount：全部非预览加工的累计遍数（null 表示尚未执行
/// 迁移）；全部清零时两项一并置零。
/// TargetTotalCount 默认 200。
/// RedLight* 持久化红光采样条目的用户偏好。
/// </summary>
[SerializeType]
public sealed class ProcessingBarSettings
{
    /// <summary>最近一次非预览加工的张数。</summary>
    [SerializeMember]
    public int LifetimePartCount { get; set; }

    /// <summary>全部非预览加工的累计遍数。</summary>
    [SerializeMember]
    public long? CompletedPassCount { get; set; }

    /// <summary>显示用计数：有累计遍数时取之，否则取批次张数。</summary>
    internal long DisplayedPartCount => CompletedPassCount ?? LifetimePartCount;

    /// <summary>
    /// 把本批遍数加到当前显示的计数上，并记下本批张数。
    /// </summary>
    internal void RecordCompletion(int parts, long passes)
    {
        // Example: with CompletedPassCount null and LifetimePartCount 5, RecordCompletion(3, 4)
        // stores 5 + 4 = 9 passes and 3 parts; a later RecordCompletion(2, 6) gives 15.
        CompletedPassCount = DisplayedPartCount + passes;
        LifetimePartCount = parts;
    }

    internal void ResetBatchCount()
    {
        LifetimePartCount = 0;
        // Set to 0 rather than null, so DisplayedPartCount reads the pass count and no longer
        // falls back to LifetimePartCount.
        CompletedPassCount = 0;
    }

    [SerializeMember]
    public int TargetTotalCount { get; set; } = 200;

    [SerializeMember]
    public bool RedLightShowOutline { get; set; }

    [SerializeMember]
    public bool RedLightContinuous { get; set; } = true;

    [SerializeMember]
    public bool HasChosenRedLightContinuous { get; set; }
}
