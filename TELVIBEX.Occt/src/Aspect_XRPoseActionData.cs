/*
 * Maps a native pose-action data record into managed code. NativePoseActionDataBase tracks the
 * pointer and ownership, deletes the record on Dispose or finalization only when owning it, and
 * compares by pointer; Aspect_XRPoseActionData reads a 64-bit word at offset 168 and a flag byte
 * at 176, leaving the first 168 bytes unexposed.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt {
  public abstract unsafe class NativePoseActionDataBase : IDisposable {
    protected global::Aspect_XRPoseActionData* _NativeInstance;
    protected virtual void DeleteInstance() {
      global::Aspect_XRPoseActionData* instance = (global::Aspect_XRPoseActionData*)this._NativeInstance;
      if (instance != null) {
        // Passes 184 with the pointer; the flag byte at 176 lies within that span.
        Module1.delete(instance, 184U);
        this._NativeInstance = null;
      }
    }

    protected bool _DeleteOnFinalize;

    /// <summary>
    /// Ownership is decided once here; a borrowed pointer is never deleted by this wrapper.
    /// </summary>
    public NativePoseActionDataBase(global::Aspect_XRPoseActionData* instance, bool deleteOnFinalize) {
      this._NativeInstance = null;
      this._DeleteOnFinalize = true;
      this._NativeInstance = instance;
      this._DeleteOnFinalize = deleteOnFinalize;
    }

    private void _NativeFinalizer() {
      _NativeDispose();
    }

    /// <summary>
    /// Whether owned or not, the pointer is cleared, so IsDisposed becomes true.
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
    /// Comparison uses this object's runtime type, so obj must be of that type or derived from it.
    /// </summary>
    public override bool Equals(object obj) {
      if (this.GetType().IsInstanceOfType(obj)) {
        GC.KeepAlive(this);
        return (this._NativeInstance == ((NativePoseActionDataBase)obj)._NativeInstance);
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

    ~NativePoseActionDataBase() {
      Dispose(false);
    }

    public void Dispose() {
      this.Dispose(true);
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }

    public NativePoseActionDataBase(NativePoseActionDataBase.InitMode init) {
      this._NativeInstance = null;
      this._DeleteOnFinalize = true;
    }
    public enum InitMode {
      Uninitialized = 0,
    }
  }

  public sealed unsafe class Aspect_XRPoseActionData : NativePoseActionDataBase {

    /// <summary>
    /// Does not own the referenced struct, which must stay alive and in place for the wrapper's
    /// lifetime.
    /// </summary>
    public Aspect_XRPoseActionData(ref global::Aspect_XRPoseActionData nativeInstance)
      : base((global::Aspect_XRPoseActionData*)Unsafe.AsPointer(ref nativeInstance), false) {

    }

    public Aspect_XRPoseActionData(global::Aspect_XRPoseActionData* nativeInstance)
      : base(nativeInstance, true) {

    }
    public global::Aspect_XRPoseActionData* NativeInstance {
      get {
        return this._NativeInstance;
      }
    }

    public ulong ActiveOrigin {
      get {
        // Reinterprets the stored signed 64-bit value as ulong without losing bits.
        return (ulong)(*(long*)((IntPtr)this._NativeInstance + 168));
      }
      set {
        *(long*)((IntPtr)this._NativeInstance + 168) = (long)value;
      }
    }

    public bool IsActive {
      get {
        // Non-zero means true; the setter writes one bool byte.
        return *(byte*)((IntPtr)this._NativeInstance + 176) != 0;
      }
      set {
        *(bool*)((IntPtr)this._NativeInstance + 176) = value;
      }
    }
  }
}
