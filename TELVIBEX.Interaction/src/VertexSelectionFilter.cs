/*
 * Restricts selection to vertices, returning a new native shape-type filter for TopAbs_VERTEX each
 * time one is requested.
 */
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

public sealed class VertexSelectionFilter : ISelectionFilter
{
    public enum VertexType
    {
        All,
    }

    private readonly VertexType _VertexType;

    public VertexSelectionFilter(VertexType vertexType)
    {
        _VertexType = vertexType;
    }

    SelectMgr_Filter ISelectionFilter.GetNativeFilter()
    {
        return new StdSelect_ShapeTypeFilter(TopAbs_ShapeEnum.TopAbs_VERTEX);
    }
}
