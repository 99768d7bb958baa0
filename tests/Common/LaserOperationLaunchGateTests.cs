/*
 * Exercises the program-wide launch gate: one lease at a time, capability checks against the
 * current lease, and a revision that rises on release. It also covers hand-over to a new operation
 * and finish actions that run before release.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Common;
using Xunit;

namespace TELVIBEX.Tests.Common;

// The gate is program-wide state, so its tests stay in this one class and run one after another
// (and apart from other tests that take a lease).
[Collection("Launch gate")]
public class LaserOperationLaunchGateTests
{
    [Fact]
    public void LeaseIsExclusiveAndAuthorizesOnlyItsCapabilityWhileCurrent()
    {
        Assert.True(LaserOperationLaunchGate.TryAcquire("red light", LaserOperationCapability.RedLight, out var lease));
        Assert.True(LaserOperationLaunchGate.IsHeld);
        Assert.Equal("red light", LaserOperationLaunchGate.CurrentOperation);
        // While a lease is held, a second acquire fails and yields no lease.
        Assert.False(LaserOperationLaunchGate.TryAcquire("mark", LaserOperationCapability.Mark, out var second));
        Assert.Null(second);

        // A RedLight lease is expected to authorize Preview but not Mark; the token it yields is
        // cancelled once the lease ends.
        Assert.True(LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, LaserOperationCapability.Preview, out var token));
        Assert.False(LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, LaserOperationCapability.Mark, out _));

        long revision = LaserOperationLaunchGate.Revision;
        lease!.Dispose();
        Assert.False(LaserOperationLaunchGate.IsHeld);
        // Releasing raises Revision by exactly one.
        Assert.Equal(revision + 1, LaserOperationLaunchGate.Revision);
        Assert.True(token.IsCancellationRequested);
        // A disposed lease no longer authorizes even a capability it had.
        Assert.False(LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, LaserOperationCapability.Preview, out _));
    }

    [Fact]
    public void OrdinaryLeaseCannotDoMaintenance()
    {
        // Acquired without a capability, the lease is refused Maintenance.
        Assert.True(LaserOperationLaunchGate.TryAcquire("IO test", out var lease));
        using (lease)
            Assert.False(LaserOperationLaunchGate.TryAuthorizeCurrentLease(lease, LaserOperationCapability.Maintenance, out _));
    }

    [Fact]
    public async Task FinishActionRunsWhileLeaseIsStillCurrent()
    {
        bool authorizedInFinish = false;
        bool ran = await LaserOperationLaunchGate.TryRunWithLeaseAsync("mark", LaserOperationCapability.Mark, lease =>
        {
            // The finish action checks Positioning from inside. The flag proves the Mark lease was
            // still current then, and IsHeld afterwards proves that release followed.
            LaserOperationLaunchGate.SetFinishAction(lease, "galvo", () =>
            {
                authorizedInFinish = LaserOperationLaunchGate.TryAuthorizeCurrentLease(
                    lease, LaserOperationCapability.Positioning, out _);
                return Task.CompletedTask;
            });
            return Task.CompletedTask;
        });
        Assert.True(ran);
        Assert.True(authorizedInFinish);
        Assert.False(LaserOperationLaunchGate.IsHeld);
    }

    [Fact]
    public void TransferKeepsTheGateHeldAndRetiresTheOldLease()
    {
        Assert.True(LaserOperationLaunchGate.TryAcquire("job 1", out var first));
        IDisposable? next = null;
        // After the transfer, disposing the old lease leaves the gate held under job 2, and the
        // old lease loses its authority. Only disposing the new lease releases the gate.
        Assert.True(LaserOperationLaunchGate.TryTransfer(first, "job 2", ref next));
        first!.Dispose();
        Assert.True(LaserOperationLaunchGate.IsHeld);
        Assert.Equal("job 2", LaserOperationLaunchGate.CurrentOperation);
        Assert.False(LaserOperationLaunchGate.TryAuthorizeCurrentLease(first, LaserOperationCapability.Mark, out _));
        next!.Dispose();
        Assert.False(LaserOperationLaunchGate.IsHeld);
    }
}
