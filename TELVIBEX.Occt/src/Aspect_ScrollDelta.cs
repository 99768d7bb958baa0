/*
 * Lets managed code read and write a native scroll-delta record in place. NativeScrollDeltaBase
 * holds the raw pointer and an ownership flag, deletes the record on Dispose or finalization only
 * when it owns it, and compares wrappers by pointer. Aspect_ScrollDelta reads fixed offsets: a
 * point as two ints at 0 and 4, a double at 8 and a 32-bit word at 16.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt {
  public abstract unsafe class NativeScrollDeltaBase : IDisposable {
    protected global::Aspect_ScrollDelta* _NativeInstance;
    protected virtual void DeleteInstance() {
      global::Aspect_ScrollDelta* instance = (global::Aspect_ScrollDelta*)this._NativeInstance;
      if (instance != null) {
        Module1.delete(instance, 24U);
        this._NativeInstance = null;
      }
    }

    protected bool _DeleteOnFinalize;

    /// <summary>
    /// deleteOnFinalize false means the wrapper borrows the record and never deletes it.
    /// </summary>
    public NativeScrollDeltaBase(global::Aspect_ScrollDelta* instance, bool deleteOnFinalize) {
      this._NativeInstance = null;
      this._DeleteOnFinalize = true;
      this._NativeInstance = instance;
      this._DeleteOnFinalize = deleteOnFinalize;
    }

    private void _NativeFinalizer() {
      _NativeDispose();
    }

    /// <summary>
    /// Shared by Dispose and the finalizer; clears the pointer even for borrowed records, so
    /// IsDisposed turns true either way and later field access must stop.
    /// </summary>
    private void _NativeDispose() {
      if ((this != null) && (this._NativeInstance != null)) {
        if (this._DeleteOnFinalize) {
          this.DeleteInstance();
        }
        _NativeInstance = null;
      }
    }

    public bool IsDisposed() {
      bool disposed = false;
      disposed = (this == null) || (this._NativeInstance == null);
      return disposed;
    }

    /// <summary>
    /// Two wrappers are equal when obj is of this runtime type or derived from it and both point at
    /// the same native record; a null obj gives false.
    /// </summary>
    public override bool Equals(object obj) {
      if (this.GetType().IsInstanceOfType(obj)) {
        GC.KeepAlive(this);
        return (this._NativeInstance == ((NativeScrollDeltaBase)obj)._NativeInstance);
      }
      return false;
    }

    public override int GetHashCode() {
      return (int)this._NativeInstance;
    }

    protected virtual void Dispose(bool disposing) {
      if (disposing) {
        _NativeDispose();
        return;
      }
      _NativeFinalizer();
    }

    ~NativeScrollDeltaBase() {
      Dispose(false);
    }

    public void Dispose() {
      this.Dispose(true);
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }

    public NativeScrollDeltaBase(NativeScrollDeltaBase.InitMode init) {
      this._NativeInstance = null;
      this._DeleteOnFinalize = true;
    }
    public enum InitMode {
      Uninitialized = 0,
    }
  }

  public sealed unsafe class Aspect_ScrollDelta : NativeScrollDeltaBase {

    /// <summary>
    /// Borrows the referenced storage without ownership; that storage must stay in place and alive
    /// while the wrapper is used.
    /// </summary>
    public Aspect_ScrollDelta(ref global::Aspect_ScrollDelta nativeInstance)
      : base((global::Aspect_ScrollDelta*)Unsafe.AsPointer(ref nativeInstance), false) {

    }

    public Aspect_ScrollDelta(global::Aspect_ScrollDelta* nativeInstance)
      : base(nativeInstance, true) {

    }
    public global::Aspect_ScrollDelta* NativeInstance {
      get {
        return this._NativeInstance;
      }
    }

    public double Delta {
      get {
        return *(double*)((IntPtr)this._NativeInstance + 8);
      }
      set {
        *(double*)((IntPtr)this._NativeInstance + 8) = value;
      }
    }

    public uint Flags {
      get {
        return (uint)(*(int*)((IntPtr)this._NativeInstance + 16));
      }
      set {
        *(int*)((IntPtr)this._NativeInstance + 16) = (int)value;
      }
    }

    /// <summary>
    /// True only when both point ints are non-negative: (0, 5) gives true, (-1, 5) gives false, and
    /// after ResetPoint both are -1 so it gives false.
    /// </summary>
    public bool HasPoint() {
      bool retVal = false;
      global::Aspect_ScrollDelta* instance = this._NativeInstance;
      if ((*(int*)instance >= 0) && (*(int*)((IntPtr)instance + 4) >= 0)) {
        retVal = true;
      } else {
        retVal = false;
      }
      GC.KeepAlive(this);
      return retVal;
    }

    public void ResetPoint() {
      global::Aspect_ScrollDelta* instance = this._NativeInstance;
      *(int*)instance = -1;
      *(int*)((IntPtr)instance + 4) = -1;
      GC.KeepAlive(this);
    }
  }
}
