/*
 * Gives each Body an increasing sequence number when it newly joins the selection, so selected
 * bodies can be sorted by when they were picked. Shared static state holds the previous selection
 * and the number for each Body. HandleSelectionChanged compares every new selection against the
 * previous one, and GetOrder reads the stored number. Entities that are not bodies are ignored,
 * and Reset clears everything.
 */
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction;

/// <summary>
/// 选中顺序追踪器。
/// 记录每个 Body 被选中的时间戳，用于「按选中顺序排序」功能。
/// 选中顺序的本质是 Body 集合，因此按 Body 追踪，统一覆盖区域、片体等实体。
/// 拓扑刷新只重建实体和绘制对象，Body 与保留原 Shape 的组件仍是同一业务对象。
///
/// 选中事件与属性面板刷新使用同一 WorkspaceController.SelectionChanged 快照。</summary>
internal static class SelectionOrderTracker
{
    /// <summary>
    /// Entries are not removed on deselection. A body selected again later gets a new, larger
    /// number, while a body that stays selected keeps its old one.
    /// </summary>
    private static readonly Dictionary<Body, long> _OrderMap = [];
    private static readonly HashSet<Body> _PrevSelected = [];
    private static long _Counter;

    /// <summary>
    /// 获取 Body 的选中序号。序号越大表示选中时间越晚（越近）。
    /// </summary>
    public static long GetOrder(Body? body)
    {
        if (body is null)
        {
            // Null or unrecorded bodies get long.MaxValue, which places them after every recorded
            // body in an ascending sort.
            return long.MaxValue;
        }

        return _OrderMap.TryGetValue(body, out long order) ? order : long.MaxValue;
    }

    /// <summary>
    /// 辅助布局速览可能直接读取当前选择而没有经过常规选择变更通知。
    /// 在进入排序前同步该唯一事实源，保持速览状态与实际选择一致。
    /// </summary>
    public static void EnsureCurrentSelectionRecorded()
    {
        HandleSelectionChanged(InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities);
    }

    /// <summary>
    /// 重置所有选中顺序记录。
    /// </summary>
    public static void Reset()
    {
        _OrderMap.Clear();
        _PrevSelected.Clear();
        _Counter = 0;
    }

    /// <summary>
    /// 处理属性面板刷新事件，记录新选中的 Body。
    /// </summary>
    public static void HandleSelectionChanged(IReadOnlyList<InteractiveEntity>? selectedEntities)
    {
        if (selectedEntities is null)
        {
            return;
        }

        List<Body> currentSelected = [.. selectedEntities.OfType<Body>()];

        HashSet<Body> currentSet = new(currentSelected);
        // Example: with {A} selected before and [A, B, C] now, with the counter at 5, B gets 6 and
        // C gets 7, and A keeps its earlier number.
        foreach (Body body in currentSelected)
        {
            if (_PrevSelected.Contains(body))
            {
                continue;
            }

            _OrderMap[body] = ++_Counter;
        }

        // The previous set is replaced only after numbering, so the check above compares against
        // the selection as it was before this call.
        _PrevSelected.Clear();
        foreach (Body body in currentSet)
        {
            _ = _PrevSelected.Add(body);
        }
    }
}

/// <summary>
/// 选中实体排序封装。
/// 保留原有静态入口与行为，内部改为基于 WorkspaceController / VisualObjectManager 工作。
/// 实体的选中状态由 SelectionManager 单一事实源驱动。
/// </summary>
internal static class SelectionSortOverlayManager
{
    public static void HandleSelectionChanged(WorkspaceController workspaceController, IReadOnlyList<InteractiveEntity>? selectedEntities)
    {
        SelectionSortService.HandleSelectionChanged(selectedEntities);
    }
}
