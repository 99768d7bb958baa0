using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// 机械 Z 程序零点要在同一条机器命令链中完成三段事务：记录当前机械坐标、
/// 提交旋转偏移并将程序零点移到这台目标相对机械零点。若这些步骤由小面板
/// 分别调用硬件层，停止/E-STOP 或另一控制入口很容易篡改其中一段。运行态契约
/// 先验证配置这项外部状态，再把整个事务交回 Laser 控制链原子执行，避免重复设置
/// XY/Z 偏移造成程序零点第二次偏移。
/// </summary>
public interface IMechanicalZProgramRuntime
{
    /// <summary>读取当前控制上下文中的机械 Z 坐标；未连接、连接中、完整性未知或坐标轴不是 Z 均按系统错误处理，界面不得回退旧缓存。</summary>
    Task<MechanicalZPositionSample> ReadMechanicalPositionAsync(ExtensionAxisConfig config, CancellationToken ct);

    /// <summary>确认前读取与实际操控完全相同的命令产物；任何 offset、Settings、方向或偏移实例变化都视为目标已经改变。在不修改正常显示/归档基线的情况下，按同一命令参数/求值上下文结算该 offset，并用 RELATIVE 程序 transform.Position 验证等价；正在运行/暂停/加载/机械执行中或验证失败时必须拒绝。</summary>
    MechanicalZCoordinateReference GetCoordinateReference(ExtensionAxisConfig config);

    /// <summary>重新读取 Z 轴 offset 当前事实，判断确认时使用的产物是否仍是上述 reference。调用者必须在同一 UI/控制线程的发送门控内调用它；任何 offset、Settings、方向、对象身份变化都返回 false。</summary>
    bool IsCoordinateReferenceCurrent(ExtensionAxisConfig config, MechanicalZCoordinateReference reference);

    /// <summary>在发送门控内读取当前机械坐标并取得 offset 交易快照；返回的函数应在未修改原 offset 的情况下写入完整目标快照，由 Laser 控制链提交完整交易。MP 路径必须一次生成并发送完整 MPS 快照/命令链，并由 Laser 观察确认最后一条命令已发出后返回；LMC 缺 Z 或暂停注入不完整时抛失败，调用方只能停止。</summary>
    Task CommitProgramZeroAsync(ExtensionAxisConfig config,
        Func<MechanicalZProgramCommit, Task> prepareAndCommit,
        CancellationToken ct);

    /// <summary>仅点动/点位速度运动到机械坐标；不得依赖几何工具的速度面板或当前 UI 缓存。调用者必须证明该 reference 已绑定正在慢速确认的完整 offset 快照。</summary>
    Task MoveToAtSpeedAsync(ExtensionAxisConfig config, double mechanicalMm, double speedPercent,
        MechanicalZCoordinateReference reference, CancellationToken ct);

    /// <summary>相对移动仍属于小面板当前坐标的控制动作；由运行态契约按 Z 轴范围处理。血缘版本把执行也绑在同一运行态发送门控下，不能再退回无门控版本。</summary>
    Task JogAtSpeedAsync(ExtensionAxisConfig config, double deltaMm, double speedPercent,
        MechanicalZCoordinateReference reference, CancellationToken ct);
}
