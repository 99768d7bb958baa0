/*
 * Holds a native Extrema_LocateExtPC2d pointer and disposes it through IDisposable or the
 * finalizer. Both reach InternalCheckDisposed, which sends the pointer to DeleteInstance only when
 * _DeleteOnFinalize is set. It nulls the field in every case, so disposal is idempotent. Wrappers
 * compare and hash by native address.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public abstract class LocateExtPC2dNativeBase : System.IDisposable
	{
	    protected unsafe global::Extrema_LocateExtPC2d* _NativeInstance;
	    protected bool _DeleteOnFinalize;
	    protected virtual unsafe void DeleteInstance()
	    {
	        global::Extrema_LocateExtPC2d* __native = _NativeInstance;
	        if (__native != null)
	        {
	            // The pointer goes to Module1.qvw with 1 as its second argument; unlike the
	            // aiop-based wrappers in these files, this class releases through qvw.
	            Module1.qvw(__native, 1);
	            _NativeInstance = null;
	        }
	    }

	    public unsafe LocateExtPC2dNativeBase(global::Extrema_LocateExtPC2d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	    {
	        // Overwritten by the following lines, so the constructor arguments win.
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
	            // Ownership gates the native call; the field is cleared below either way.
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

	        // True whenever the pointer is null, including right after construction with null.
	        bool ret = (__flag1 != 0);
	        return ret;
	    }

	    [return: MarshalAs(UnmanagedType.U1)]
	    public override unsafe bool Equals(object obj)
	    {
	        if (GetType().IsInstanceOfType(obj))
	        {
	            GC.KeepAlive(this);
	            // Two wrappers are equal when they hold the same native address.
	            return ((IntPtr) _NativeInstance == (IntPtr) ((LocateExtPC2dNativeBase) obj)._NativeInstance);
	        }

	        return false;
	    }

	    public override unsafe int GetHashCode()
	    {
	        // The pointer truncated to int; equal addresses always hash alike.
	        return (int) (long) _NativeInstance;
	    }

	    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	    {
	        // Explicit disposal and finalization run the same code; the flag is ignored.
	        InternalCheckDisposed();
	    }

	    public void Dispose()
	    {
	        Dispose(true);
	        // SuppressFinalize ensures the finalizer does not call Dispose(false) again.
	        GC.SuppressFinalize(this);
	        GC.KeepAlive(this);
	    }

	    ~LocateExtPC2dNativeBase()
	    {
	        Dispose(false);
	    }

	    /// <summary>
	    /// Leaves the pointer null and ownership at its default of true.
	    /// </summary>
	    public unsafe LocateExtPC2dNativeBase(LocateExtPC2dNativeBase.InitMode init)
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
