/*
 * Exposes a native Extrema_LocEPCOfLocateExtPC2d through LocEPC2dNativeBase. Initialize sends an
 * Adaptor2d_Curve2d pointer, a parameter range and a tolerance to Module1.amhj. IsDone,
 * SquareDistance and IsMin each read back through their own entry point. Both constructors pass
 * false for ownership.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public sealed class Extrema_LocEPCOfLocateExtPC2d : LocEPC2dNativeBase
	{
	    public unsafe Extrema_LocEPCOfLocateExtPC2d(global::Extrema_LocEPCOfLocateExtPC2d* nativeInstance) : base(nativeInstance, false)
	    {
	    }
	    /// <summary>
	    /// Borrowed reference: Dispose only detaches, and the caller keeps ownership.
	    /// </summary>
	    public unsafe Extrema_LocEPCOfLocateExtPC2d(ref global::Extrema_LocEPCOfLocateExtPC2d nativeInstance) : base((global::Extrema_LocEPCOfLocateExtPC2d*) System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
	    {
	    }
	    public unsafe global::Extrema_LocEPCOfLocateExtPC2d* NativeInstance
	    {
	        get { return _NativeInstance; }
	    }
	    public unsafe void Initialize(Adaptor2d_Curve2d C, double Umin, double Usup, double TolU)
	    {
	        // Bounds and tolerance are forwarded as given; no ordering or sign check happens in
	        // this wrapper.
	        Module1.amhj(_NativeInstance, C.NativeInstance, Umin, Usup, TolU);
	        System.GC.KeepAlive(this);
	    }
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsDone()
	    {
	        bool ret = Module1.amhh(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }
	    public unsafe double SquareDistance()
	    {
	        double ret = Module1.amhg(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsMin()
	    {
	        // Like every query here, it uses the current pointer, which is null after Dispose.
	        bool ret = Module1.amhf(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }

	}
}
