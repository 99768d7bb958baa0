/*
 * Wraps a native curve-on-surface checker. Init and Perform go through Module1, while the status,
 * parallel flag, maximum distance and maximum parameter are read or written directly in native
 * memory at fixed byte offsets. Those offsets must match the native object's layout. Every member
 * assumes _NativeInstance is not null.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public sealed partial class BRepLib_CheckCurveOnSurface : TELVIBEX.Occt.CheckCurveOnSurfaceBase
    {
        internal unsafe BRepLib_CheckCurveOnSurface(global::BRepLib_CheckCurveOnSurface* nativeInstance) : 
                base(nativeInstance, false)
        {
        }

        internal unsafe BRepLib_CheckCurveOnSurface(global::BRepLib_CheckCurveOnSurface* nativeInstance, bool deleteOnFinalize) : 
                base(nativeInstance, deleteOnFinalize)
        {
        }
        
        internal unsafe global::BRepLib_CheckCurveOnSurface* NativeInstance
        {
            get
            {
                return this._NativeInstance;
            }
        }
        
        public unsafe void Init(TELVIBEX.Occt.TopoDS_Edge theEdge, TELVIBEX.Occt.TopoDS_Face theFace)
        {
            // Passes the edge and face pointers along with this checker's own pointer. A null edge
            // or face wrapper throws before the native call.
            Module1.alih(this._NativeInstance, theEdge.NativeInstance, theFace.NativeInstance);
            System.GC.KeepAlive(this);
        }

        public unsafe void Perform()
        {
            Module1.alig(this._NativeInstance);
            System.GC.KeepAlive(this);
        }

        public unsafe bool IsDone()
        {
            // Reads the same int at offset 4 as ErrorStatus, so IsDone is true exactly when
            // ErrorStatus returns 0.
            bool ret = (*((int*)(((nint)(this._NativeInstance) + 4))) == 0);
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Writes the flag straight into the byte at offset 48, which IsParallel reads back,
        /// without calling Module1.
        /// </summary>
        public unsafe void SetParallel([MarshalAs(UnmanagedType.U1)] bool theIsParallel)
        {
            *((bool*)(((nint)(this._NativeInstance) + 48))) = theIsParallel;
            System.GC.KeepAlive(this);
        }

        public unsafe bool IsParallel()
        {
            // Any nonzero byte reads as true, so a stored native value other than 0 or 1 still
            // reports parallel.
            bool ret = *((byte*)(((nint)(this._NativeInstance) + 48))) != 0;
            System.GC.KeepAlive(this);
            return ret;
        }

        public unsafe int ErrorStatus()
        {
            int ret = *((int*)(((nint)(this._NativeInstance) + 4)));
            System.GC.KeepAlive(this);
            return ret;
        }

        public unsafe double MaxDistance()
        {
            // MaxDistance and MaxParameter are adjacent doubles at offsets 8 and 16. Reading
            // either on a released wrapper dereferences an address near zero.
            double ret = *((double*)(((nint)(this._NativeInstance) + 8)));
            System.GC.KeepAlive(this);
            return ret;
        }

        public unsafe double MaxParameter()
        {
            double ret = *((double*)(((nint)(this._NativeInstance) + 16)));
            System.GC.KeepAlive(this);
            return ret;
        }
    }
}
