using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>启动时冻结的一条抛光线及其几何请求缓存键。</summary>
internal sealed record ReliefPolishingExecutionSource(
    Body Owner,
    ReliefPolishingCurve Curve,
    Trsf Pose,
    int SourceSlot,
    int OwnerSlot = -1);
