/*
 * Wraps native Graphic3d_DataStructureManager pointers and picks the managed class to use for a
 * raw pointer.
 */
namespace TELVIBEX.Occt;
using static Module1;
    
public class Graphic3d_DataStructureManager : Standard_Transient
{
    protected Graphic3d_DataStructureManager() { }

    public unsafe Graphic3d_DataStructureManager(global::Graphic3d_DataStructureManager* nativeInstance) : base(
        (global::Standard_Transient*)nativeInstance)
    {
    }

    public unsafe Graphic3d_DataStructureManager(global::Graphic3d_DataStructureManager* nativeInstance,
        bool is_owner_) : base((global::Standard_Transient*)nativeInstance)
    {
    }

    public unsafe global::Graphic3d_DataStructureManager* NativeInstance =>
        (global::Graphic3d_DataStructureManager*)_NativeInstance;

    public static unsafe Graphic3d_DataStructureManager CreateDowncasted(
        global::Graphic3d_DataStructureManager* instance)
    {
        if (instance == null) return null;
        // When ajbs, given the pointer and the result of aolg, returns true, the pointer is
        // reinterpreted and wrapped as Graphic3d_CView; any other non-null pointer gets the plain
        // wrapper, and null yields null.
        if (ajbs((global::Standard_Transient*)instance, aolg()))
        {
            return new Graphic3d_CView((global::Graphic3d_CView*)instance);
        }

        return new Graphic3d_DataStructureManager(instance);
    }
}
