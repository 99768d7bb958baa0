/*
 * Immutable records holding one serial's incoming, existing and matching lens entries, and the
 * chosen conflict action with an optional new serial and batch flag.
 */
using System.Windows;

namespace TELVIBEX.Window
{
    internal sealed record LensConflictContext(
        string Serial, 
        IReadOnlyList<LensSettingsStore.Entry> Incoming, 
        IReadOnlyList<LensSettingsStore.Entry> Existing, 
        IReadOnlyList<LensSettingsStore.Entry> Matching,
        bool IsIndependentCopy = false);

    internal sealed record LensConflictDecision(
        LensConflictAction Action, 
        string? NewSerial = null, 
        bool ApplyToBatch = false);
}
