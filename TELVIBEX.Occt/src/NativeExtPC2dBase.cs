/*
 * Holds a pointer to a native Extrema_ExtPC2d object plus an ownership flag for the derived
 * wrapper. Dispose, Dispose(bool) and the finalizer all end in ReleaseInstance. ReleaseInstance
 * deletes the native object through DeleteInstance only when the object is owned, and it always
 * clears the pointer. Equality and hashing use the pointer address.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  public abstract class NativeExtPC2dBase : IDisposable {
    protected unsafe global::Extrema_ExtPC2d* _NativeInstance;
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// Nulls the field after the two native calls, so the object cannot be deleted twice.
    /// </summary>
    protected virtual unsafe void DeleteInstance() {
      var __native = (global::Extrema_ExtPC2d*)_NativeInstance;
      if (__native != null) {
        Module1.jos(__native);
        Module1.aiop(__native);
        _NativeInstance = null;
      }
    }
    public unsafe NativeExtPC2dBase(global::Extrema_ExtPC2d* instance, [MarshalAs(UnmanagedType.U1)]bool deleteOnFinalize) {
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
      // _1 is 0 only while a pointer is held, so releasing an already released wrapper does
      // nothing.
      if(this!=null&&_NativeInstance != null) { _1 = 0; } else { _1 = 1; }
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
      return (byte)_1!=0;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public override unsafe bool Equals(Object obj) {
      // A null obj fails the type test and gives false. Wrappers of the same native address are
      // equal regardless of ownership.
      if(this.GetType().IsInstanceOfType(obj)) {
      GC.KeepAlive(this);
      return ((nint)_NativeInstance==(nint)((NativeExtPC2dBase)obj)._NativeInstance)?(byte)1!=0:(byte)0!=0;
      } else {}
      return (byte)0!=0;
    }
    public override unsafe int GetHashCode() {
      // The address is truncated to int; after release it is 0.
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
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }
    ~NativeExtPC2dBase() {
      FinalizeInstance();
    }
    public enum InitMode: int {
      Uninitialized,}
    /// <summary>
    /// Leaves the pointer null, so IsDisposed reports true until one is assigned.
    /// </summary>
    public unsafe NativeExtPC2dBase(InitMode init) {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
    }
  }
}
