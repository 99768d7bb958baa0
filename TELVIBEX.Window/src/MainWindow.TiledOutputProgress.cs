namespace TELVIBEX.Window;

public partial class MainWindow
{
    /// <summary>
    /// The tiled run publishes its progress ("tile i of n") as the marking feedback; the mark
    /// progress dialog shows it as its status while tiled output is active.
    /// </summary>
    internal string? TiledOutputProgressText => IsTiledOutputActive
        ? TELVIBEX.Common.MarkingOperationFeedback.Current?.Message
        : null;
}
