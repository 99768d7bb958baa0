/*
 * Wraps a native Extrema_LocateExtCC2d via NativeHandleBase5. IsDone, SquareDistance and Point
 * each pass the held pointer to a single Module1 entry point. Both constructors pass false for
 * ownership, so disposing only detaches the wrapper.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public sealed class Extrema_LocateExtCC2d : NativeHandleBase5
	{
	    public unsafe Extrema_LocateExtCC2d(global::Extrema_LocateExtCC2d* nativeInstance) : base(nativeInstance, false)
	    {
	    }
	    /// <summary>
	    /// Borrows the object at this address: Dispose never deletes it.
	    /// </summary>
	    public unsafe Extrema_LocateExtCC2d(ref global::Extrema_LocateExtCC2d nativeInstance) : base((global::Extrema_LocateExtCC2d*) System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
	    {
	    }
	    public unsafe global::Extrema_LocateExtCC2d* NativeInstance
	    {
	        get { return _NativeInstance; }
	    }
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsDone()
	    {
	        // Each query ends with KeepAlive so the wrapper stays reachable until the native call
	        // returns.
	        bool ret = Module1.amib(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }
	    public unsafe double SquareDistance()
	    {
	        double ret = Module1.amia(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }
	    public unsafe void Point(Extrema_POnCurv2d P1, Extrema_POnCurv2d P2)
	    {
	        // P1 and P2 are caller-made wrappers whose native pointers Module1.amhz receives; a
	        // null argument throws before the call.
	        Module1.amhz(_NativeInstance, P1.NativeInstance, P2.NativeInstance);
	        System.GC.KeepAlive(this);
	    }

	}
}
