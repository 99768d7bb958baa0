/*
 * Holds a native GenId pointer, either owned or borrowed, and ties its release to Dispose and the
 * finalizer. The delete flag given at construction decides whether disposal frees native memory.
 * In both cases the pointer ends up null, which is what IsDisposed reports.
 */
using System;

namespace TELVIBEX.Occt
{
  public abstract unsafe class NativeGenIdBase : IDisposable
  {
    protected virtual void DeleteInstance()
    {
      {
        global::Aspect_GenId* __ptr;
        global::Aspect_GenId* __native;
        if ((__ptr = _NativeInstance) != null)
        {
          __native = __ptr;
          // kee runs on the field at offset 16 before aiop receives the instance pointer.
          Module1.kee((global::NativeIntegerListHandle*)((byte*)__native + 16));
          Module1.aiop((void*)__ptr);
          _NativeInstance = null;
        }
      }
    }

    protected global::Aspect_GenId* _NativeInstance;
    protected bool _DeleteOnFinalize;
    public NativeGenIdBase (global::Aspect_GenId* instance, bool deleteOnFinalize)
    {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
      _NativeInstance = instance;
      _DeleteOnFinalize = deleteOnFinalize;
    }

    ~NativeGenIdBase ()
    {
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
        // Equality is pointer identity: wrappers are equal when obj is an instance of this runtime
        // type, or of a type derived from it, and holds the same native address.
        return (bool)((IntPtr)_NativeInstance == (IntPtr)((NativeGenIdBase)obj)._NativeInstance ? true : false);
      }
      return false;
    }

    public override int GetHashCode ()
    {
      // The pointer is narrowed to int, so on 64-bit only the low bits remain; equal pointers
      // still give equal hashes, which keeps this consistent with Equals.
      return (int)_NativeInstance;
    }

    protected virtual void Dispose (bool disposing)
    {
      if (disposing)
      {
        // Both branches behave the same, and a second Dispose finds the pointer null and does
        // nothing.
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
      // Stops the finalizer from running Dispose(false) later.
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }

    public enum InitMode
    {
      Uninitialized,
    }

    public NativeGenIdBase(InitMode init)
    {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
    }
  }
}
