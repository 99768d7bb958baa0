/*
 * Manages the lifetime of a native Extrema_ExtPS object for the derived class. It stores the
 * pointer with an ownership flag and releases through ReleaseInstance, whether called from
 * Dispose, Dispose(bool) or the finalizer. The native object is deleted via DeleteInstance only
 * when it is owned. Identity is the pointer address.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  public abstract class NativeExtPSBase : IDisposable {
    protected unsafe global::Extrema_ExtPS* _NativeInstance;
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// Protected virtual, so a subclass can change how an owned object is destroyed. The base runs
    /// two native calls and then clears the field.
    /// </summary>
    protected virtual unsafe void DeleteInstance() {
      var __native = (global::Extrema_ExtPS*)_NativeInstance;
      if (__native != null) {
        Module1.rfk(__native);
        Module1.aiop(__native);
        _NativeInstance = null;
      }
    }
    public unsafe NativeExtPSBase(global::Extrema_ExtPS* instance, [MarshalAs(UnmanagedType.U1)]bool deleteOnFinalize) {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
      _NativeInstance = instance;
      _DeleteOnFinalize = deleteOnFinalize;
    }
    private void FinalizeInstance() {
      ReleaseInstance();
    }
    private unsafe void ReleaseInstance() {
      int _1;
      if(this!=null&&_NativeInstance != null) { _1 = 0; } else { _1 = 1; }
      // For a borrowed pointer only the field is cleared, and the native object is left untouched.
      if((byte)_1==0) {
        if (_DeleteOnFinalize) DeleteInstance();
        _NativeInstance = null;
      } else {}
      return;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed() {
      int _1;
      if(this!=null&&_NativeInstance != null) { _1 = 0; } else { _1 = 1; }
      // True once released, or when built with InitMode and never given a pointer.
      return (byte)_1!=0;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(Object obj) {
      if(this.GetType().IsInstanceOfType(obj)) {
      GC.KeepAlive(this);
      return ((nint)_NativeInstance==(nint)((NativeExtPSBase)obj)._NativeInstance)?(byte)1!=0:(byte)0!=0;
      } else {}
      return (byte)0!=0;
    }
    public override unsafe int GetHashCode() {
      return (int)_NativeInstance;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing) {
      // Explicit disposal and finalization take the same path.
      if(disposing) {
        ReleaseInstance();
      } else {
        ReleaseInstance();
      }
      return;
    }

    /// <summary>
    ///Disposes the instance by invoking native Dispose if instance is owned by .NET, otherwise by releasing ownership
    ///so garbage collection can delete the instance. </summary>
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }
    ~NativeExtPSBase() {
      FinalizeInstance();
    }
    public enum InitMode: int {
      Uninitialized,}
    public unsafe NativeExtPSBase(InitMode init) {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
    }
  }
}
