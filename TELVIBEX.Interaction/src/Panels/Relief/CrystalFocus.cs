/*
 * Reasons a crystal surface focus cannot be set: bad refraction index, crystal or first layer,
 * model or depth out of range, Z axis offline, travel beyond limits. Also the events that
 * invalidate a set focus.
 */
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Panels.Relief;

public enum CrystalSurfaceFocusIssue
{
    InvalidRefractionIndex,
    InvalidCrystal,
    InvalidFirstLayer,
    ModelOutsideCrystal,
    DepthNotPositive,
    DepthBeyondCrystal,
    /// <summary>外部 Z 轴离线时单晶面聚焦无法验证坐标换算，禁止将整晶厚光路写过清晰表面。</summary>
    ZAxisUnavailable,
    TravelBeyondLimits
}

public enum CrystalSurfaceFocusInvalidation
{
    None,
    ZMoved,
    CrystalChanged,
    PlanInputsChanged,
    JobStarted,
    MoveInterrupted,
    Cleared
}
