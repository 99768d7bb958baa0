/*
 * Opens an ExtensionAxisPropertyPanel for the edited ExtensionAxis when editing starts, and
 * registers this editor through the AutoRegister hook.
 */
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Resources;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// 延伸轴编辑器
/// <para>对 <see cref="ExtensionAxis"/> 进行编辑。</para>
/// </summary>
public sealed class ExtensionAxisEditor : Editor<ExtensionAxis>
{
    protected override void OnStart()
    {
        CreatePanel<ExtensionAxisPropertyPanel>(Entity, 131072);
    }

    [AutoRegister]
    internal static void Register()
    {
        RegisterEditor<ExtensionAxisEditor>();
    }
}
