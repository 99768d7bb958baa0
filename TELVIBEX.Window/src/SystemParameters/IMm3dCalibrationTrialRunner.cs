/*
 * The default method turns a single trace run into a repeated sequence in which every pass runs
 * without preview and with emission authorized. Implementations supply only the single run and the
 * stop.
 */
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window.SystemParameters;

internal interface IMm3dCalibrationTrialRunner
{
    public Task RunRepeatedAsync(
        CC3DProtocolTraceDocument trace,
        Mm3dAutoMarkOptions options,
        Action<long> completed,
        CancellationToken token,
        Func<CancellationToken, Task<CC3DProtocolTraceDocument?>>? refresh = null)
        => Mm3dCalibrationTrialSequence.RunAsync(
            async (copy, ct) =>
            {
                // Pass 0 uses the trace passed in, and later passes ask refresh for a new one. A
                // null result keeps the previous trace because the lambda overwrites the captured
                // parameter.
                if (copy > 0 && refresh is not null)
                {
                    var refreshed = await refresh(ct).ConfigureAwait(false);
                    trace = refreshed ?? trace;
                }
                await RunAsync(
                        trace,
                        preview: false,
                        explicitEmissionAuthorization: true,
                        ct)
                    .ConfigureAwait(false);
            },
            options,
            completed,
            token);

    public Task RunAsync(
        CC3DProtocolTraceDocument trace,
        bool preview,
        bool explicitEmissionAuthorization,
        CancellationToken cancellationToken);

    public Task StopAsync();
}
