using TELVIBEX.Interaction.Panels;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class ObjectEngravingPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
    {
    }
}
