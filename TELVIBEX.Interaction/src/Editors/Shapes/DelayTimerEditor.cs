/*
 * Registers an editor for DelayTimer entities that, on start, opens a DelayTimerPropertyPanel as
 * the primary object panel.
 */
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// 延迟计时器编辑器。
    /// </summary>
    public sealed class DelayTimerEditor : Editor<DelayTimer>
    {
        protected override void OnStart()
        {
            CreatePanel<DelayTimerPropertyPanel>(Entity,
                Presentation.PropertiesPanelType.PrimaryObjectPanel);
        }

        [AutoRegister]
        internal static void Register() => RegisterEditor<DelayTimerEditor>();
    }
}
