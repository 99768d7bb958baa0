using System;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// 以系统时间戳表示的单次只读编码器采集结果。
/// </summary>
/// <param name="Input">
/// 已采集的零基制造反馈通道编号。
/// </param>
/// <param name="State">
/// 编码器读取结果的分类状态。
/// </param>
/// <param name="Count">
/// 从反馈接口读取的带符号位置计数；只有在可用时才可能存在。
/// </param>
/// <param name="SampledAt">
/// 读数采集完成的 UTC 时间；当反馈不可用时可能为空。
/// </param>
public sealed record RotaryEncoderReadout(
    RotaryEncoderInput Input,
    RotaryEncoderReadState State,
    long? Count,
    DateTimeOffset? SampledAt)
{
    /// <summary>
    /// 厂商接口返回的未经抽象化的 32 位计数及物理方向。
    /// </summary>
    public uint? RawCount { get; init; }

    /// <summary>
    /// 本次采集的人类可读错误信息；读数可用时为空。
    /// </summary>
    public string? Error { get; init; }
}
