/*
 * Holds a native Aspect_Background pointer and frees it through aiop on Dispose or finalization,
 * but only when constructed with the delete flag set to true; borrowed pointers are simply
 * cleared.
 */
using System;

namespace TELVIBEX.Occt
{
  public abstract unsafe class NativeObjectBase9 : IDisposable
  {
    protected virtual void DeleteInstance()
    {
      {
        global::Aspect_Background* __ptr;
        if ((__ptr = _NativeInstance) != null)
        {
          Module1.aiop((void*)__ptr);
          _NativeInstance = null;
        }
      }
    }

    protected global::Aspect_Background* _NativeInstance;
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// Defaults are set first and then overwritten by the arguments, so the flag ends up as passed.
    /// </summary>
    public NativeObjectBase9 (global::Aspect_Background* instance, bool deleteOnFinalize)
    {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
      _NativeInstance = instance;
      _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeObjectBase9 ()
    {
      // The finalizer can free native memory from the finalizer thread, which is why wrapper
      // methods call GC.KeepAlive after their native calls.
      Dispose(false);
    }

    public bool IsDisposed ()
    {
      return (bool)((this != null && _NativeInstance != null) ? false : true);
    }

    public override bool Equals (object obj)
    {
      if (GetType().IsInstanceOfType(obj))
      {
        GC.KeepAlive (this);
        // Compares native addresses only; obj must be an instance of this object's runtime type.
        return (bool)((IntPtr)_NativeInstance == (IntPtr)((NativeObjectBase9)obj)._NativeInstance ? true : false);
      }
      return false;
    }

    public override int GetHashCode ()
    {
      return (int)_NativeInstance;
    }

    public enum InitMode
    {
      Uninitialized,
    }

    protected virtual void Dispose (bool disposing)
    {
      if (disposing)
      {
        if (this != null && _NativeInstance != null)
        {
          if (_DeleteOnFinalize)
          {
            DeleteInstance();
          }
          _NativeInstance = null;
        }
      }
      else
      {
        if (this != null && _NativeInstance != null)
        {
          if (_DeleteOnFinalize)
          {
            DeleteInstance();
          }
          _NativeInstance = null;
        }
      }
    }

    public void Dispose ()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Leaves the pointer null with the delete flag true, so the wrapper reports itself disposed
    /// until a pointer is assigned.
    /// </summary>
    public NativeObjectBase9(InitMode init)
    {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
    }
  }
}
