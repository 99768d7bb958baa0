using System;

namespace TELVIBEX.Laser.Protocol.Frames;

/// <summary>
/// 控制器状态响应帧。解析使用的字节：
/// <code>
/// [0]  0x00      SOF
/// [1]  0x03      帧类型
/// [2]  counter   数据包计数器
/// [3]  stage     请求阶段
/// [4]  lastCmd   打标器中正在运行的最后一条命令（见 <see cref="Phase"/>）
/// [5]  marker    打标器内部阶段标记
/// [6]  subStatus 块内进度
/// [8]  version   版本
/// [10] tail      尾字节
/// </code>
/// </summary>
public readonly struct TELVIBEXEp4Frame
{
    public byte Sof { get; }        // 0x00
    public byte Type { get; }       // 0x03
    public byte Counter { get; }    // [2]，数据包计数器
    public byte Stage { get; }      // [3]，请求阶段
    public byte LastCmd { get; }    // [4]，正在运行的最后一条命令
    public byte Marker { get; }     // [5]，内部阶段标记
    public byte SubStatus { get; }  // [6]，块内进度
    public byte Version { get; }    // [8]
    public byte Tail { get; }       // [10]

    public TELVIBEXEp4Frame(byte sof, byte type, byte counter, byte stage, byte lastCmd,
                        byte marker, byte subStatus, byte version, byte tail)
    {
        Sof = sof; Type = type; Counter = counter; Stage = stage; LastCmd = lastCmd;
        Marker = marker; SubStatus = subStatus; Version = version; Tail = tail;
    }

    /// <summary>
    /// Only the two header bytes are checked; a default instance has Sof 0 and Type 0, so it is
    /// invalid.
    /// </summary>
    public bool IsValid => Sof == 0x00 && Type == 0x03;

    /// <summary>
    /// Any LastCmd outside these values maps to Unknown, which also makes InChunkProgressPercent 0.
    /// </summary>
    public TELVIBEXMarkingPhase Phase => LastCmd switch
    {
        0x00 or 0x13 => TELVIBEXMarkingPhase.PreStart,
        0x42 or 0x43 or 0x44 => TELVIBEXMarkingPhase.Marking,
        0x05 => TELVIBEXMarkingPhase.Eof,
        0x80 => TELVIBEXMarkingPhase.SessionEnd,
        _ => TELVIBEXMarkingPhase.Unknown,
    };

    /// <summary>
    /// 0-100 整数的块内进度百分比。阶段不是 Marking 时返回 0。
    /// 读取 SubStatus 字节 [6]，值范围：0xBD（0%）到 0x00（100%）。
    ///
    /// 注意 —— 这是块内进度，不是会话级总进度。
    /// 调用方通过按块累加来驱动会话级进度条。
    /// </summary>
    public int InChunkProgressPercent
    {
        get
        {
            if (Phase != TELVIBEXMarkingPhase.Marking) return 0;
            // SubStatus counts down from 0xBD (189) to 0, and larger values are clamped. 0xBD
            // gives 0 %, 94 gives 100 − 49 = 51 %, and 0 gives 100 %.
            int v = SubStatus > 0xBD ? 0xBD : SubStatus;
            if (v < 0) v = 0;
            return 100 - (v * 100) / 189;
        }
    }

    // TryParse 对 `frame.Length >= 12 && [0]==0x00 && [1]==0x03` 的帧成功。
    /// <summary>
    /// 将 12+ 字节的打标器响应解析为结构化视图。传入至少 12 字节的
    /// 任意缓冲区（仅使用前 12 字节）。对首字节不是 0x00 或类型不是
    /// 0x03 的任何内容返回 false。
    /// </summary>
    public static bool TryParse(byte[] frame, out TELVIBEXEp4Frame parsed)
    {
        parsed = default;
        // Short or null input returns false without throwing, and parsed is then default.
        if (frame == null || frame.Length < 12) return false;
        if (frame[0] != 0x00 || frame[1] != 0x03) return false;
        // Bytes 7, 9 and 11 are not read.
        parsed = new TELVIBEXEp4Frame(
            sof: frame[0], type: frame[1],
            counter: frame[2], stage: frame[3],
            lastCmd: frame[4], marker: frame[5],
            subStatus: frame[6], version: frame[8], tail: frame[10]);
        return true;
    }

    public override string ToString()
        => $"ep4[Phase={Phase}, LastCmd=0x{LastCmd:X2}, Stage=0x{Stage:X2}, " +
           $"SubStatus=0x{SubStatus:X2} ({InChunkProgressPercent}%), " +
           $"Counter=0x{Counter:X2}, Tail=0x{Tail:X2}]";
}
