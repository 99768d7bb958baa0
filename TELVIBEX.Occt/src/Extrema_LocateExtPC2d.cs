/*
 * Exposes a native Extrema_LocateExtPC2d through LocateExtPC2dNativeBase. Initialize sends an
 * Adaptor2d_Curve2d pointer, a parameter range and a function tolerance to Module1.amhc. IsDone,
 * SquareDistance and IsMin read back through separate entry points. Both constructors pass false
 * for ownership, so Dispose leaves the native object alone.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public sealed class Extrema_LocateExtPC2d : LocateExtPC2dNativeBase
	{
	    public unsafe Extrema_LocateExtPC2d(global::Extrema_LocateExtPC2d* nativeInstance) : base(nativeInstance, false)
	    {
	    }
	    /// <summary>
	    /// Borrowed reference: Dispose only detaches, and the caller must delete the object.
	    /// </summary>
	    public unsafe Extrema_LocateExtPC2d(ref global::Extrema_LocateExtPC2d nativeInstance) : base((global::Extrema_LocateExtPC2d*) System.Runtime.CompilerServices.Unsafe.AsPointer(ref nativeInstance), false)
	    {
	    }
	    public unsafe global::Extrema_LocateExtPC2d* NativeInstance
	    {
	        get { return _NativeInstance; }
	    }
	    public unsafe void Initialize(Adaptor2d_Curve2d C, double Umin, double Usup, double TolF)
	    {
	        // The curve is reached only through its NativeInstance, so a disposed curve wrapper
	        // passes a null pointer.
	        Module1.amhc(_NativeInstance, C.NativeInstance, Umin, Usup, TolF);
	        System.GC.KeepAlive(this);
	    }
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsDone()
	    {
	        bool ret = Module1.amha(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }
	    public unsafe double SquareDistance()
	    {
	        double ret = Module1.amgz(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }
	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsMin()
	    {
	        // Uses whatever pointer is held now, which is null after Dispose.
	        bool ret = Module1.amgy(_NativeInstance);
	        System.GC.KeepAlive(this);
	        return ret;
	    }

	}
}
