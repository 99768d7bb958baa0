/*
 * Holds one process-wide current marking output. ClearIfCurrent clears it only while it still
 * references the given output, so a newer output is never cleared.
 */
using System.Threading;

namespace TELVIBEX.Interaction.Dialogs.Tpm;

public static class TpmMarkingOutputHost
{
    private static ITpmMarkingOutput? _current;

    public static ITpmMarkingOutput? Current
    {
        get => Volatile.Read(ref _current);
        set => Volatile.Write(ref _current, value);
    }

    public static void ClearIfCurrent(ITpmMarkingOutput output) =>
        Interlocked.CompareExchange(ref _current, null, output);
}
