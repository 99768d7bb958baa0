/*
 * Merges several selection filters into one native AND filter, so an object must pass every child
 * filter to be selectable.
 */
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

public sealed class AndSelectionFilter : ISelectionFilter
{
    private readonly ISelectionFilter[] _Filters;

    public AndSelectionFilter(params ISelectionFilter[] filters)
    {
        _Filters = filters;
    }

    SelectMgr_Filter ISelectionFilter.GetNativeFilter()
    {
        var f = new SelectMgr_AndFilter();
        // Children are added in array order, each asked for its own native filter.
        foreach (var filter in _Filters)
        {
            f.Add(filter.GetNativeFilter());
        }
        return f;
    }
}
