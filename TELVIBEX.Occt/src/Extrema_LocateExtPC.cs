/*
 * Wraps a native Extrema_LocateExtPC through LocateExtPCNativeBase. Initialize passes an
 * Adaptor3d_Curve pointer, a parameter range and a function tolerance to Module1.amhq. IsDone,
 * SquareDistance and IsMin forward the same pointer to their own entry points. Neither constructor
 * takes ownership.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public sealed class Extrema_LocateExtPC : LocateExtPCNativeBase
	{
	    public unsafe Extrema_LocateExtPC(global::Extrema_LocateExtPC* nativeInstance) : base(nativeInstance, false)
	    {
	    }
	    /// <summary>
	    /// Borrowed reference: Dispose only detaches, and the caller must delete the object.
	    /// </summary>
	    public unsafe Extrema_LocateExtPC(ref global::Extrema_LocateExtPC nativeInstance) : base((global::Extrema_LocateExtPC*) System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
	    {
	    }
	    public unsafe global::Extrema_LocateExtPC* NativeInstance
	    {
	        get { return _NativeInstance; }
	    }
	    public unsafe void Initialize(Adaptor3d_Curve C, double Umin, double Usup, double TolF)
	    {
	        // The bounds and TolF pass unchanged; any check on them happens natively, not here.
	        Module1.amhq(_NativeInstance, C.NativeInstance, Umin, Usup, TolF);
	        System.GC.KeepAlive(this);
	    }
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsDone()
	    {
	        bool ret = Module1.amho(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }
	    public unsafe double SquareDistance()
	    {
	        // Forwarded without checking IsDone, so the value is whatever Module1.amhn returns in
	        // the current state.
	        double ret = Module1.amhn(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsMin()
	    {
	        bool ret = Module1.amhm(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }

	}
}
