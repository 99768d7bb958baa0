/*
 * Wraps a native BRepCheck_Vertex result, adding a typed pointer view, a factory from an existing
 * native pointer, and Tolerance, which returns a double from one native call.
 */
using System;
using opencascade;
namespace TELVIBEX.Occt
{
    public sealed unsafe partial class BRepCheck_Vertex : BRepCheck_Result
    {
        public new global::BRepCheck_Vertex* NativeInstance
        {
            get
            {
                return (global::BRepCheck_Vertex*) _NativeInstance;
            }
        }
        public double Tolerance()
        {
            var __ret = (double) Module1.aktl((global::BRepCheck_Vertex*) _NativeInstance);
            GC.KeepAlive(this);
            return __ret;
        }
        public static new BRepCheck_Vertex CreateDowncasted(global::BRepCheck_Vertex* instance)
        {
            return new BRepCheck_Vertex(instance);
        }
    }
}
