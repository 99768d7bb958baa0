/*
 * Contracts for Tpm production marking: an output opens a session under an operation lease, and
 * the session runs pen-group layers and stops. TpmViewMode picks what is displayed.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Interaction.Dialogs.Tpm;

public interface ITpmMarkingSession : IAsyncDisposable
{
    /// <summary>在性能监视区间明确开始本次生产执行。验证、契约消息准备或硬件准备失败时必须分类，不能伪装成机械/控制器故障。</summary>
    Task<bool> ExecuteLayerAsync(IReadOnlyList<TELVIBEXPenGroup> groups, CancellationToken ct);
    /// <summary>安全停止本次标刻会话；调用必须可重复执行且能释放 SDK 设备上下文。</summary>
    Task StopAsync();
}

public interface ITpmMarkingOutput
{
    /// <summary>为生产运行准备标刻连接、安全检查和精确机械坐标校验。失败上下文必须能区分预检、运行时准备和 SDK 启动。</summary>
    Task<ITpmMarkingSession> OpenSessionAsync(IDisposable operationLease, CancellationToken ct);
}

public enum TpmViewMode
{
    Whole3D,
    /// <summary>
    /// Alias of Whole3D: both names have one value, so a switch can list only one of them.
    /// </summary>
    All = Whole3D,
    Layer3D,
    LayerXY
}
