
namespace TELVIBEX.Interaction;

/// <summary>
/// Workspace-specific usefulness of one normal 3D marking field size.
/// </summary>
internal sealed record NormalThreeDMarkingRange(
    double FieldMm,
    double? MinimumZ,
    double? MaximumZ,
    NormalThreeDMarkingRangeStatus Status,
    bool ShowForRelief = false);
