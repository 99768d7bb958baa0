namespace TELVIBEX.Window;

/// <summary>
/// The Windows displays a stationary CC3D positioning needs attached while it runs: all of them,
/// or those needed before a given input mask. No file names such a display, so none is required:
/// both lists are empty and only the other clauses of the safety checks decide.
/// </summary>
internal static class StationaryCC3DDisplayAvailability
{
    internal static IReadOnlyList<string> AllRequired { get; } = [];

    internal static IReadOnlyList<string> RequiredBefore(ushort mask) => AllRequired;
}
