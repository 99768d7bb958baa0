/*
 * Selection filter over a fixed set of interactive objects. Each GetNativeFilter call creates a
 * new native instance filter and adds every stored object to it.
 */
namespace TELVIBEX.Interaction;

using TELVIBEX.Common;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Extensions;
using TELVIBEX.Interaction.Visual;

public class InstanceSelectionFilter : ISelectionFilter
{
    readonly AIS_InteractiveObject[] _Instances;

    public InstanceSelectionFilter(IEnumerable<AIS_InteractiveObject> instances)
    {
        // Copied to an array, so later changes to the source sequence do not alter the filter.
        _Instances = instances.ToArray();
    }

    public InstanceSelectionFilter(IEnumerable<VisualObject> instances)
    {
        _Instances = instances.Select((obj) => obj.AisObject).ToArray();
    }

    /// <inheritdoc />
    SelectMgr_Filter ISelectionFilter.GetNativeFilter()
    {
        var filter = new AISX_InstanceFilter();

        _Instances.ForEach(filter.Add);

        return filter;
    }
}
