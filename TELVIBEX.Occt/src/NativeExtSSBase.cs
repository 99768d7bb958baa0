/*
 * Ties a native Extrema_ExtSS object to a .NET wrapper. The pointer and its ownership flag are set
 * once in the constructor. Dispose, Dispose(bool) and the finalizer all call ReleaseInstance,
 * which deletes owned objects through DeleteInstance and then clears the pointer. Two wrappers
 * compare equal when they hold the same address.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  public abstract class NativeExtSSBase : IDisposable {
    protected unsafe global::Extrema_ExtSS* _NativeInstance;
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// Clears the field after the native calls, so a later release sees null and stops.
    /// </summary>
    protected virtual unsafe void DeleteInstance() {
      var __native = (global::Extrema_ExtSS*)_NativeInstance;
      if (__native != null) {
        Module1.rgq(__native);
        Module1.aiop(__native);
        _NativeInstance = null;
      }
    }
    /// <summary>
    /// The defaults written first are overwritten at once. With deleteOnFinalize false, no release
    /// path ever deletes the native object.
    /// </summary>
    public unsafe NativeExtSSBase(global::Extrema_ExtSS* instance, [MarshalAs(UnmanagedType.U1)]bool deleteOnFinalize) {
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
      if(this.GetType().IsInstanceOfType(obj)) {
      GC.KeepAlive(this);
      // Ownership flags are not compared, so an owning wrapper and a borrowing wrapper of one
      // object are equal.
      return ((nint)_NativeInstance==(nint)((NativeExtSSBase)obj)._NativeInstance)?(byte)1!=0:(byte)0!=0;
      } else {}
      return (byte)0!=0;
    }
    public override unsafe int GetHashCode() {
      // Truncates the address to int; after release it is 0.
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
    ~NativeExtSSBase() {
      FinalizeInstance();
    }
    public enum InitMode: int {
      Uninitialized,}
    public unsafe NativeExtSSBase(InitMode init) {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
    }
  }
}
