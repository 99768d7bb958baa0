/*
 * Lets managed code inspect a native tracked-device pose record through a wrapper that may or may
 * not own it. NativeTrackedDevicePoseBase keeps the pointer and the ownership flag, deletes the
 * record on Dispose or finalization only when owning it, and defines equality by pointer.
 * Aspect_TrackedDevicePose reads and writes two flag bytes at offsets 160 and 161.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt {
  public abstract unsafe class NativeTrackedDevicePoseBase : IDisposable {
    protected global::Aspect_TrackedDevicePose* _NativeInstance;
    protected virtual void DeleteInstance() {
      global::Aspect_TrackedDevicePose* instance = (global::Aspect_TrackedDevicePose*)this._NativeInstance;
      if (instance != null) {
        // Passes 168 with the pointer; both flag bytes read below, at 160 and 161, lie inside that
        // span.
        Module1.delete(instance, 168U);
        this._NativeInstance = null;
      }
    }

    protected bool _DeleteOnFinalize;

    public NativeTrackedDevicePoseBase(global::Aspect_TrackedDevicePose* instance, bool deleteOnFinalize) {
      this._NativeInstance = null;
      this._DeleteOnFinalize = true;
      this._NativeInstance = instance;
      this._DeleteOnFinalize = deleteOnFinalize;
    }

    private void _NativeFinalizer() {
      _NativeDispose();
    }

    /// <summary>
    /// Dispose(true) and the finalizer both end here, so running twice is harmless: the pointer is
    /// null after the first pass.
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

    public override bool Equals(object obj) {
      if (this.GetType().IsInstanceOfType(obj)) {
        GC.KeepAlive(this);
        return (this._NativeInstance == ((NativeTrackedDevicePoseBase)obj)._NativeInstance);
      }
      return false;
    }

    /// <summary>
    /// The pointer value is cast to int, so wrappers of one record hash alike, as Equals needs.
    /// </summary>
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

    ~NativeTrackedDevicePoseBase() {
      Dispose(false);
    }

    public void Dispose() {
      this.Dispose(true);
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }

    public NativeTrackedDevicePoseBase(NativeTrackedDevicePoseBase.InitMode init) {
      this._NativeInstance = null;
      this._DeleteOnFinalize = true;
    }
    public enum InitMode {
      Uninitialized = 0,
    }
  }

  public sealed unsafe class Aspect_TrackedDevicePose : NativeTrackedDevicePoseBase {

    /// <summary>
    /// A borrowing wrapper: the record is never deleted from here, and the caller's storage must
    /// not move while in use.
    /// </summary>
    public Aspect_TrackedDevicePose(ref global::Aspect_TrackedDevicePose nativeInstance)
      : base((global::Aspect_TrackedDevicePose*)Unsafe.AsPointer(ref nativeInstance), false) {

    }

    public Aspect_TrackedDevicePose(global::Aspect_TrackedDevicePose* nativeInstance)
      : base(nativeInstance, true) {

    }
    public global::Aspect_TrackedDevicePose* NativeInstance {
      get {
        return this._NativeInstance;
      }
    }

    public bool IsValidPose {
      get {
        // Any non-zero byte reads as true; the setter writes a single bool byte back.
        return *(byte*)((IntPtr)this._NativeInstance + 160) != 0;
      }
      set {
        *(bool*)((IntPtr)this._NativeInstance + 160) = value;
      }
    }

    public bool IsConnectedDevice {
      get {
        return *(byte*)((IntPtr)this._NativeInstance + 161) != 0;
      }
      set {
        *(bool*)((IntPtr)this._NativeInstance + 161) = value;
      }
    }
  }
}
