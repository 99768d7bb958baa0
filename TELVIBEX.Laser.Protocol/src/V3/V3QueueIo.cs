/*
 * Splits a queued IO command into board-independent logic. PlanOutput turns an output command into
 * an ordered list of per-pin write steps, skipping pins the board cannot drive. The input helpers
 * compare an 8-bit GPIO reading against a 16-bit mask and expected value. WaitForInput polls that
 * reading until the condition holds continuously for the debounce time. Every side effect (reading
 * GPIO, cancelling, renewing the watchdog, sleeping and the clock) comes from delegates supplied
 * by the caller.
 */
using TELVIBEX.Core.Laser;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// QueueCustomIOCmd 的 **纯逻辑** 拆分（无 USB）：
/// - 输出（OutputMask）→ 按位写电平，脉冲型对同一引脚做 先写目标电平、保持后写回反电平；
/// - 蹲位（Input/WaitConfirm）→ 轮询 GPIO 输入直到条件满足（消抖），超时抛异常（业务终止）。
///
/// 不碰 USB —— 读 GPIO、取消检查、续看门狗、延时与时钟均由调用方注入，可在没有板卡的情况下单测。
/// </summary>
internal static class V3QueueIo
{
    /// <summary>
    /// Pulse steps put the pulse width in HoldMsAfter of their first step, and every other step
    /// carries 0.
    /// </summary>
    public readonly record struct GpioStep(int Idx, bool High, int HoldMsAfter);

    /// <summary>
    /// 把一条输出型 IO 命令拆成「按位的 GPIO 写电平步骤」。
    ///
    /// 板上不能输出的 OUT 位不生成步骤：非整口写（WholePort）时一律上报到 rejectedBits；
    /// 整口写时只上报要置 1 的位，置 0 的位静默跳过。
    /// 脉冲型对同一引脚先写目标电平、保持 PulseWidthMs（至少 1ms）后写回反电平；
    /// 整口写中写 0 的位不做脉冲。
    /// </summary>
    public static List<GpioStep> PlanOutput(in V3IoOp op, BoardIoMap map,
        List<int>? rejectedBits)
    {
        var steps = new List<GpioStep>();
        // A whole-port write scans all 16 bits and takes each level from WholeValue; otherwise
        // only OutputMask bits are scanned, all at OutputHigh.
        ushort mask = op.WholePort ? (ushort)0xFFFF : op.OutputMask;
        for (int i = 0; i < 16; i++)
        {
            if ((mask & (1 << i)) == 0) continue;
            if (!map.AllowsOutput(i))
            {
                // 整口写中置 0 的位在本板上无对应物，静默跳过；其余情况上报
                if (!op.WholePort || (op.WholeValue >> i & 1) == 1) rejectedBits?.Add(i);
                continue;
            }
            bool high = op.WholePort ? (op.WholeValue >> i & 1) == 1 : op.OutputHigh;
            // Example: with WholeValue 0x0005, Pulse set and width 0, bit 0 yields (0,high,1) then
            // (0,low,0), while bit 1 yields a single low step.
            if (op.Pulse && (!op.WholePort || high))
            {
                steps.Add(new GpioStep(i, high, Math.Max(1, op.PulseWidthMs)));
                steps.Add(new GpioStep(i, !high, 0));
            }
            else
            {
                // 非脉冲，或整口写中置 0 的位：单步写电平
                steps.Add(new GpioStep(i, high, 0));
            }
        }
        return steps;
    }

    /// <summary>输入型：gpioIn 与 (expected & mask) 一致即满足。Mask=0 表示这条指令根本不查任何输入。</summary>
    public static bool InputMatches(byte gpioIn, ushort mask, ushort expected)
    {
        // Example: gpioIn 0x0B, mask 0x03, expected 0x01 gives 0x03 against 0x01, so there is no
        // match.
        return (gpioIn & mask) == (expected & mask);
    }

    /// <summary>
    /// 输入条件是否为**不可满足**的字面值：期望数据在掩码内的 bit8..15 置位时，
    /// 读到的输入只有 8 位，永远无法匹配。
    /// </summary>
    public static bool InputConditionImpossible(ushort mask, ushort expected)
    {
        // The byte reading always has bits 8..15 clear, so only expected ones there are
        // unreachable; expected zeros there always match.
        return (expected & mask & 0xFF00) != 0;
    }

    /// <summary>
    /// 条件掩码里伸到**本板没有的输入线**的那几位（低 8 位中未启用者）；0 = 全
    /// 落在板上。
    /// </summary>
    public static int InputMaskBitsOutsideBoard(ushort mask, BoardIoMap map)
    {
        int bad = 0;
        for (int i = 0; i < 8; i++)
        {
            // Only bits 0..7 are checked here.
            if ((mask & (1 << i)) != 0 && !map.AllowsInput(i)) bad |= 1 << i;
        }
        return bad;
    }

    /// <summary>
    /// 不碰 USB 的「蹲位」控制：轮询 GPIO 输入直到条件成立（带消抖）；
    /// 期间每轮都让调用方检查取消 + 续看门狗。TimeoutMs &gt; 0 时超时抛异常，
    /// 否则一直等到条件成立或主动停止。
    /// </summary>
    public static void WaitForInput(in V3IoOp op,
        Func<byte?> readGpio, Action checkCancel, Func<bool> renewWatchdog,
        Action<int> sleepMs, Func<DateTime> utcNow, int debounceMs = 30, int pollMs = 5)
    {
        ushort mask = op.InputMask;
        ushort expected = op.InputExpected;
        if (mask == 0) return;  // 没有查任何输入，不蹲也不读

        if (InputConditionImpossible(mask, expected))
        {
            throw new InvalidOperationException(string.Format(Tr.T("QueueIo_ImpossibleCondFmt"),
                $"0x{mask:X4}", $"0x{expected:X4}"));
        }

        DateTime start = utcNow();
        // MinValue marks "not currently matching".
        DateTime matchingSince = DateTime.MinValue;
        while (true)
        {
            checkCancel();
            byte? g = readGpio();
            // A null reading counts as a mismatch and restarts the debounce window.
            bool matches = g.HasValue && InputMatches(g.Value, mask, expected);
            if (matches)
            {
                if (matchingSince == DateTime.MinValue) matchingSince = utcNow();
                // With the 5 ms poll and 30 ms debounce, a steady match returns on the first poll
                // at least 30 ms after it began.
                if ((utcNow() - matchingSince).TotalMilliseconds >= debounceMs) return;   // 条件满足（去抖后）
            }
            else matchingSince = DateTime.MinValue;

            // The timeout is tested after the match, so a debounce that completes on the last poll
            // still returns; TimeoutMs ≤ 0 waits indefinitely.
            if (op.TimeoutMs > 0 && (utcNow() - start).TotalMilliseconds >= op.TimeoutMs)
            {
                throw new TimeoutException(string.Format(Tr.T("QueueIo_WaitTimeoutFmt"), op.TimeoutMs,
                    $"0x{mask:X4}", $"0x{expected:X4}", $"0x{(g ?? 0):X2}"));
            }
            // The watchdog is renewed once per unfinished poll, and a false result aborts the
            // wait.
            if (!renewWatchdog()) throw new TimeoutException(Tr.T("QueueIo_WatchdogFailWait"));
            sleepMs(pollMs);
        }
    }
}
