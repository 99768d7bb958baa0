/*
 * Base for managed wrappers that hold a raw native Z-layer settings pointer and an ownership flag.
 * Release happens through Dispose or the finalizer, and both clear the pointer; the native object
 * is deleted only when the flag is set. After release every check sees a null pointer, so repeated
 * Dispose calls do nothing and IsDisposed reports true. Equality and hashing go by the native
 * address, not by the wrapper.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVIBEX.Occt;

public abstract class NativeSettingsBase : System.IDisposable
  {
    protected unsafe global::Graphic3d_ZLayerSettings*
      _NativeInstance;

    protected bool _DeleteOnFinalize;

    protected virtual unsafe void DeleteInstance()
      {
        global::Graphic3d_ZLayerSettings* instance = _NativeInstance;
        if (instance != null)
          {
            // Calls mel on the instance with 1u, then clears the field, so a second call finds
            // null and does nothing.
            Module1.mel(instance, 1u);
            _NativeInstance = null;
          }
      }

    public unsafe NativeSettingsBase(global::Graphic3d_ZLayerSettings* instance, [MarshalAs(UnmanagedType.U1)] bool deleteOnFinalize)
      {
        _NativeInstance = null;

        // The flag is first set to true and then overwritten, so the stored value is always
        // deleteOnFinalize.
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
      }

    private unsafe void ReleaseInstance()
      {
        if (!(this == null || (nint)_NativeInstance == 0))
          {
            if (_DeleteOnFinalize)
              {
                DeleteInstance();
              }

            // The pointer is cleared even when it is not owned, so the wrapper stops using it
            // after release.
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

            // obj must be this wrapper's runtime type or a subclass of it. Two wrappers around the
            // same native object then compare equal.
            return (_NativeInstance == (((NativeSettingsBase)obj)._NativeInstance));
          }
        else
          {
            return false;
          }
      }

    public override unsafe int GetHashCode()
      {
        // The hash is the native address cast to int, so wrappers that are Equal hash alike. A
        // released wrapper hashes to 0.
        return ((int)_NativeInstance);
      }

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
        // Release has already run, so the finalizer is no longer needed.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
      }

    ~NativeSettingsBase()
      {
        Dispose(false);
      }

    public unsafe NativeSettingsBase(InitMode init)
      {
        _NativeInstance = null;
        // Leaves the pointer null with ownership set. Until a pointer is stored, release does
        // nothing.
        _DeleteOnFinalize = true;
      }

    public enum InitMode
      {
        Uninitialized
      }
  }
