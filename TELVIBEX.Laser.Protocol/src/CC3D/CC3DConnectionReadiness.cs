/*
 * Combines the authentication and presence flags with the last summary and input snapshots into
 * readiness predicates. When the controller is not ready, it builds one diagnostic message that
 * names the first check that failed and repeats both stored snapshots.
 */
using System.Collections.Generic;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed record CC3DConnectionReadiness(
    bool Authenticated, bool Present, bool HasSummary, CC3DSummaryStatus Summary,
    bool HasInputs, uint Inputs, bool ReadyInputOk)
{
    /// <summary>
    /// IsReady needs all four of these error flags clear.
    /// </summary>
    const CC3DSummaryStatus Errors = CC3DSummaryStatus.ListExecutionError |
        CC3DSummaryStatus.CommandError | CC3DSummaryStatus.CorrectionInvalid | CC3DSummaryStatus.RtcError;
    internal bool IsReady => Authenticated && Present && HasSummary && HasInputs &&
        (Summary & Errors) == 0 && ReadyInputOk;
    /// <summary>
    /// CorrectionInvalid must be the only one of the four error flags set. With ProgramReady and
    /// CorrectionInvalid set this is true, but adding RtcError makes it false.
    /// </summary>
    internal bool CanPrepareCorrection => Authenticated && Present && HasSummary && HasInputs &&
        ReadyInputOk && (Summary & CC3DSummaryStatus.ProgramReady) != 0 &&
        (Summary & Errors) == CC3DSummaryStatus.CorrectionInvalid;
    internal bool CanRefreshControllerStatus => Authenticated && Present && HasSummary && HasInputs &&
        ReadyInputOk && (Summary & CC3DSummaryStatus.ProgramReady) != 0 &&
        (Summary & CC3DSummaryStatus.CommandError) != 0 &&
        (Summary & (CC3DSummaryStatus)0xFFA8) == 0;
    internal bool CanQueryIdleListFault => Authenticated && Present && HasSummary && HasInputs &&
        ReadyInputOk && (Summary & CC3DSummaryStatus.ProgramReady) != 0 &&
        (Summary & CC3DSummaryStatus.ListExecutionError) != 0 &&
        (Summary & (CC3DSummaryStatus)0xFFC8) == 0;
    internal string? DescribeFailure()
    {
        if (IsReady) return null;
        // The checks are ranked, so only the first failure is named. The last text is reached only
        // when every earlier check passed, which leaves ReadyInputOk false.
        string reason = !Authenticated || !Present ? "connection/authentication unavailable" :
            !HasSummary ? "0x90 summary response unavailable" :
            !HasInputs ? "0x9D input response unavailable" :
            (Summary & Errors) != 0 ? "controller flags: " + DescribeFlags(Summary & Errors) :
            "configured laser-ready input is inactive";
        string s = HasSummary ? $"0x{(ushort)Summary:X4}" : "unavailable";
        string input = HasInputs ? $"0x{Inputs:X8}" : "unavailable";
        return
            $"CC3D readiness check failed ({reason}). Stored controller snapshot: 0x90={s}, 0x9D={input}.";
    }
    /// <summary>
    /// Names the set flags in fixed bit order, joined by commas. CommandError plus RtcError yields
    /// "COMMAND_ERROR (bit6), RTC_ERROR (bit8)".
    /// </summary>
    static string DescribeFlags(CC3DSummaryStatus flags)
    {
        var names = new List<string>();
        if ((flags & CC3DSummaryStatus.ListExecutionError) != 0)
            names.Add("LIST_EXECUTION_ERROR (bit5)");
        if ((flags & CC3DSummaryStatus.CommandError) != 0)
            names.Add("COMMAND_ERROR (bit6)");
        if ((flags & CC3DSummaryStatus.CorrectionInvalid) != 0)
            names.Add("CORRECTION_INVALID (bit7)");
        if ((flags & CC3DSummaryStatus.RtcError) != 0)
            names.Add("RTC_ERROR (bit8)");
        return string.Join(", ", names);
    }
}
