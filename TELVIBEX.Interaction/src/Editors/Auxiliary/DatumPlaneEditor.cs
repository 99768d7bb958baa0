using TELVIBEX.Core.Auxiliary;

namespace TELVIBEX.Interaction.Editors.Auxiliary;

/// <summary>
/// 辅助模块 DatumPlane（副 DatumPlane）对象编辑器。
/// 
/// 设计要点：
/// - 副 DatumPlane 常驻，不参与选中/拖拽 → 不需要 MovingObject / Dragging* 等系列；
/// - 副 DatumPlane 作用是给“工坐标”使用的“工作平面（XY）”的坐标原点偏移量。
/// 本编辑器只提供“属性面板 + 右键菜单项（设置工坐标系）”。
/// </summary>
public sealed class DatumPlaneEditor : Editor<DatumPlane>
{
    /// <summary>
    /// Only a property panel and one context-menu command are set up here; no move or drag handling
    /// is registered.
    /// </summary>
    protected override void OnStart()
    {
        CreatePanel<DatumPlanePropertyPanel>(Entity);
    }

    /// <summary>
    /// Adds a single entry, the command that sets the working plane from this datum plane.
    /// </summary>
    public override void EnrichContextMenu(ContextMenuItems itemList)
    {
        itemList.AddCommand(AuxiliaryCommands.SetWorkingPlaneToDatumPlane);
    }

    [AutoRegister]
    internal static void Register()
    {
        RegisterEditor<DatumPlaneEditor>();
    }
}
