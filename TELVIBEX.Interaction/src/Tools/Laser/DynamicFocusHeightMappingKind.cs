namespace TELVIBEX.Interaction.Tools.Laser;

/// <summary>
/// 动态聚焦高度映射模型。
/// <para><see cref="UncalibratedZero"/> — 未接校准文件，后备值为 0，不是物理真值。</para>
/// </summary>
public enum DynamicFocusHeightMappingKind
{
    /// <summary>
    /// Zero is the enum default, so an unset field falls back to this uncalibrated kind.
    /// </summary>
    UncalibratedZero = 0,
    /// <summary>基于 STF 表的分段线性映射</summary>
    Mm3dStfPiecewiseLinear = 1,
    /// <summary>无 STF 时的二次后备公式</summary>
    LegacyQuadratic = 2,
}
