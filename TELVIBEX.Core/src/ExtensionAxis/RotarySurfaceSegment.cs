using TELVIBEX.Core.Laser;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>一次旋转动作：先切削（或移动到入口），再绕 A 轴转动 MoveAfterDegrees。</summary>
public sealed class RotarySurfaceSegment
{
    /// <summary>这次切削结束后应绕 A 轴转动的角度。</summary>
    public double MoveAfterDegrees { get; internal set; }

    /// <summary>为真时没有激光输出，只做空移。</summary>
    public bool MotionOnly { get; init; }

    /// <summary>此段的标签，供日志和进度显示。</summary>
    public string Label { get; init; }

    /// <summary>此段所在的角位置（度）。</summary>
    public double AngleDegrees { get; init; }

    /// <summary>此段包含的笔组。</summary>
    public List<TELVIBEXPenGroup> Groups { get; init; } = new List<TELVIBEXPenGroup>();

    /// <summary>产生此段的源组索引。</summary>
    internal IReadOnlyList<int> SourceGroupIndices { get; init; } = Array.Empty<int>();
}
