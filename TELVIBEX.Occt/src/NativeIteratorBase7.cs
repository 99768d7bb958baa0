/*
 * Provides an abstract disposable base that holds a pointer to a native container iterator,
 * deletes it on Dispose or finalization only when constructed as its owner, and compares instances
 * by pointer.
 */
using System;

namespace TELVIBEX.Occt {
  public abstract unsafe class NativeIteratorBase7 : IDisposable {
    protected NativeContainer.Iterator* _NativeInstance;
    protected virtual void DeleteInstance() {
      NativeContainer.Iterator* instance = (NativeContainer.Iterator*)this._NativeInstance;
      if (instance != null) {
        // Passes 8 with the pointer and clears the field so a second call does nothing.
        Module1.delete(instance, 8U);
        this._NativeInstance = null;
      }
    }

    protected bool _DeleteOnFinalize;
    protected enum InitMode {
      Uninitialized = 0,
    }

    /// <summary>
    /// deleteOnFinalize chooses ownership: true makes Dispose or the finalizer delete the iterator,
    /// false leaves it to whoever created it.
    /// </summary>
    public NativeIteratorBase7(NativeContainer.Iterator* instance, bool deleteOnFinalize) {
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
    /// Equal only when obj has this runtime type or a derived one and wraps the same iterator
    /// pointer.
    /// </summary>
    public override bool Equals(object obj) {
      if (this.GetType().IsInstanceOfType(obj)) {
        GC.KeepAlive(this);
        return (this._NativeInstance == ((NativeIteratorBase7)obj)._NativeInstance);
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

    ~NativeIteratorBase7() {
      Dispose(false);
    }

    public void Dispose() {
      this.Dispose(true);
      GC.SuppressFinalize(this);
      GC.KeepAlive(this);
    }
  }
}
