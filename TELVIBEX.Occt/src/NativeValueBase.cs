/*
 * Holds a raw native value-interface pointer with an ownership flag, following the same lifecycle
 * as the settings wrapper. Release clears the pointer and calls the virtual DeleteInstance only
 * for owned instances. Dispose and the finalizer share one release path, so the first release
 * takes effect and later ones find a null pointer. Equality and hashing use the native address.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract partial class NativeValueBase : System.IDisposable
  {
    public unsafe NativeValueBase(global::Graphic3d_ValueInterface* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
      {
        _NativeInstance = null;

        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        // The final ownership flag is always the argument; the earlier true is overwritten.
        _DeleteOnFinalize = deleteOnFinalize;
      }

    private unsafe void ReleaseInstance()
      {
        if (!(this == null || (nint)_NativeInstance == 0))
          {
            if (_DeleteOnFinalize)
              {
                // Deletion runs only when this wrapper owns the native object.
                DeleteInstance();
              }

            // Cleared regardless of ownership, so IsDisposed reports true from here on.
            _NativeInstance = null;
          }

      }

    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed()
      {
        return (this == null || (nint)_NativeInstance == 0);
      }

    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(object obj)
      {
        if (GetType().IsInstanceOfType(obj))
          {
            GC.KeepAlive(this);

            // The cast cannot fail, because the type test above has passed. Equality is pointer
            // identity of the native objects.
            return (_NativeInstance == (((NativeValueBase)obj)._NativeInstance));                  
          }
        else
          {
            return false;
          }
      }

    public override unsafe int GetHashCode()
      {
        // The native address truncated to int, so a released wrapper hashes to 0.
        return ((int)_NativeInstance);
      }

    protected unsafe global::Graphic3d_ValueInterface*
      _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
      {
        if (disposing)
          {
            ReleaseInstance();
          }
        else
          {
            ReleaseInstance();
          }
      }

    public void Dispose()
      {
        Dispose(true);
        // The finalizer is suppressed because release has already happened.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this); 
      }

    ~NativeValueBase()
    {
        Dispose(false);
    }

    public enum InitMode
      {
        Uninitialized
      }

    public unsafe NativeValueBase(InitMode init)
      {
        // Graphic3d_ValueInterface's parameterless constructor takes this path, then throws and
        // disposes in its finally block. With the pointer still null, that dispose does nothing.
        _NativeInstance = null;
        _DeleteOnFinalize = true;
      }
  }
