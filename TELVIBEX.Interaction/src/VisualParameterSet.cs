using TELVIBEX.Common;

namespace TELVIBEX.Interaction;

/// <summary>
/// Settings of how the visuals are drawn. The settings page shows it beside the viewport set; no
/// visual reads a setting of its own yet, so it registers none.
/// </summary>
public sealed class VisualParameterSet : ParameterSet
{
}
