namespace TELVIBEX.Window.SystemParameters;

/// <summary>
///配合Mm3d自动打标的相关设置
/// </summary>
internal sealed record Mm3dAutoMarkOptions(
    bool Enabled = false,
    double DelaySeconds = 0,
    bool LimitCount = false,
    int Count = 1);
