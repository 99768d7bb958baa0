/*
 * Serializable record of a 3D module's lens binding: an integer field size with an optional exact
 * override, plus optional source paths and SHA-256 hashes for a correction file and a .lens file.
 */
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Window;

/// <summary>
/// 三维模组的镜头绑定：整数幅面（mm）、可选的精确幅面，
/// 以及可选的镜头校正文件与镜头描述文件(.lens)来源路径与文件哈希。
/// </summary>
[SerializeType]
public sealed class ThreeDLensBinding
{
    /// <summary>
    /// For example, FieldSizeMm 110 with ExactFieldSizeMm 110.5 gives an effective size of 110.5;
    /// with the exact value null it gives 110.0.
    /// </summary>
    [SerializeMember] public int FieldSizeMm { get; set; }

    /// <summary>可选：精确幅面（mm）。若存在则 <see cref="EffectiveFieldSizeMm"/> 使用该值。</summary>
    [SerializeMember] public double? ExactFieldSizeMm { get; set; }

    /// <summary>有效幅面 mm：有精确值时用精确值，否则用整数 <see cref="FieldSizeMm"/>。</summary>
    public double EffectiveFieldSizeMm => ExactFieldSizeMm ?? FieldSizeMm;

    /// <summary>标定文件完整路径（可选）。</summary>
    [SerializeMember] public string CorrectionFilePath { get; set; } = string.Empty;

    /// <summary>标定文件 SHA-256。</summary>
    [SerializeMember] public string CorrectionFileSha256 { get; set; } = string.Empty;

    /// <summary>镜头描述文件（.lens）来源路径（可选）。</summary>
    [SerializeMember] public string LensFilePath { get; set; } = string.Empty;

    /// <summary>镜头描述文件 SHA-256。</summary>
    [SerializeMember] public string LensFileSha256 { get; set; } = string.Empty;
}
