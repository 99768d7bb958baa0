/*
 * Tests SingleInstanceCoordinator with a fresh name per test, so tests share no mutex or channel.
 * The first coordinator becomes primary and listens, and a later one, created on another thread,
 * is not primary. That later one forwards its arguments, and the primary's callback receives them.
 * When the primary is disposed before the forward, the forward returns false and a new coordinator
 * on the same name becomes primary.
 */
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class SingleInstanceCoordinatorTests
{
    private static string UniqueName() => "TELVIBEX.Tests.SingleInstance." + Guid.NewGuid().ToString("N");

    // A mutex belongs to its thread, so each later "instance" runs on a thread of its own.
    private static T OnOwnThread<T>(Func<T> run)
    {
        T result = default!;
        Exception? failure = null;
        // An exception from run is caught on the worker thread and rethrown on the caller after
        // Join, so a failure inside run fails the test.
        var thread = new Thread(() =>
        {
            try { result = run(); }
            catch (Exception ex) { failure = ex; }
        });
        thread.Start();
        thread.Join();
        if (failure != null)
            throw failure;
        return result;
    }

    [Fact]
    public void SecondInstanceHandsItsArgumentsToThePrimary()
    {
        string name = UniqueName();
        using var primary = new SingleInstanceCoordinator(name);
        Assert.True(primary.IsPrimaryInstance);
        var received = new TaskCompletionSource<string[]>();
        primary.StartListening(args => received.TrySetResult(args));

        var (isPrimary, forwarded) = OnOwnThread(() =>
        {
            using var second = new SingleInstanceCoordinator(name);
            return (second.IsPrimaryInstance, second.ForwardToPrimaryAsync(["-nowelcome", "drawing.dxf"]).GetAwaiter().GetResult());
        });

        Assert.False(isPrimary);
        Assert.True(forwarded);
        // The callback can arrive on another thread after the forward returns, so the test waits
        // up to five seconds for it.
        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal(["-nowelcome", "drawing.dxf"], received.Task.Result);
    }

    [Fact]
    public void WhenThePrimaryIsGoneTheNextInstanceClaimsTheRole()
    {
        // Program.Main's path: the second launch finds a primary, which exits before the request
        // reaches it; the forward fails and the retry claims the primary role.
        string name = UniqueName();
        // Not wrapped in using, because this primary has to be disposed partway through the test.
        var primary = new SingleInstanceCoordinator(name);
        Assert.True(primary.IsPrimaryInstance);
        using var secondCreated = new ManualResetEventSlim();
        using var primaryGone = new ManualResetEventSlim();
        bool secondWasPrimary = true, forwarded = true, claimed = false;
        var second = new Thread(() =>
        {
            var coordinator = new SingleInstanceCoordinator(name);
            secondWasPrimary = coordinator.IsPrimaryInstance;
            secondCreated.Set();
            primaryGone.Wait();
            forwarded = coordinator.ForwardToPrimaryAsync(["a.xd"]).GetAwaiter().GetResult();
            coordinator.Dispose();
            using var retry = new SingleInstanceCoordinator(name);
            claimed = retry.IsPrimaryInstance;
        });
        second.Start();
        // The two events order the steps: the second coordinator is created while the primary
        // lives, and it forwards only after the primary is disposed.
        secondCreated.Wait();
        primary.Dispose();
        primaryGone.Set();
        second.Join();

        Assert.False(secondWasPrimary);
        Assert.False(forwarded);
        Assert.True(claimed);
    }
}
