/*
 * Wraps a native analog-action data record for in-place access. NativeAnalogActionDataBase owns or
 * borrows the pointer as chosen at construction, deletes it on Dispose or finalization only if
 * owning, and compares by pointer. Aspect_XRAnalogActionData reads a 64-bit word at 0, a float at
 * 8 and a flag byte at 36, and asks Module1.piu for IsChanged.
 */
using System;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Occt {
  public abstract unsafe class NativeAnalogActionDataBase : IDisposable {
    protected global::Aspect_XRAnalogActionData* _NativeInstance;
    protected virtual void DeleteInstance() {
      global::Aspect_XRAnalogActionData* instance = (global::Aspect_XRAnalogActionData*)this._NativeInstance;
      if (instance != null) {
        // Passes 40 with the pointer; the flag at offset 36 is the last field this wrapper reads.
        Module1.delete(instance, 40U);
        this._NativeInstance = null;
      }
    }

    protected bool _DeleteOnFinalize;

    /// <summary>
    /// The pointer is stored as given, with no null check; a wrapper built on null reports
    /// IsDisposed true from the start.
    /// </summary>
    public NativeAnalogActionDataBase(global::Aspect_XRAnalogActionData* instance, bool deleteOnFinalize) {
      this._NativeInstance = null;
      this._DeleteOnFinalize = true;
      this._NativeInstance = instance;
      this._DeleteOnFinalize = deleteOnFinalize;
    }

    private void _NativeFinalizer() {
      _NativeDispose();
    }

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
    /// Identity follows the native record: two wrappers over one pointer are equal even as separate
    /// managed objects.
    /// </summary>
    public override bool Equals(object obj) {
      if (this.GetType().IsInstanceOfType(obj)) {
        GC.KeepAlive(this);
        return (this._NativeInstance == ((NativeAnalogActionDataBase)obj)._NativeInstance);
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

    ~NativeAnalogActionDataBase() {
      Dispose(false);
    }

    /// <summary>
    /// SuppressFinalize after disposal keeps the finalizer from running the same path again.
    /// </summary>
    public void Dispose() {
      this.Dispose(true);
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }

    public NativeAnalogActionDataBase(NativeAnalogActionDataBase.InitMode init) {
      this._NativeInstance = null;
      this._DeleteOnFinalize = true;
    }
    public enum InitMode {
      Uninitialized = 0,
    }
  }

  public sealed unsafe class Aspect_XRAnalogActionData : NativeAnalogActionDataBase {

    public Aspect_XRAnalogActionData(ref global::Aspect_XRAnalogActionData nativeInstance)
      : base((global::Aspect_XRAnalogActionData*)Unsafe.AsPointer(ref nativeInstance), false) {

    }

    /// <summary>
    /// Owning constructor: the record is deleted when this wrapper is disposed or finalized.
    /// </summary>
    public Aspect_XRAnalogActionData(global::Aspect_XRAnalogActionData* nativeInstance)
      : base(nativeInstance, true) {

    }
    public global::Aspect_XRAnalogActionData* NativeInstance {
      get {
        return this._NativeInstance;
      }
    }

    public ulong ActiveOrigin {
      get {
        // Stored as signed 64-bit and reinterpreted, so all 64 bits round-trip; a stored -1 reads
        // as 18446744073709551615.
        return (ulong)(*(long*)this._NativeInstance);
      }
      set {
        *(long*)this._NativeInstance = (long)value;
      }
    }

    public float UpdateTime {
      get {
        return *(float*)((IntPtr)this._NativeInstance + 8);
      }
      set {
        *(float*)((IntPtr)this._NativeInstance + 8) = value;
      }
    }

    public bool IsActive {
      get {
        return *(byte*)((IntPtr)this._NativeInstance + 36) != 0;
      }
      set {
        *(bool*)((IntPtr)this._NativeInstance + 36) = value;
      }
    }

    public bool IsChanged() {
      // KeepAlive keeps the wrapper, and an owned record, from being finalized while the native
      // call still uses the pointer.
      bool retVal = Module1.piu(this._NativeInstance);
      GC.KeepAlive(this);
      return retVal;
    }
  }
}
