/*
 * Wraps a native surface finder. Each Init overload passes a shape and options to Module1.alic.
 * Found, Tolerance, ToleranceReached and Existed each query the same native object through their
 * own Module1 call. Construction only takes an existing pointer, which is not owned unless
 * deleteOnFinalize is true, and FindSurfaceBase handles release.
 */
namespace TELVIBEX.Occt
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;

    public sealed class BRepLib_FindSurface : TELVIBEX.Occt.FindSurfaceBase
    {
        /// <summary>
        /// Public and non-owning, so the native finder must outlive this wrapper.
        /// </summary>
        public unsafe BRepLib_FindSurface(global::BRepLib_FindSurface* nativeInstance) : 
                base(nativeInstance, false)
        {
        }

        public unsafe BRepLib_FindSurface(global::BRepLib_FindSurface* nativeInstance, bool deleteOnFinalize) : 
                base(nativeInstance, deleteOnFinalize)
        {
        }
        
        public unsafe global::BRepLib_FindSurface* NativeInstance
        {
            get
            {
                return this._NativeInstance;
            }
        }
        
        public unsafe void Init(TELVIBEX.Occt.TopoDS_Shape S)
        {
            // With no tolerance given, -1 is passed, and OnlyPlane and OnlyClosed default to
            // false. All four overloads call the same Module1.alic entry point.
            Module1.alic(this._NativeInstance, S.NativeInstance, -1d, false, false);
            System.GC.KeepAlive(this);
        }

        public unsafe void Init(TELVIBEX.Occt.TopoDS_Shape S, double Tol)
        {
            Module1.alic(this._NativeInstance, S.NativeInstance, Tol, false, false);
            System.GC.KeepAlive(this);
        }

        public unsafe void Init(TELVIBEX.Occt.TopoDS_Shape S, double Tol, [MarshalAs(UnmanagedType.U1)] bool OnlyPlane)
        {
            Module1.alic(this._NativeInstance, S.NativeInstance, Tol, OnlyPlane, false);
            System.GC.KeepAlive(this);
        }

        public unsafe void Init(TELVIBEX.Occt.TopoDS_Shape S, double Tol, [MarshalAs(UnmanagedType.U1)] bool OnlyPlane, [MarshalAs(UnmanagedType.U1)] bool OnlyClosed)
        {
            Module1.alic(this._NativeInstance, S.NativeInstance, Tol, OnlyPlane, OnlyClosed);
            System.GC.KeepAlive(this);
        }

        public unsafe bool Found()
        {
            // Each query is followed by KeepAlive, so the wrapper and any native object it owns
            // stay alive until the Module1 call returns.
            bool ret = Module1.alib(this._NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }

        public unsafe double Tolerance()
        {
            double ret = Module1.alhz(this._NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }

        /// <summary>
        /// Tolerance and ToleranceReached are separate native calls, Module1.alhz and Module1.alhy,
        /// and neither is derived from the other here.
        /// </summary>
        public unsafe double ToleranceReached()
        {
            double ret = Module1.alhy(this._NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }

        public unsafe bool Existed()
        {
            bool ret = Module1.alhx(this._NativeInstance);
            System.GC.KeepAlive(this);
            return ret;
        }
    }
}
