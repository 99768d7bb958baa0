using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// VectorShapePropertyPanel.xaml 的交互逻辑
    /// </summary>
    public partial class VectorShapePropertyPanel
    {
    }
}
