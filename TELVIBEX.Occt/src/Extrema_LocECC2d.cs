/*
 * Gives managed code access to a native Extrema_LocECC2d through LocECC2dNativeBase. IsDone,
 * SquareDistance and Point each forward the wrapped pointer to one Module1 entry point. Neither
 * constructor takes ownership, so Dispose leaves the native object to its creator.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public sealed class Extrema_LocECC2d : LocECC2dNativeBase
	{
	    public unsafe Extrema_LocECC2d(global::Extrema_LocECC2d* nativeInstance) : base(nativeInstance, false)
	    {
	    }
	    /// <summary>
	    /// Borrows the object at this address: Dispose never deletes it.
	    /// </summary>
	    public unsafe Extrema_LocECC2d(ref global::Extrema_LocECC2d nativeInstance) : base((global::Extrema_LocECC2d*) System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
	    {
	    }
	    /// <summary>
	    /// Reads null after Dispose, so callers passing it on must not outlive the wrapper's live
	    /// state.
	    /// </summary>
	    public unsafe global::Extrema_LocECC2d* NativeInstance
	    {
	        get { return _NativeInstance; }
	    }
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsDone()
	    {
	        bool ret = Module1.amgr(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }
	    public unsafe double SquareDistance()
	    {
	        // Read straight from Module1.amgq; this wrapper does not consult IsDone first.
	        double ret = Module1.amgq(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }
	    public unsafe void Point(Extrema_POnCurv2d P1, Extrema_POnCurv2d P2)
	    {
	        // Both points must be existing wrappers, since their NativeInstance is read before the
	        // native call.
	        Module1.amgp(_NativeInstance, P1.NativeInstance, P2.NativeInstance);
	        System.GC.KeepAlive(this);
	    }

	}
}
