/*
 * Exposes the base class's native pointer as a native evolved-shape builder and adds no calls of
 * its own.
 */
namespace TELVIBEX.Occt
{
    using System.Runtime.CompilerServices;
    
    public sealed unsafe class BRepOffsetAPI_MakeEvolved : global::TELVIBEX.Occt.BRepBuilderAPI_MakeShape
    {
        public new global::BRepOffsetAPI_MakeEvolved* NativeInstance
        {
            get
            {
                return ((global::BRepOffsetAPI_MakeEvolved*)(_NativeInstance));
            }
        }
    }
}
