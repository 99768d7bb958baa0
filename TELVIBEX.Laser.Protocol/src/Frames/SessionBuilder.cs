/*
 * Assembles the frame sequence for one marking session and reorders serialized sessions.
 * BuildSessionFromDac chains the pieces in a fixed order. First comes BuildSessionHeader: three
 * global-config frames, a session-start frame, then the per-family laser setup block. Next come
 * one jump to the first point and one mark for each later point. Last is BuildSessionFooter:
 * trailing wait, EOF, optional home jump and session end. The laser setup looks up
 * LaserConfigs.Map for the session's laser type, and it passes frequency, power and Q pulse on
 * only after SanitizeLaserParams has clamped and mapped them. TransformToYClass works on
 * already-serialized 12-byte frames and only moves or duplicates whole frames.
 */
using System;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Laser.Protocol.Frames;

/// <summary>
/// 会话帧构建器：组装 Jump/Mark 会话帧流。
/// </summary>
internal static class SessionBuilder
{
    /// <summary>
    /// 从 DAC 坐标构建 Jump/Mark 会话帧流。
    /// 协议格式：会话头 → Jump → (Mark)* → 会话尾。
    /// </summary>
    public static FrameStream BuildSessionFromDac(
        TELVIBEXSessionParams p,
        (ushort x, ushort y, ushort beam)[] points,
        ushort prevX = 0x8000,
        ushort prevY = 0x8000)
    {
        // The header is built even without points, so a null or empty array yields only the header
        // and footer.
        var stream = BuildSessionHeader(p);

        // Segment lengths start from the given previous position, by default 0x8000 on each axis,
        // the DAC centre. The first jump is measured from there.
        ushort curPrevX = prevX;
        ushort curPrevY = prevY;

        if (points != null && points.Length > 0)
        {
            // 计算速度对应的时间
            double speed = p.MarkSpeedMmPerS;
            double jumpSpeed = p.JumpSpeedMmPerS;
            ushort timeComp = 0;

            for (int i = 0; i < points.Length; i++)
            {
                var (x, y, beam) = points[i];

                if (i == 0)
                {
                    // 第一个点：JumpTo 到起始位置
                    int dx = x - curPrevX;
                    int dy = y - curPrevY;
                    // Euclidean distance in DAC units, rounded to even; dx 3000 and dy 4000 give
                    // 5000.
                    int dist = (int)Math.Round(Math.Sqrt((double)dx * dx + (double)dy * dy), MidpointRounding.ToEven);
                    // Jump time uses EncodeSegTime with the fixed 120 mm scale, so it stays
                    // between 1 and 65535 μs. The delay comes from the same distance converted to
                    // mm.
                    ushort jumpTime = Encoders.EncodeSegTime(dist, jumpSpeed);
                    double distMm = Encoders.DacToMm(dist);
                    ushort jumpDelay = Encoders.EncodeJumpDelay(
                        p.JumpBaseUs, p.JumpDistanceFactor, distMm,
                        p.MinJumpDelayUs, p.MaxJumpDelayUs, p.MaxJumpDistanceMm);
                    stream.Append(Commands.BuildJump(jumpTime, x, y, jumpDelay));
                }
                else
                {
                    // 后续点：Mark 到目标位置。
                    // Mark time is computed for each segment from the previous point, so segments
                    // of different lengths keep the mark speed. It is 0 when the two points coincide.
                    int dx1 = x - curPrevX;
                    int dy1 = y - curPrevY;
                    int dist1 = (int)Math.Round(Math.Sqrt((double)dx1 * dx1 + (double)dy1 * dy1), MidpointRounding.ToEven);
                    // Mark time is computed inline with round-to-even, unlike EncodeSegTime, which
                    // rounds up and never returns 0. For example, 546 DAC at 1000 mm/s is 999.77
                    // μs, rounded to 1000. A speed of 0 makes the quotient infinite, and Math.Min
                    // caps it at 65535.
                    timeComp = dist1 > 0
                        ? (ushort)Math.Min(Math.Round((double)dist1 / 65535 * 120.0 / speed * 1000000.0, MidpointRounding.ToEven), ushort.MaxValue)
                        : (ushort)0;
                    stream.Append(Commands.BuildMark(timeComp, x, y, beam));
                }

                // Updating the previous point after every jump or mark keeps each segment length
                // relative to the last emitted point.
                curPrevX = x;
                curPrevY = y;
            }
        }

        // This path always puts the trailing wait before EOF.
        BuildSessionFooter(stream, p, emitTrailingWait: true);
        return stream;
    }

    /// <summary>
    /// 构建共享的会话头（全局配置 + 会话启动 + 整形配置块）。
    /// </summary>
    /// <param name="p">会话参数。</param>
    internal static FrameStream BuildSessionHeader(TELVIBEXSessionParams p)
    {
        var stream = new FrameStream();

        // 全局配置
        stream.Append(Commands.BuildGlobalConfig1(
            p.LaserType,
            p.MoDelayUs,
            p.PwmOutputEnabled,
            p.PulseWidthInversion,
            p.SkipLaserFeedbackCheck,
            p.UvSimulateRedlight));

        stream.Append(Commands.BuildGlobalConfig2());
        stream.Append(Commands.BuildGlobalConfig3());

        // 单次会话启动帧
        stream.Append(Commands.BuildSessionStart());

        // Laser setup follows the session-start frame. BuildShapeConfigBlock emits the same block
        // on its own, without header or footer.
        AppendShapeConfigBlock(stream, p);
        return stream;
    }

    /// <summary>
    /// 构建一份整形配置块 — 激光初始化 + 激光参数 + 激光定时
    /// — 不包含会话头尾。
    /// </summary>
    public static FrameStream BuildShapeConfigBlock(TELVIBEXSessionParams p)
    {
        var stream = new FrameStream();
        AppendShapeConfigBlock(stream, p);
        return stream;
    }

    /// <summary>
    /// 按会话参数钳制激光参数：
    /// 频率夹取到 [FrequencyMinKHz, FrequencyMaxKHz]。功率用 PowerMappingTable 做线性映射。
    /// Q 脉冲夹取到 [QPulseMinUs, QPulseMaxUs]。
    /// </summary>
    internal static (int freqKHz, double powerPct, double qUs) SanitizeLaserParams(
        TELVIBEXSessionParams p, int freqKHz, double powerPct, double qUs)
    {
        // The three steps are independent and follow the Encoders rules; for example, a bound of 0
        // disables that side of a clamp.
        int f = Encoders.ClampFrequency(freqKHz, p.FrequencyMinKHz, p.FrequencyMaxKHz);
        double pw = Encoders.MapPower(powerPct, p.PowerMappingTable);
        double q = Encoders.ClampQPulse(qUs, p.QPulseMinUs, p.QPulseMaxUs);
        return (f, pw, q);
    }

    /// <summary>
    /// 共享的激光整形块发射器：按激光器家族发出初始化帧 + 激光定时 + 激光参数。
    /// </summary>
    /// <param name="stream">帧流。</param>
    /// <param name="p">会话参数。</param>
    private static void AppendShapeConfigBlock(FrameStream stream, TELVIBEXSessionParams p)
    {
        // The dictionary indexer throws KeyNotFoundException for a laser type with no entry.
        var cfg = LaserConfigs.Map[p.LaserType];

        // 激光初始化（按激光器家族选择路径）
        var (sI, sP, sQ) = SanitizeLaserParams(p, p.FrequencyKHz, p.PowerPercent, p.QPulseUs);
        // Flags are tested in this order, so a config with several flags set takes the first
        // matching branch. In the shown map each family sets at most one flag, and Fiber sets
        // none.
        if (cfg.Sends0x06)
        {
            // MOPA 路径
            stream.Append(Commands.BuildLaserParams(p.LaserType, sI, sP, sQ));
            // This branch sends parameters before timing, while every other branch sends timing
            // first. MopaInit receives QPulseUs as set, not the clamped sQ.
            stream.Append(Commands.BuildMopaInit(p.QPulseUs));
            stream.Append(Commands.BuildLaserTiming(
                (ushort)p.LaserOnLagUs,
                (ushort)p.LaserOnDelayUs));
        }
        else if (cfg.Sends0x18)
        {
            // UV 路径：仅当调用方提供时才发出首脉冲抑制帧。
            if (p.FirstPulseSuppression.HasValue)
                stream.Append(Commands.BuildPulseInit(
                    p.FirstPulseSuppression.Value,
                    qSwitchAtSuppressionEnd: p.QSwitchAtSuppressionEnd));
            // The pulse-init frame above is sent whenever FirstPulseSuppression is non-null, which
            // holds by default (20). Timing and parameters then follow in the same order as the
            // CO₂ and Fiber paths.
            stream.Append(Commands.BuildLaserTiming(
                (ushort)p.LaserOnLagUs,
                (ushort)p.LaserOnDelayUs));
            stream.Append(Commands.BuildLaserParams(p.LaserType, sI, sP, sQ));
        }
        else if (cfg.Sends0x17)
        {
            // CO₂ 家族
            stream.Append(Commands.BuildCo2Init(
                sI,
                p.EnableCo2PreIonization,
                enableIonizePowerRamp: p.EnablePowerRamp,
                co2PreIonPulseWidthUs: p.Co2PreIonPulseWidthUs,
                co2PreIonPulseFreqKHz: p.Co2PreIonPulseFreqKHz));
            // The CO₂ init frame takes the sanitized frequency sI and the pre-ionisation settings,
            // ahead of the shared timing and parameter frames.
            stream.Append(Commands.BuildLaserTiming(
                (ushort)p.LaserOnLagUs,
                (ushort)p.LaserOnDelayUs));
            stream.Append(Commands.BuildLaserParams(p.LaserType, sI, sP, sQ));
        }
        else
        {
            // Fiber 默认
            stream.Append(Commands.BuildLaserTiming(
                (ushort)p.LaserOnLagUs,
                (ushort)p.LaserOnDelayUs));
            stream.Append(Commands.BuildLaserParams(p.LaserType, sI, sP, sQ));
        }
    }

    /// <summary>
    /// 共享的会话尾（EOF + 归零 + 会话结束）。
    /// </summary>
    /// <param name="stream">帧流。</param>
    /// <param name="p">会话参数。</param>
    /// <param name="emitTrailingWait">为 true 时在 EOF 之前发出尾部等待帧。</param>
    internal static void BuildSessionFooter(
        FrameStream stream, TELVIBEXSessionParams p, bool emitTrailingWait = true)
    {
        // The wait goes before EOF; passing false leaves EOF directly after the last mark.
        if (emitTrailingWait)
            stream.Append(Commands.BuildWait(p.EndWaitUs));

        stream.Append(Commands.BuildEof());
        // The home jump needs both coordinates. If either is null no home frame is sent, but
        // session end still follows.
        if (p.HomePositionX.HasValue && p.HomePositionY.HasValue)
            stream.Append(Commands.BuildHomeJump(
                p.HomePositionX.Value,
                p.HomePositionY.Value));
        stream.Append(Commands.BuildSessionEnd());
    }

    /// <summary>
    /// 把 A 类图样字节重排为 Y 类布局：START(0x81) 帧移到 LPWMON(0x41) 之后，
    /// TIMER_END(0x80) 帧分别插入到 LPWMON 之前和 TIMER_EVENT(0x05) 之前。
    /// 帧载荷不改写，只重排帧。
    ///
    /// 如果字节数不是 12 的整数倍、缺少任一锚点帧，或重排后帧数不符，
    /// 均原样返回输入的字节。
    /// </summary>
    /// <param name="aClassBytes">A 类字节。</param>
    public static byte[] TransformToYClass(byte[] aClassBytes)
    {
        // Reads byte 1 of a frame, the command byte in Frame's layout; it is only called after the
        // null and length checks below.
        byte CmdAt(int frameIdx) => aClassBytes[frameIdx * 12 + 1];

        if (aClassBytes == null || aClassBytes.Length == 0 || aClassBytes.Length % 12 != 0)
            return aClassBytes;

        int total = aClassBytes.Length / 12;
        int startIdx = -1, timerEventIdx = -1, tendIdx = -1;

        // 定位头部锚点
        for (int i = 0; i < total; i++)
        {
            byte b0 = CmdAt(i);
            // Keeps only the first 0x81 and the first 0x05. Because of the else-if, one frame can
            // fill at most one anchor.
            if (startIdx < 0 && b0 == 0x81) startIdx = i;
            else if (timerEventIdx < 0 && b0 == 0x05) timerEventIdx = i;
        }
        if (startIdx < 0 || timerEventIdx < 0) return aClassBytes;

        // LPWMON (0x41) 必须出现在 START(0x81) 与 TIMER_EVENT(0x05) 之间
        int lpwmonIdx = -1;
        // If TIMER_EVENT comes before START this range is empty, and the input is returned
        // unchanged.
        for (int k = startIdx + 1; k < timerEventIdx; k++)
            if (CmdAt(k) == 0x41) { lpwmonIdx = k; break; }
        if (lpwmonIdx < 0) return aClassBytes;

        // 从尾部向前定位 TIMER_END(0x80)
        for (int k = total - 1; k > timerEventIdx; k--)
            if (CmdAt(k) == 0x80) { tendIdx = k; break; }
        // TIMER_END is the last 0x80 after TIMER_EVENT; if there is none, nothing changes.
        if (tendIdx < 0) return aClassBytes;

        // 提取锚点帧（0x81, 0x80）
        var startFrame = new byte[12];
        Array.Copy(aClassBytes, startIdx * 12, startFrame, 0, 12);

        var tendFrame = new byte[12];
        Array.Copy(aClassBytes, tendIdx * 12, tendFrame, 0, 12);

        // START only moves, and TIMER_END is removed once and inserted twice, so the output holds
        // exactly one frame more than the input.
        int outLen = total + 1;
        var result = new byte[outLen * 12];
        int ptr = 0;

        for (int i = 0; i < total; i++)
        {
            if (i == startIdx || i == tendIdx) continue;  // 锚点帧不在原位置输出

            Array.Copy(aClassBytes, i * 12, result, ptr * 12, 12);
            ptr++;

            // START 帧紧跟在 LPWMON 之后
            if (i == lpwmonIdx)
            {
                Array.Copy(startFrame, 0, result, ptr * 12, 12);
                ptr++;
            }

            // 下一个输出的原始帧（跳过锚点帧）
            int nextIdx = i + 1;
            while (nextIdx < total && (nextIdx == startIdx || nextIdx == tendIdx)) nextIdx++;

            // TIMER_END 帧插在 TIMER_EVENT 之前
            if (nextIdx == timerEventIdx)
            {
                // Insertions depend on the next original frame to be written, with anchors
                // skipped. Trace with frames S(0x81), X, L(0x41), Y, T(0x05), Z, E(0x80): the
                // output is X, E, L, S, Y, E, T, Z, eight frames from seven.
                Array.Copy(tendFrame, 0, result, ptr * 12, 12);
                ptr++;
            }

            // TIMER_END 帧插在 LPWMON 之前
            if (nextIdx == lpwmonIdx && i != lpwmonIdx)
            {
                Array.Copy(tendFrame, 0, result, ptr * 12, 12);
                ptr++;
            }
        }

        // If LPWMON is the first non-anchor frame, no earlier iteration inserts TIMER_END before
        // it. ptr then stops at total, and the input is returned unchanged.
        if (ptr != outLen) return aClassBytes;

        return result;
    }
}
