namespace TELVIBEX.Interaction.Editors.Topology;

/// <summary>
/// NotHandled is distinct from Rejected: no handler acted, versus the change being refused.
/// </summary>
internal enum PreparedBodyApplyResult
{
    NotHandled,
    Rejected,
    Applied,
    /// <summary>
    /// The page's input could not be read into an edit; like Rejected, nothing is applied.
    /// </summary>
    Invalid
}
