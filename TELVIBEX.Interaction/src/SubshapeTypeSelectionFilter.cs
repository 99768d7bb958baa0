/*
 * Restricts selection to one subshape type by converting the stored SubshapeType to its TopAbs
 * value and wrapping it in a native shape-type filter.
 */
using TELVIBEX.Core;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// 子形状类型过滤器
/// </summary>
public sealed class SubshapeTypeSelectionFilter : ISelectionFilter
{
    private readonly SubshapeType _SubshapeType;

    public SubshapeTypeSelectionFilter(SubshapeType subshapeType)
    {
        _SubshapeType = subshapeType; 
    }

    SelectMgr_Filter ISelectionFilter.GetNativeFilter()
    {
        return new StdSelect_ShapeTypeFilter(_SubshapeType.ToTopAbs());
    }
}
