// Stand-in for the CC3D factory maintenance service (SD status, probe, record, blank check, clear,
// resume and initialize), compiled into TELVIBEX.Laser.Protocol because its request and result
// types are internal there. The maintenance runs in the bundled x86 maintenance runner, like the
// UFU1 update (CC3DUfuUpdateService), but no file shows how that runner is asked for a factory
// operation. So every request is refused before anything starts: nothing reaches the board.
namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed class CC3DFactoryService : IDisposable
{
    internal Task<CC3DFactoryResult> ExecuteAsync(
        CC3DFactoryRequest request,
        IProgress<CC3DFactoryProgress> progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        token.ThrowIfCancellationRequested();
        throw new NotSupportedException(
            $"The CC3D factory operation {request.Operation} is not available: the maintenance runner's factory commands are not known, so nothing was sent to the board.");
    }

    public void Dispose() { }
}
