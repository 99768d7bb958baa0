/*
 * Wraps a native haptic-action record so its four float settings can be read and written in place
 * and its validity checked through Module1.pip. NativeHapticActionDataBase keeps the pointer and
 * an ownership flag, deletes the record on Dispose or finalization only when owning it, and treats
 * two wrappers as equal when they share a pointer. The four floats sit back to back at offsets 0,
 * 4, 8 and 12.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt {
  public abstract unsafe class NativeHapticActionDataBase : IDisposable {
    protected global::Aspect_XRHapticActionData* _NativeInstance;
    protected virtual void DeleteInstance() {
      global::Aspect_XRHapticActionData* instance = (global::Aspect_XRHapticActionData*)this._NativeInstance;
      if (instance != null) {
        // Passes 16 with the pointer, which is exactly the four 4-byte floats read below.
        Module1.delete(instance, 16U);
        this._NativeInstance = null;
      }
    }

    protected bool _DeleteOnFinalize;

    /// <summary>
    /// Pass deleteOnFinalize true only when this wrapper alone should delete the record.
    /// </summary>
    public NativeHapticActionDataBase(global::Aspect_XRHapticActionData* instance, bool deleteOnFinalize) {
      this._NativeInstance = null;
      this._DeleteOnFinalize = true;
      this._NativeInstance = instance;
      this._DeleteOnFinalize = deleteOnFinalize;
    }

    private void _NativeFinalizer() {
      _NativeDispose();
    }

    /// <summary>
    /// Reached from both Dispose and the finalizer; after the first run the pointer is null and
    /// later runs do nothing.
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
    /// A null obj or one of an unrelated type yields false without touching its pointer.
    /// </summary>
    public override bool Equals(object obj) {
      if (this.GetType().IsInstanceOfType(obj)) {
        GC.KeepAlive(this);
        return (this._NativeInstance == ((NativeHapticActionDataBase)obj)._NativeInstance);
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

    ~NativeHapticActionDataBase() {
      Dispose(false);
    }

    /// <summary>
    /// Disposing twice is harmless because the second pass finds a null pointer.
    /// </summary>
    public void Dispose() {
      this.Dispose(true);
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }

    public NativeHapticActionDataBase(NativeHapticActionDataBase.InitMode init) {
      this._NativeInstance = null;
      this._DeleteOnFinalize = true;
    }
    public enum InitMode {
      Uninitialized = 0,
    }
  }

  public sealed unsafe class Aspect_XRHapticActionData : NativeHapticActionDataBase {

    /// <summary>
    /// Borrowed storage: the caller keeps ownership and must keep the struct alive and unmoved.
    /// </summary>
    public Aspect_XRHapticActionData(ref global::Aspect_XRHapticActionData nativeInstance)
      : base((global::Aspect_XRHapticActionData*)Unsafe.AsPointer(ref nativeInstance), false) {

    }

    public Aspect_XRHapticActionData(global::Aspect_XRHapticActionData* nativeInstance)
      : base(nativeInstance, true) {

    }
    public global::Aspect_XRHapticActionData* NativeInstance {
      get {
        return this._NativeInstance;
      }
    }

    public float Delay {
      get {
        return *(float*)this._NativeInstance;
      }
      set {
        *(float*)this._NativeInstance = value;
      }
    }

    public float Duration {
      get {
        return *(float*)((IntPtr)this._NativeInstance + 4);
      }
      set {
        *(float*)((IntPtr)this._NativeInstance + 4) = value;
      }
    }

    public float Frequency {
      get {
        return *(float*)((IntPtr)this._NativeInstance + 8);
      }
      set {
        *(float*)((IntPtr)this._NativeInstance + 8) = value;
      }
    }

    public float Amplitude {
      get {
        return *(float*)((IntPtr)this._NativeInstance + 12);
      }
      set {
        *(float*)((IntPtr)this._NativeInstance + 12) = value;
      }
    }

    public bool IsValid() {
      // Validity is decided natively; KeepAlive prevents the wrapper from being collected during
      // the call.
      bool retVal = Module1.pip(this._NativeInstance);
      GC.KeepAlive(this);
      return retVal;
    }
  }
}
