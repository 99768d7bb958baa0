/*
 * Exposes a native Extrema_LocEPCOfLocateExtPC: Initialize forwards an Adaptor3d_Curve pointer
 * with a parameter range and tolerance, while IsDone, SquareDistance and IsMin read results
 * through separate Module1 entry points. Both constructors pass false for ownership, so
 * EPCNativeBase's DeleteInstance path, with its cleanup of the embedded part, is not reached
 * through them.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public sealed class Extrema_LocEPCOfLocateExtPC : EPCNativeBase
	{
	    public unsafe Extrema_LocEPCOfLocateExtPC(global::Extrema_LocEPCOfLocateExtPC* nativeInstance) : base(nativeInstance, false)
	    {
	    }
	    /// <summary>
	    /// Borrowed reference: Dispose only detaches, and the caller remains responsible for the
	    /// native object and its embedded locator function.
	    /// </summary>
	    public unsafe Extrema_LocEPCOfLocateExtPC(ref global::Extrema_LocEPCOfLocateExtPC nativeInstance) : base((global::Extrema_LocEPCOfLocateExtPC*) System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
	    {
	    }
	    public unsafe global::Extrema_LocEPCOfLocateExtPC* NativeInstance
	    {
	        get { return _NativeInstance; }
	    }
	    public unsafe void Initialize(Adaptor3d_Curve C, double Umin, double Usup, double TolU)
	    {
	        // The curve goes by its native pointer and the bounds and tolerance pass unchanged;
	        // nothing here checks that Umin does not exceed Usup.
	        Module1.amhx(_NativeInstance, C.NativeInstance, Umin, Usup, TolU);
	        System.GC.KeepAlive(this);
	    }
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsDone()
	    {
	        bool ret = Module1.amhv(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }
	    public unsafe double SquareDistance()
	    {
	        // Returned as Module1.amhu gives it; IsDone is not consulted first.
	        double ret = Module1.amhu(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsMin()
	    {
	        bool ret = Module1.amht(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }

	}
}
