/*
 * Wraps a native vertex inspector whose base class stores the pointer as the global
 * BRepBuilderAPI_VertexInspector type; NativeInstance casts it back to the nested type.
 * ClearResList and Inspect forward straight to native code.
 */
namespace TELVIBEX.Occt;

public unsafe sealed partial class BRepBuilderAPI_VertexInspector : VertexInspectorBase
{
    /// <summary>
    /// Casts the nested pointer type to the global one the base expects. deleteOnFinalize is false,
    /// so the wrapper does not own the object.
    /// </summary>
    public BRepBuilderAPI_VertexInspector(BRepBuilderAPI_VertexInspector.BRepBuilderAPI_VertexInspector_* nativeInstance)
        : base((global::BRepBuilderAPI_VertexInspector*)nativeInstance, false)
    { }
    public BRepBuilderAPI_VertexInspector(BRepBuilderAPI_VertexInspector.BRepBuilderAPI_VertexInspector_* nativeInstance, bool deleteOnFinalize)
        : base((global::BRepBuilderAPI_VertexInspector*)nativeInstance, deleteOnFinalize)
    { }
    public BRepBuilderAPI_VertexInspector.BRepBuilderAPI_VertexInspector_* NativeInstance
    {
        get { return (BRepBuilderAPI_VertexInspector.BRepBuilderAPI_VertexInspector_*)_NativeInstance; }
    }

    public void ClearResList()
    {
        Module1.BRepBuilderAPI_VertexInspector_ClearResList(NativeInstance);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Passes theTarget unchanged and returns the native action value as is.
    /// </summary>
    public NCollection_CellFilter_Action Inspect(int theTarget)
    {
        var __ret = Module1.BRepBuilderAPI_VertexInspector_Inspect(NativeInstance, theTarget);
        GC.KeepAlive(this);
        return __ret;
    }
}
