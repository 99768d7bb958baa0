/*
 * Keeps a pointer to a native Extrema_ExtPElS object and decides at release time whether to delete
 * it. Construction fixes the pointer and the ownership flag. Dispose, Dispose(bool) and the
 * finalizer all route to ReleaseInstance, which clears the pointer and, for an owned object,
 * deletes it first via DeleteInstance. Equals and GetHashCode compare and hash the pointer
 * address.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  public abstract class NativeExtPElSBase : IDisposable {
    protected unsafe global::Extrema_ExtPElS* _NativeInstance;
    protected bool _DeleteOnFinalize;
    /// <summary>
    /// Makes a single native call on the pointer and then nulls it, so repeated deletion is
    /// avoided.
    /// </summary>
    protected virtual unsafe void DeleteInstance() {
      var __native = (global::Extrema_ExtPElS*)_NativeInstance;
      if (__native != null) {
        Module1.aiop(__native);
        _NativeInstance = null;
      }
    }
    public unsafe NativeExtPElSBase(global::Extrema_ExtPElS* instance, [MarshalAs(UnmanagedType.U1)]bool deleteOnFinalize) {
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
      // Taken only while a pointer is still held, so a second release is a no-op.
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
      return ((nint)_NativeInstance==(nint)((NativeExtPElSBase)obj)._NativeInstance)?(byte)1!=0:(byte)0!=0;
      } else {}
      return (byte)0!=0;
    }
    public override unsafe int GetHashCode() {
      // Equal pointers hash equally, matching Equals; a released wrapper hashes to 0.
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
    ~NativeExtPElSBase() {
      FinalizeInstance();
    }
    public enum InitMode: int {
      Uninitialized,}
    /// <summary>
    /// Starts with no pointer, so IsDisposed is true from the outset.
    /// </summary>
    public unsafe NativeExtPElSBase(InitMode init) {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
    }
  }
}
