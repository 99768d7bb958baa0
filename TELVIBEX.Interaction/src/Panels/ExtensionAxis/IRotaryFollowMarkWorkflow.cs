/*
 * States of the rotary follow-mark workflow: the kinds of offline preview step, the workflow
 * status, and why marking is blocked.
 */
namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

internal enum RotaryOfflinePreviewStepKind
{
    Mark,
    Rotate,
    Dwell
}

public enum RotaryFollowStatus
{
    NeedsArtwork,
    InvalidInput,
    ReadyToPreview,
    Previewing,
    PreviewStopped,
    PreviewCompleted,
    MarkBlocked
}

public enum RotaryFollowMarkBlockCode
{
    None,
    SynchronizationContractUnavailable
}
