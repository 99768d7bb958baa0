/*
 * Ties InputPort selections to an editor whose start creates an InputPortPropertyPanel bound to
 * the selected entity; Register is marked for automatic registration.
 */
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Auxiliary;
using TELVIBEX.Interaction.Panels;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    /// <summary>
    /// 输入端口编辑器。当 <see cref="InputPort"/> 在主绘图区被选中时，创建并显示
    /// <c>InputPortPropertyPanel</c>。
    /// </summary>
    public sealed class InputPortEditor : Editor<InputPort>
    {
        protected override void OnStart()
        {
            CreatePanel<InputPortPropertyPanel>(Entity);
        }

        [AutoRegister]
        internal static void Register()
        {
            RegisterEditor<InputPortEditor>();
        }
    }
}
