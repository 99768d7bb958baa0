/*
 * Contract for a relief auxiliary session: it runs pen groups, moves the mechanical axis by
 * millimetres, stops, and is disposed asynchronously.
 */
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// 浮雕控件离线标刻、预览和点动是一次独立的辅助事务，不复用内容产物执行会话。
/// 创建、执行和释放全部由创建它的 UI/控制线程持有，避免异步工厂跨线程后无法释放连接。
/// 红光和数控偏移属于这次事务的期望状态，需要在创建时取得。
/// </summary>
public interface IReliefAuxiliarySession : IAsyncDisposable
{
    Task<bool> ExecuteAsync(IReadOnlyList<TELVIBEXPenGroup> groups, CancellationToken ct);
    Task MoveMechanicalByMmAsync(double deltaMm, CancellationToken ct);
    Task StopAsync();
}
