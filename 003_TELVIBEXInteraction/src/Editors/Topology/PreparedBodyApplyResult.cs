namespace TELVIBEX.Interaction.Editors.Topology;

/// <summary>
/// NotHandled is distinct from Rejected: no handler acted, versus the change being refused.
/// </summary>
internal enum PreparedBodyApplyResult
{
    NotHandled,
    Rejected,
    Applied
}
