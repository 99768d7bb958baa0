/*
 * Runs a tiled job in rounds through the run delegate, which must call the supplied report action
 * at least once per round; calls after the first are ignored. Null copies means one printing
 * round, zero repeats non-printing rounds until cancelled, and a positive count prints only on its
 * last round.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Window;

internal static class TiledBatchRun
{
    internal static async Task ExecuteAsync(int? copies, Func<bool, Action, CancellationToken, Task> run, Action<int>? completed, CancellationToken token,
        Func<bool>? completedWithoutOutput = null)
    {
        if (copies is < 0) throw new ArgumentOutOfRangeException(nameof(copies));
        int done = 0;
        bool print;
        do
        {
            token.ThrowIfCancellationRequested();
            // With copies 3, rounds start at done 0, 1 and 2, giving print false, false, true.
            print = copies == null || (copies.Value > 0 && done + 1 >= copies.Value);
            bool reported = false;
            await run(print, () =>
            {
                if (reported) return;
                reported = true;
                done = checked(done + 1);
                completed?.Invoke(done);
            }, token);
            // A round with no report ends the batch quietly if the callback returns true;
            // otherwise it is an error.
            if (!reported && (completedWithoutOutput?.Invoke() ?? false)) return;
            if (!reported) throw new InvalidOperationException("The tiled round did not report a completed job.");
        } while (copies != null && (copies.Value == 0 || done < copies.Value));
    }
}
