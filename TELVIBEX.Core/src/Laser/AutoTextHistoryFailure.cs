namespace TELVIBEX.Core.Laser;

/// <summary>
/// Describes a history write that failed after hardware transfer completed.
/// </summary>
internal sealed record AutoTextHistoryFailure(
    string FilePath,
    Exception Error);
