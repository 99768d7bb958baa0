/*
 * Wraps a native Extrema_LocEPCOfLocateExtPC2d pointer under IDisposable with a finalizer as
 * backup. Both disposal routes end in InternalCheckDisposed. That method calls DeleteInstance only
 * when _DeleteOnFinalize is set, then nulls the pointer so later calls do nothing. DeleteInstance
 * cleans an embedded part before the outer object. Equality and hashing follow the native address.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public abstract class LocEPC2dNativeBase : System.IDisposable
	{
	    /// <summary>
	    /// Shared with every derived wrapper; null means disposed.
	    /// </summary>
	    protected unsafe global::Extrema_LocEPCOfLocateExtPC2d* _NativeInstance;
	    protected bool _DeleteOnFinalize;
	    protected virtual unsafe void DeleteInstance()
	    {
	        global::Extrema_LocEPCOfLocateExtPC2d* __native;
	        global::Extrema_LocEPCOfLocateExtPC2d* __native1;
	        __native1 = _NativeInstance;
	        if (__native1 != null)
	        {
	            __native = __native1;
	            // The embedded part at byte offset 32 is passed to Module1.qyh first, before the
	            // outer pointer goes to Module1.aiop; the reverse order would hand qyh an address
	            // inside an object already passed on.
	            Module1.qyh((global::Extrema_PCLocFOfLocEPCOfLocateExtPC2d*) ((IntPtr) __native + 32));
	            Module1.aiop(__native);
	            _NativeInstance = null;
	        }
	    }

	    public unsafe LocEPC2dNativeBase(global::Extrema_LocEPCOfLocateExtPC2d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	    {
	        // The defaults written here are replaced at once by the arguments.
	        _NativeInstance = null;
	        _DeleteOnFinalize = true;
	        _NativeInstance = instance;
	        _DeleteOnFinalize = deleteOnFinalize;
	    }

	    private unsafe void InternalCheckDisposed()
	    {
	        int __flag1;
	        if (this != null && _NativeInstance != null)
	        {
	            __flag1 = 0;
	        }
	        else
	        {
	            __flag1 = 1;
	        }

	        if (__flag1 == 0)
	        {
	            // Borrowed pointers bypass DeleteInstance, so neither qyh nor aiop is called for
	            // them.
	            if (_DeleteOnFinalize)
	            {
	                DeleteInstance();
	            }

	            _NativeInstance = null;
	        }
	    }

	    [return: MarshalAs(UnmanagedType.U1)]
	    public unsafe bool IsDisposed()
	    {
	        int __flag1;
	        if (this != null && _NativeInstance != null)
	        {
	            __flag1 = 0;
	        }
	        else
	        {
	            __flag1 = 1;
	        }

	        // Reports true for a null pointer, whatever the ownership flag.
	        bool ret = (__flag1 != 0);
	        return ret;
	    }

	    [return: MarshalAs(UnmanagedType.U1)]
	    public override unsafe bool Equals(object obj)
	    {
	        // The runtime type of this decides which objects can compare equal.
	        if (GetType().IsInstanceOfType(obj))
	        {
	            GC.KeepAlive(this);
	            return ((IntPtr) _NativeInstance == (IntPtr) ((LocEPC2dNativeBase) obj)._NativeInstance);
	        }

	        return false;
	    }

	    public override unsafe int GetHashCode()
	    {
	        // The address cast to int, so equal pointers give equal hashes.
	        return (int) (long) _NativeInstance;
	    }

	    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	    {
	        // The disposing argument is not used; both callers behave alike.
	        InternalCheckDisposed();
	    }

	    public void Dispose()
	    {
	        Dispose(true);
	        // After explicit disposal the finalizer is suppressed, and KeepAlive holds this until
	        // the call ends.
	        GC.SuppressFinalize(this);
	        GC.KeepAlive(this);
	    }

	    ~LocEPC2dNativeBase()
	    {
	        Dispose(false);
	    }

	    /// <summary>
	    /// Starts with no pointer and ownership set to true.
	    /// </summary>
	    public unsafe LocEPC2dNativeBase(LocEPC2dNativeBase.InitMode init)
	    {
	        _NativeInstance = null;
	        _DeleteOnFinalize = true;
	    }

	    public enum InitMode
	    {
	        Uninitialized,
	    }
	}
}
