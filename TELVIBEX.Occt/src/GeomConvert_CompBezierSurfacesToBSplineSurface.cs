/*
 * Wraps a native GeomConvert_CompBezierSurfacesToBSplineSurface pointer and reads three results
 * from it. The two degrees are taken straight from the object's leading int fields, and the done
 * flag is fetched through a native call.
 */
using System;

namespace TELVIBEX.Occt
{
    public sealed unsafe class GeomConvert_CompBezierSurfacesToBSplineSurface : CompBezierSurfacesHandle
    {
        public GeomConvert_CompBezierSurfacesToBSplineSurface(global::GeomConvert_CompBezierSurfacesToBSplineSurface* nativeInstance) : base(nativeInstance, false)
        {
        }

        public GeomConvert_CompBezierSurfacesToBSplineSurface(global::GeomConvert_CompBezierSurfacesToBSplineSurface* nativeInstance, bool destroyNativeInstance) : base(nativeInstance, destroyNativeInstance)
        {
        }
        public new global::GeomConvert_CompBezierSurfacesToBSplineSurface* NativeInstance => (global::GeomConvert_CompBezierSurfacesToBSplineSurface*)_NativeInstance;
        public int UDegree()
        {
            // UDegree is the first int of the native object and VDegree the second, so both reads
            // depend on that memory layout.
            int ret = ((int*)_NativeInstance)[0];
            // KeepAlive holds the wrapper reachable until after the raw read.
            GC.KeepAlive(this);
            return ret;
        }

        public int VDegree()
        {
            int ret = ((int*)_NativeInstance)[1];
            GC.KeepAlive(this);
            return ret;
        }

        public bool IsDone()
        {
            // Unlike the degrees, this flag comes from a call into Module1 rather than a field
            // read.
            bool ret = Module1.anze((global::GeomConvert_CompBezierSurfacesToBSplineSurface*)_NativeInstance);
            GC.KeepAlive(this);
            return ret;
        }
    }
}
