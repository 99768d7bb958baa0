/*
 * Manages the lifetime of a native Extrema_ExtPC object behind its derived wrapper. The pointer
 * and an ownership flag are set at construction. Every release path goes through ReleaseInstance,
 * which calls DeleteInstance only for an owned object. The pointer address serves as identity for
 * Equals and GetHashCode.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  public abstract class NativeExtPCBase2 : IDisposable {
    /// <summary>
    /// Private protected, so only derived classes in this assembly can read the raw pointer.
    /// </summary>
    private protected unsafe global::Extrema_ExtPC* _NativeInstance;
    protected bool _DeleteOnFinalize;
    protected virtual unsafe void DeleteInstance() {
      var __native = (global::Extrema_ExtPC*)_NativeInstance;
      if (__native != null) {
        Module1.rgd(__native);
        Module1.aiop(__native);
        _NativeInstance = null;
      }
    }
    /// <summary>
    /// Internal, so only code in this assembly can wrap a pointer this way.
    /// </summary>
    internal unsafe NativeExtPCBase2(global::Extrema_ExtPC* instance, [MarshalAs(UnmanagedType.U1)]bool deleteOnFinalize) {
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
      if((byte)_1==0) {
        // A borrowed object is never deleted. In both cases the pointer is cleared and IsDisposed
        // turns true.
        if (_DeleteOnFinalize) DeleteInstance();
        _NativeInstance = null;
      } else {}
      return;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsDisposed() {
      int _1;
      if(this!=null&&_NativeInstance != null) { _1 = 0; } else { _1 = 1; }
      return (byte)_1!=0;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(Object obj) {
      // Comparison requires obj to be of this runtime type or a subtype; null yields false.
      if(this.GetType().IsInstanceOfType(obj)) {
      GC.KeepAlive(this);
      return ((nint)_NativeInstance==(nint)((NativeExtPCBase2)obj)._NativeInstance)?(byte)1!=0:(byte)0!=0;
      } else {}
      return (byte)0!=0;
    }
    public override unsafe int GetHashCode() {
      return (int)_NativeInstance;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing) {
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
      // Prevents the finalizer from releasing again after explicit disposal.
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }
    ~NativeExtPCBase2() {
      FinalizeInstance();
    }
    public enum InitMode: int {
      Uninitialized,}
    public unsafe NativeExtPCBase2(InitMode init) {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
    }
  }
}
