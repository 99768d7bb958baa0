/*
 * Wraps a native Extrema_LocateExtCC2d pointer for NativeHandleBase5's subclasses and handles its
 * disposal. Explicit Dispose and the finalizer share Dispose(bool), which calls
 * InternalCheckDisposed. It releases through DeleteInstance only when _DeleteOnFinalize is true,
 * and always nulls the field afterwards, so further disposals do nothing. Equals and GetHashCode
 * compare by native address.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVIBEX.Occt
{
	public abstract class NativeHandleBase5 : System.IDisposable
	{
	    protected unsafe global::Extrema_LocateExtCC2d* _NativeInstance;
	    protected bool _DeleteOnFinalize;
	    protected virtual unsafe void DeleteInstance()
	    {
	        global::Extrema_LocateExtCC2d* __native = _NativeInstance;
	        if (__native != null)
	        {
	            // The pointer goes to Module1.aiop, and the field is nulled.
	            Module1.aiop(__native);
	            _NativeInstance = null;
	        }
	    }

	    public unsafe NativeHandleBase5(global::Extrema_LocateExtCC2d* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
	    {
	        // Defaults that the arguments overwrite on the next two lines.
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
	            // Borrowed pointers are only detached; the native object stays with its creator.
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

	        // True once no pointer is held, also for wrappers built with null or InitMode.
	        bool ret = (__flag1 != 0);
	        return ret;
	    }

	    [return: MarshalAs(UnmanagedType.U1)]
	    public override unsafe bool Equals(object obj)
	    {
	        if (GetType().IsInstanceOfType(obj))
	        {
	            GC.KeepAlive(this);
	            // Address equality, so two wrappers over one native object are equal even if only
	            // one owns it.
	            return ((IntPtr) _NativeInstance == (IntPtr) ((NativeHandleBase5) obj)._NativeInstance);
	        }

	        return false;
	    }

	    public override unsafe int GetHashCode()
	    {
	        // Low 32 bits of the address; equal pointers always share a hash.
	        return (int) (long) _NativeInstance;
	    }

	    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	    {
	        // Both disposal routes behave the same; disposing is not consulted.
	        InternalCheckDisposed();
	    }

	    public void Dispose()
	    {
	        Dispose(true);
	        GC.SuppressFinalize(this);
	        // KeepAlive holds this reachable until disposal completes.
	        GC.KeepAlive(this);
	    }

	    ~NativeHandleBase5()
	    {
	        Dispose(false);
	    }

	    /// <summary>
	    /// No pointer yet; ownership defaults to true.
	    /// </summary>
	    public unsafe NativeHandleBase5(NativeHandleBase5.InitMode init)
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
