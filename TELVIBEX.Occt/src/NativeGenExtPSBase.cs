/*
 * Owns or borrows a native Extrema_GenExtPS object for the derived wrapper, holding its pointer
 * and an ownership flag. Every release path (Dispose, Dispose(bool) or the finalizer) reaches
 * ReleaseInstance. ReleaseInstance deletes the native object through DeleteInstance only when it
 * is owned, then nulls the pointer. Equals and GetHashCode work on that address.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
namespace TELVIBEX.Occt{
  public abstract class NativeGenExtPSBase : IDisposable {
    protected unsafe global::Extrema_GenExtPS* _NativeInstance;
    protected bool _DeleteOnFinalize;
    protected virtual unsafe void DeleteInstance() {
      var __native = (global::Extrema_GenExtPS*)_NativeInstance;
      if (__native != null) {
        Module1.akwj(__native);
        Module1.aiop(__native);
        _NativeInstance = null;
      }
    }
    public unsafe NativeGenExtPSBase(global::Extrema_GenExtPS* instance, [MarshalAs(UnmanagedType.U1)]bool deleteOnFinalize) {
      _NativeInstance = null;
      _DeleteOnFinalize = true;
      _NativeInstance = instance;
      _DeleteOnFinalize = deleteOnFinalize;
    }
    /// <summary>
    /// Runs only if Dispose was not called first, since Dispose suppresses finalization.
    /// </summary>
    ~NativeGenExtPSBase() {
      FinalizeInstance();
    }
    private void FinalizeInstance() {
      ReleaseInstance();
    }
    private unsafe void ReleaseInstance() {
      int _1;
      if(this!=null&&_NativeInstance != null) { _1 = 0; } else { _1 = 1; }
      // Taken only while a pointer remains, so release happens at most once per wrapper.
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
      // Requires obj to be this runtime type or a subtype; anything else, including null, gives
      // false.
      if(this.GetType().IsInstanceOfType(obj)) {
      GC.KeepAlive(this);
      return ((nint)_NativeInstance==(nint)((NativeGenExtPSBase)obj)._NativeInstance)?(byte)1!=0:(byte)0!=0;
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
      GC.SuppressFinalize(this);
      // Keeps the wrapper reachable until disposal has returned.
      GC.KeepAlive(this);
    }
    public enum InitMode: int {
      Uninitialized,}
    public unsafe NativeGenExtPSBase(InitMode init) {
      // No pointer is held yet, so IsDisposed reports true.
      _NativeInstance = null;
      _DeleteOnFinalize = true;
    }
  }
}
