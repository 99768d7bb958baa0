/*
 * Wraps a native surface-analysis tool. Its one operation here is static: it takes a
 * BRepAdaptor_Surface and returns an int continuity code computed natively. The ref constructor
 * borrows caller storage, while the pointer constructor takes ownership so the base class frees
 * the object on dispose.
 */
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt
{
    #pragma warning disable 1591

    /// <summary>
    /// <para>Tool - to do some analysis with a standard surface.</para>
    /// </summary>
    public sealed class BRepLProp_SurfaceTool : NativeSurfaceToolBase
    {
        /// <see cref="BRepLProp_SurfaceTool"/>
        public unsafe BRepLProp_SurfaceTool(ref global::BRepLProp_SurfaceTool nativeInstance) : base((global::BRepLProp_SurfaceTool*)Unsafe.AsPointer(ref nativeInstance), false)
        {
        }

        /// <see cref="BRepLProp_SurfaceTool"/>
        public unsafe BRepLProp_SurfaceTool(global::BRepLProp_SurfaceTool* nativeInstance) : base(nativeInstance, true)
        {
        }

        public unsafe global::BRepLProp_SurfaceTool* NativeInstance
        {
            get
            {
                return (global::BRepLProp_SurfaceTool*) _NativeInstance;
            }
        }

        /// <summary>
        /// Needs no tool instance, so there is no GC.KeepAlive(this). Reading S.NativeInstance on a
        /// null S throws NullReferenceException before the native call.
        /// </summary>
        public static unsafe int Continuity(BRepAdaptor_Surface S)
        {
            int ret = Module1.alkc(S.NativeInstance);
            
            return ret;
        }
    }
}
