/*
 * Merges several selection filters into one native OR filter, so passing any child filter makes an
 * object selectable.
 */
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

public sealed class OrSelectionFilter : ISelectionFilter
{
    private readonly ISelectionFilter[] _Filters;

    public OrSelectionFilter(params ISelectionFilter[] filters)
    {
        _Filters = filters;
    }

    SelectMgr_Filter ISelectionFilter.GetNativeFilter()
    {
        var f = new SelectMgr_OrFilter();
        // Each call creates a new native OR filter and adds the children's native filters in array
        // order.
        foreach (var filter in _Filters)
        {
            f.Add(filter.GetNativeFilter());
        }
        return f;
    }
}
