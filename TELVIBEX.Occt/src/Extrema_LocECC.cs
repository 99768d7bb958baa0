/*
 * Exposes a native Extrema_LocECC to managed code through LocECCNativeBase, forwarding IsDone,
 * SquareDistance and Point to separate Module1 entry points with the wrapped pointer. Both
 * constructors pass false for ownership, so disposal only detaches.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public sealed class Extrema_LocECC : LocECCNativeBase
	{
	    /// <summary>
	    /// A null pointer here makes IsDisposed report true from the start.
	    /// </summary>
	    public unsafe Extrema_LocECC(global::Extrema_LocECC* nativeInstance) : base(nativeInstance, false)
	    {
	    }
	    /// <summary>
	    /// Borrows the object at this address: Dispose never deletes it.
	    /// </summary>
	    public unsafe Extrema_LocECC(ref global::Extrema_LocECC nativeInstance) : base((global::Extrema_LocECC*) System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
	    {
	    }
	    public unsafe global::Extrema_LocECC* NativeInstance
	    {
	        get { return _NativeInstance; }
	    }
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsDone()
	    {
	        bool ret = Module1.amgv(_NativeInstance);
	        // Keeps this wrapper reachable until the native call returns.
	        System.GC.KeepAlive(this);
	        return ret;
	    }
	    public unsafe double SquareDistance()
	    {
	        double ret = Module1.amgu(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }
	    public unsafe void Point(Extrema_POnCurv P1, Extrema_POnCurv P2)
	    {
	        // P1 and P2 are passed as native pointers, not returned, so the caller must create
	        // both first; a null argument throws before Module1.amgt runs.
	        Module1.amgt(_NativeInstance, P1.NativeInstance, P2.NativeInstance);
	        System.GC.KeepAlive(this);
	    }

	}
}
