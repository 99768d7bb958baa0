namespace TELVIBEX.Common;

/// <summary>
/// One operator notice about a marking operation, as shown in the main window's feedback area.
/// </summary>
public sealed class MarkingFeedbackState
{
    internal MarkingFeedbackState(string message, bool isError, bool showDialogByDefault)
    {
        Message = message;
        IsError = isError;
        ShowDialogByDefault = showDialogByDefault;
    }

    public string Message { get; }

    public bool IsError { get; }

    /// <summary>
    /// Whether the notice may also be shown as a dialog; progress notices say no.
    /// </summary>
    public bool ShowDialogByDefault { get; }
}

/// <summary>
/// The latest operator notice of the marking operations, published from any thread. Each
/// Publish replaces the notice with a new state object, so a caller can keep one and later tell
/// whether it is still the current one. Listeners of Changed marshal to their own thread.
/// </summary>
public static class MarkingOperationFeedback
{
    private static MarkingFeedbackState? _Current;

    public static event Action? Changed;

    public static MarkingFeedbackState? Current => Volatile.Read(ref _Current);

    /// <summary>
    /// Makes the message the current notice. The callers name the error flag in several ways
    /// (isError, error, failure, failed); any of them set marks the notice as an error, unless
    /// success is set. Beep plays the system beep.
    /// </summary>
    public static void Publish(string message, bool isError = false, bool error = false, bool failure = false,
        bool failed = false, bool success = false, bool beep = false, bool showDialogByDefault = true)
    {
        bool asError = !success && (isError || error || failure || failed);
        Volatile.Write(ref _Current, new MarkingFeedbackState(message ?? string.Empty, asError, showDialogByDefault));
        if (beep)
            Beep();
        Changed?.Invoke();
    }

    /// <summary>
    /// Removes the current notice.
    /// </summary>
    public static void Clear()
    {
        if (Interlocked.Exchange(ref _Current, null) != null)
            Changed?.Invoke();
    }

    private static void Beep()
    {
        try { System.Media.SystemSounds.Beep.Play(); }
        catch { }
    }
}
