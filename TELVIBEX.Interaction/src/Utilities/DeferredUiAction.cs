using System;

namespace TELVIBEX.Interaction.Utilities;

/// <summary>
/// 延迟 UI 动作：确保异步加载完成后，若动作已被取消、宿主已关闭或目标对象已变化，则不再执行回填与后续 UI 操作。
/// </summary>
internal sealed class DeferredUiAction
{
    private long _Generation;

    /// <summary>
    /// 调度一个延迟的 UI 动作。
    /// </summary>
    /// <param name="schedule">排队到 UI 线程的回调，通常为 Dispatcher.BeginInvoke。</param>
    /// <param name="canExecute">执行前检查，返回 false 则取消本次调度。</param>
    /// <param name="action">实际执行的回调。</param>
    public void Schedule(Action<Action> schedule, Func<bool> canExecute, Action action)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        ArgumentNullException.ThrowIfNull(canExecute);
        ArgumentNullException.ThrowIfNull(action);
        // Each call bumps the generation, so a callback still queued from an earlier call, or from
        // before Cancel, sees a newer value and does nothing.
        var generation = ++_Generation;
        schedule(() =>
        {
            // 排队期间若用户又选择了其它条目或宿主已关闭，则放弃执行。
            if (generation != _Generation || !canExecute())
                return;
            action();
        });
    }

    /// <summary>
    /// 取消尚未执行的调度动作。
    /// </summary>
    public void Cancel() => ++_Generation;
}
