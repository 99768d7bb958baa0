/*
 * Maps a technical hardware message to an operator-facing message tagged with a numeric code.
 * Format tests keyword groups in a fixed order and uses the first group that matches, falling back
 * to the general code when none does.
 */
using System;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Laser.Protocol.V3;

internal static class V3OperatorError
{
    internal const string CompletionCode = "TELVIBEX-1001";
    internal const string CommunicationCode = "TELVIBEX-1002";
    internal const string SessionCode = "TELVIBEX-1003";
    internal const string LaserParameterCode = "TELVIBEX-1004";
    internal const string AuthenticationCode = "TELVIBEX-1005";
    internal const string SafetyMonitorCode = "TELVIBEX-1006";
    internal const string DeliveryContinuityCode = "TELVIBEX-1007";
    internal const string AddressSpaceCode = "TELVIBEX-1010";
    internal const string GeneralCode = "TELVIBEX-1099";

    /// <summary>
    /// Order decides overlaps. "Sustained EP2 throughput deficit" maps to 1007 before the EP2
    /// communication rule is reached, and "SESSION_END timeout on EP4" maps to 1003 because session
    /// keywords are tested before communication keywords.
    /// </summary>
    internal static string Format(string technicalMessage)
    {
        // A null message becomes empty, matches nothing and yields the general code.
        string technical = technicalMessage ?? string.Empty;
        if (ContainsAny(
            technical,
            "FIFO delivery continuity",
            "FIFO delivery guard",
            "FIFO refill",
            "EP2 throughput deficit",
            "Sustained EP2 throughput deficit"))
        {
            return WithCode(
                "供点安全余量不足，软件已在关光边界停止本次加工；请保留运行日志后重试。",
                DeliveryContinuityCode);
        }

        // Matching is substring-based and ignores case, so for example "Fiber" or any word
        // containing "aux" also selects the laser parameter code.
        if (ContainsAny(technical, "MOPA", "AUX", "fiber", "pulse readback", "pulse width"))
        {
            return WithCode(Tr.T("V3Operator_LaserParameters"), LaserParameterCode);
        }

        if (ContainsAny(
            technical,
            "moved_cnt",
            "moved16",
            "执行点数",
            "点执行",
            "完整执行",
            "完成证据",
            "任务完成",
            "FPGA 空闲",
            "POINT_INTEGRITY"))
        {
            return WithCode(
                Tr.T("V3Operator_Completion"),
                CompletionCode);
        }

        if (ContainsAny(
            technical,
            "SESSION_START",
            "SESSION_END",
            "session active",
            "session_active"))
        {
            return WithCode(
                Tr.T("V3Operator_Session"),
                SessionCode);
        }

        if (ContainsAny(
            technical,
            "EP2",
            "EP4",
            "REG_READ",
            "REG_WRITE",
            "USB",
            "transport",
            "device path",
            "bulk",
            "WinUSB",
            "CyApi"))
        {
            return WithCode(
                Tr.T("V3Operator_Communication"),
                CommunicationCode);
        }

        if (ContainsAny(
            technical,
            "crypto",
            "handshake",
            "authenticated",
            "authentication",
            "认证",
            "authErr",
            "nonce",
            "ACK mismatch"))
        {
            return WithCode(
                Tr.T("V3Operator_Authentication"),
                AuthenticationCode);
        }

        // "STOP" also matches "stopped" or "Stop" in any message that reached this point without
        // matching an earlier group.
        if (ContainsAny(
            technical,
            "watchdog",
            "看门狗",
            "STOP",
            "安全停止",
            "alarm_flags",
            "ALARM_FLAGS",
            "hardware alarm"))
        {
            return WithCode(
                Tr.T("V3Operator_SafetyMonitor"),
                SafetyMonitorCode);
        }

        return WithCode(
            Tr.T("V3Operator_General"),
            GeneralCode);
    }

    /// <summary>
    /// Returns on the first value found, using an ordinal comparison that ignores case; an empty
    /// values array returns false.
    /// </summary>
    private static bool ContainsAny(string source, params string[] values)
    {
        foreach (string value in values)
        {
            if (source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The message and code are inserted through the localized format template, so their final
    /// arrangement depends on that resource.
    /// </summary>
    private static string WithCode(string message, string code)
    {
        return Tr.F("V3Operator_WithCode", message, code);
    }
}
