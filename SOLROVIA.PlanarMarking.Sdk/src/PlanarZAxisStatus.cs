/*
 * Immutable Z-axis status snapshot with its position in millimetres.
 */
namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// Error code and message default to null.
/// </summary>
public sealed record PlanarZAxisStatus(
    PlanarZAxisOperationState State,
    double PositionMm,
    bool RequiresHome,
    bool PhysicalReferenceConfirmed,
    string? ErrorCode = null,
    string? ErrorMessage = null);
