/*
 * A typed wrapper over a native BRepCheck_Solid result, adding only a cast of the base pointer and
 * a factory that wraps an existing native instance.
 */
using opencascade;
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class BRepCheck_Solid : BRepCheck_Result
    {
        public new global::BRepCheck_Solid* NativeInstance
        {
            get
            {
                return (global::BRepCheck_Solid*) _NativeInstance;
            }
        }
        public static new BRepCheck_Solid CreateDowncasted(global::BRepCheck_Solid* instance)
        {
            return new BRepCheck_Solid(instance);
        }
    }
}
