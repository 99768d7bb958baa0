using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;

namespace TELVIBEX.Window;

/// <summary>
/// Immutable safety evidence captured from the laser hardware service for a CC3D run.
/// </summary>
internal readonly record struct NormalThreeDCc3dSafetyState(
    bool IsConnectedLive,
    bool IsDeviceAlive,
    bool IsDoorOpen,
    bool IsDb25StopInterlockLatched,
    bool IsLaserReadyInputOk,
    bool IsLaserReady,
    CC3DConnectionReadiness? ControllerReadiness = null)
{
    /// <summary>
    /// A null service yields a state that always fails: it is disconnected with the interlock
    /// latched, so the disconnection message is reported.
    /// </summary>
    internal static NormalThreeDCc3dSafetyState Capture(ILaserHardwareService service)
    {
        if (service is null)
        {
            return new NormalThreeDCc3dSafetyState(false, false, false, true, false, false);
        }

        // Controller readiness is captured only from an SOLROVIALaserHardwareService; otherwise it
        // stays null and an unready laser is never excused.
        return new NormalThreeDCc3dSafetyState(
            service.IsConnectedLive,
            service.IsDeviceAlive,
            service.IsDoorOpen,
            service.IsDb25StopInterlockLatched,
            service.IsLaserReadyInputOk,
            service.IsLaserReady,
            (service as SOLROVIALaserHardwareService)?.CaptureConnectionReadiness());
    }

    internal string? GetFailureReason(
        CC3DExecutionMode mode,
        bool correctionWillBeRevalidated = false,
        bool queryCachedListAtExplicitStart = false)
        => GetFailure(mode, correctionWillBeRevalidated, queryCachedListAtExplicitStart)?.Message;

    /// <summary>
    /// Checks run in a fixed order and the first failure wins. Connection, response and the DB25
    /// interlock apply to every mode; PrepareOnly skips the door and laser-ready checks.
    /// </summary>
    internal NormalThreeDCc3dSafetyException? GetFailure(
        CC3DExecutionMode mode,
        bool correctionWillBeRevalidated = false,
        bool queryCachedListAtExplicitStart = false)
    {
        if (!IsConnectedLive)
        {
            return new NormalThreeDCc3dSafetyException(
                "The active CC3D board disconnected during the run.");
        }

        if (!IsDeviceAlive)
        {
            return new NormalThreeDCc3dSafetyException(
                "The active CC3D board stopped responding during the run.");
        }

        if (IsDb25StopInterlockLatched)
        {
            return new NormalThreeDCc3dSafetyException(
                "The DB25 STOP interlock latched during the CC3D run.");
        }

#if false // CC3DExecutionMode (012) has no PrepareOnly and nothing shows its value; nothing passes it
        if (mode is CC3DExecutionMode.PrepareOnly)
        {
            return null;
        }
#endif

        if (IsDoorOpen)
        {
            return new NormalThreeDCc3dSafetyException(
                "The safety door opened during the CC3D run.");
        }

        if (!IsLaserReadyInputOk)
        {
            return new NormalThreeDCc3dSafetyException(
                "The configured laser-ready input dropped during the CC3D run.");
        }

        if (!IsLaserReady)
        {
            // At an explicit start that queries the cached list, an unready laser passes if the
            // controller can query the idle list fault.
            if (queryCachedListAtExplicitStart
                && ControllerReadiness?.CanQueryIdleListFault == true)
            {
                return null;
            }

            // Otherwise it passes only when correction will be revalidated and the controller can
            // prepare correction or refresh its status.
            bool canPrepareCorrection = correctionWillBeRevalidated
                && (ControllerReadiness?.CanPrepareCorrection == true
                    || ControllerReadiness?.CanRefreshControllerStatus == true);
            if (canPrepareCorrection)
            {
                return null;
            }

            // Flagged so WithExecutionFailure also keeps the controller failure keys.
            return new NormalThreeDCc3dSafetyException(
                ControllerReadiness?.DescribeFailure()
                    ?? "The CC3D readiness check failed during the run.",
                isControllerReadinessFailure: true);
        }

        return null;
    }
}

internal sealed class NormalThreeDCc3dSafetyException : InvalidOperationException
{
    internal bool IsControllerReadinessFailure { get; }

    internal NormalThreeDCc3dSafetyException(
        string message,
        Exception? innerException = null,
        bool isControllerReadinessFailure = false)
        : base(message, innerException)
    {
        IsControllerReadinessFailure = isControllerReadinessFailure;
    }

    internal NormalThreeDCc3dSafetyException WithExecutionFailure(Exception executionFailure)
    {
        // Null and cancellation add nothing, so the same instance is returned.
        if (executionFailure is null || executionFailure is OperationCanceledException)
        {
            return this;
        }

        var result = new NormalThreeDCc3dSafetyException(
            Message,
            executionFailure,
            IsControllerReadinessFailure);
        foreach (System.Collections.DictionaryEntry entry in Data)
        {
            result.Data[entry.Key] = entry.Value;
        }

        foreach (System.Collections.DictionaryEntry entry in executionFailure.Data)
        {
            if (entry.Key is not string key)
            {
                continue;
            }

            // From the execution failure, only evidence and progress keys are copied, plus
            // controller failure keys for a readiness failure.
            if (key is "CC3D.Marking.EvidencePath"
                or "CC3D.Marking.ProgressUnconfirmed"
                || (IsControllerReadinessFailure
                    && key.StartsWith("SOLROVIA.ControllerFailure.", StringComparison.Ordinal)))
            {
                result.Data[entry.Key] = entry.Value;
            }
        }

        return result;
    }
}
