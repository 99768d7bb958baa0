using TELVIBEX.Common;

namespace TELVIBEX.Interaction.Panels.Relief
{
    /// <summary>
    /// ViewModel for the <b>Relief (3D)</b> tab.
    /// </summary>
    public sealed partial class ReliefMarkPanelViewModel : BaseObject
    {
    }
}
