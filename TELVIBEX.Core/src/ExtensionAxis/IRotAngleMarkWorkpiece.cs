/*
 * Describes one block of a chunked marking job: its item list, the index of its last output item
 * and a per-item mark call, while the controller handles angles, counts and boundaries. The
 * default overload with a positioning callback runs that callback and then the plain MarkAsync.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// 分块打标中的一块工件。业务侧负责该块图样的准备与清理；
/// 控制器只管理角度、计数和边界。
/// </summary>
public interface IRotAngleMarkWorkpiece : System.IDisposable
{
    /// <summary>出图顺序和总数。ByGraphic 时各项角度为相对增量。</summary>
    IReadOnlyList<RotAngleMarkItem> Items { get; }
    /// <summary>最后一个出图项的序号；小于 0 表示无可打项。</summary>
    int LastOutputItemIndex { get; }
    /// <summary>打标该图；completesWorkpiece 表示这是本块的最后一项。</summary>
    Task<bool> MarkAsync(int itemIndex, bool completesWorkpiece, CancellationToken ct);

    /// <summary>块内存在已确认的输出。默认 true。</summary>
    bool HasConfirmedOutput => true;

    /// <summary>为 true 时即使之后取消/失败，本块仍算完成一轮。默认 false。</summary>
    bool CompletedOutputConfirmed => false;

    /// <summary>
    /// 先执行定位步骤，再打标该图。
    /// </summary>
    async Task<bool> MarkAsync(int itemIndex, bool completesWorkpiece, System.Func<CancellationToken, Task> position, CancellationToken ct)
    {
        // A null callback skips positioning. Both steps get the same token, so cancellation during
        // the move stops the run before marking.
        if (position != null)
            await position(ct);
        return await MarkAsync(itemIndex, completesWorkpiece, ct);
    }
}
