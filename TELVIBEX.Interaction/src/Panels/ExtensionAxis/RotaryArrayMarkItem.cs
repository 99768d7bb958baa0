using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 阵列打标项：代表整个阵列的角度打标项。它本身不生成笔组（BuildItemTrackGroups 跳过它），
    /// 阵列的各单元按各自的打标项输出。
    /// </summary>
    public sealed class RotaryArrayMarkItem : RotAngleMarkItem
    {
    }
}
