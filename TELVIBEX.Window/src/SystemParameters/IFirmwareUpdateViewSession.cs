/*
 * A disposable session that runs a CC3D firmware update asynchronously, reporting progress and
 * honouring cancellation. It also exposes an IsCommitCritical flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window.SystemParameters
{
    internal interface IFirmwareUpdateViewSession : IDisposable
    {
        bool IsCommitCritical { get; }

        Task<CC3DUfuUpdateResult> UpdateAsync(
            CC3DUfuUpdateRequest request,
            IProgress<CC3DFirmwareUpdateProgress> progress,
            CancellationToken cancellationToken);
    }
}
