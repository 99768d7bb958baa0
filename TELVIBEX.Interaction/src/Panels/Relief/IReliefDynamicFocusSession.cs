using TELVIBEX.Core.Laser;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>One physical CC3D engraving session. Layers must execute sequentially.</summary>
public interface IReliefDynamicFocusSession : IAsyncDisposable
{
    /// <summary>Firmware XY FIELDSIZE for the active galvo lens.</summary>
    double FieldSizeMm { get; }

    /// <summary>Whether the controlled session has a mechanical Z stage.</summary>
    bool HasMechanicalStage => false;

    /// <summary>Confirmed mechanical Z relative to top and bottom focus records.</summary>
    double? ConfirmedMechanicalTravelMm => null;

    /// <summary>Execute one ordered layer. Do not switch layers by sending a new EXIT/connection.</summary>
    Task<bool> ExecuteLayerAsync(IReadOnlyList<TELVIBEXPenGroup> penGroups,
        ReliefDynamicFocusLayerPlan focusPlan,
        CancellationToken cancellationToken);

    /// <summary>Mechanically move verified vertically; the stage compensates XY for the fixed catoptric pitch.</summary>
    Task MoveMechanicalByMmAsync(double deltaMm,
        CancellationToken cancellationToken) =>
        throw new NotSupportedException(
            "当前 CC3D 会话未配置机械 Z 联动。请使用光学聚焦高度或手动定位，不能调用 V3 轴驱动。");

    /// <summary>Reject a job whose top-surface focus mechanical Z differs from the live session.</summary>
    Task VerifyInitialMechanicalPositionAsync(
        double expectedMm, CancellationToken cancellationToken) =>
        throw new NotSupportedException(
            "当前 CC3D 会话不能核对顶面对焦记录的机械 Z 位置。");

    /// <summary>Stop and invalidate the current command queue/session.</summary>
    Task StopAsync();
}
