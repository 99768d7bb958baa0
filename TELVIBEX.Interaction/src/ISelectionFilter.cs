using TELVIBEX.Interaction;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// 交互层可组合的选择过滤器接口。
/// </summary>
public interface ISelectionFilter
{
    /// <summary>
    /// 导出为 OCC 原生选择过滤器。
    /// </summary>
    SelectMgr_Filter GetNativeFilter();
}
