/*
 * Intermediate base for shape-modifying builders; it only retypes the stored command pointer for
 * subclasses such as Copy and NurbsConvert.
 */
namespace TELVIBEX.Occt;

public unsafe partial class BRepBuilderAPI_ModifyShape : BRepBuilderAPI_MakeShape
{
    public new BRepBuilderAPI_ModifyShape.BRepBuilderAPI_ModifyShape_* NativeInstance
    {
        get { return (BRepBuilderAPI_ModifyShape.BRepBuilderAPI_ModifyShape_*)_NativeInstance; }
    }
}
