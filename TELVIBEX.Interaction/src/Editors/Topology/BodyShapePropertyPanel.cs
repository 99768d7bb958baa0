using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels;

namespace TELVIBEX.Interaction.Editors.Topology;

/// <summary>
/// A page that edits the structure of a body's shape. Apply-all captures it as a structure edit
/// (PropertyPageApplyAllState.Capture), and a topology hand-over rebuilds it instead of keeping it,
/// as it does the array page (PropertyTopologyHandoff). No page of this part derives from it.
/// </summary>
public abstract class BodyShapePropertyPanel : PropertyPanel
{
    internal abstract PropertyPageApplyAllState CaptureApplyAllStructure(Model owner);
}
