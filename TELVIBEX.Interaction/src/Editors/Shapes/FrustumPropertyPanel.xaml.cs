/*
 * Declares the panel as a PropertyPanel with a parameterless constructor.
 */
using System.Windows.Controls;
using TELVIBEX.Interaction.Panels;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class FrustumPropertyPanel : PropertyPanel
{
    public FrustumPropertyPanel()
    {
    }
}
