/*
 * Internal snapshot of a mark operation's progress, timing and error details.
 */
namespace SOLROVIA.PlanarMarking.Sdk;

internal sealed record MarkOperationStatusDto(
    MarkOperationState State,
    int CompletedUnits,
    int TotalUnits,
    string? Message,
    double DurationMilliseconds,
    string? ErrorCode,
    string? ErrorMessage
)
{
    /// <summary>
    /// Stays false unless set explicitly.
    /// </summary>
    public bool PhysicalMarkCompleted { get; init; }
}
