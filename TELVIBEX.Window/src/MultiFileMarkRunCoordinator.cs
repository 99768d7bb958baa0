using TELVIBEX.Core.Laser;

namespace TELVIBEX.Window;
/// <summary>
/// Error raised while running a multi-file marking document.
/// </summary>
internal sealed class MultiFileDocumentException : InvalidOperationException
{
    /// <summary>
    /// Initializes a new <see cref="MultiFileDocumentException"/>.
    /// </summary>
    /// <param name="message">The error message.</param>
    /// <param name="errorCode">The error code.</param>
    /// <param name="innerException">The original exception.</param>
    public MultiFileDocumentException(string message, string errorCode, Exception? innerException = null)
        : base(message, innerException)
    {
        // The code is stored unchanged and never checked, so an empty value passed here reaches
        // ErrorCode as is. The message and the optional inner exception go to the base
        // InvalidOperationException, so handlers that catch that type also catch this error.
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Gets the error code.
    /// </summary>
    public string ErrorCode { get; }
}


/// <summary>
/// Result of one multi-file marking run step.
/// </summary>
/// <param name="InputValue">The input value that triggered the run.</param>
/// <param name="Item">The marked item.</param>
/// <param name="CompletedCount">The completed count.</param>
/// <param name="Success">Whether the marking succeeded.</param>
/// <param name="Message">The result message.</param>
public sealed record MultiFileMarkRunResult(
    ushort InputValue,
    MultiFileMarkItem Item,
    int CompletedCount,
    bool Success,
    string Message)
{
    /// <summary>
    /// Whether the result was persisted successfully.
    /// </summary>
    public bool PersistenceSucceeded { get; init; } = true;

    /// <summary>
    /// Whether post-processing succeeded.
    /// </summary>
    public bool PostProcessingSucceeded { get; init; } = true;

    /// <summary>
    /// Whether the completion signal was sent successfully.
    /// </summary>
    public bool CompletionSignalSucceeded { get; init; } = true;

    /// <summary>
    /// Whether the run may continue automatically.
    /// </summary>
    public bool CanContinueAutomatically =>
        Success && PersistenceSucceeded && PostProcessingSucceeded && CompletionSignalSucceeded;
};
