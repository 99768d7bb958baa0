/*
 * Holds a pointer to a native avf Iterator and ties its lifetime to the managed object. The
 * constructor records the pointer and whether this wrapper owns it. Dispose and the finalizer both
 * route through ReleaseNative, and only an owning wrapper calls DeleteInstance to free the native
 * iterator. Equality and hashing follow the pointer, so two wrappers of one native iterator
 * compare equal.
 */
namespace TELVIBEX.Occt;

using System;
using System.Diagnostics.CodeAnalysis;
using NativeIndexedMapOfHSensitive = global::avf;

public abstract unsafe class NativeIteratorBase4 :
    IDisposable
{
    protected unsafe NativeIndexedMapOfHSensitive.Iterator* _NativeInstance;
    /// <summary>
    /// When false, the wrapper only borrows the pointer: release clears it without freeing the
    /// native object.
    /// </summary>
    protected Boolean _DeleteOnFinalize;
    
    protected virtual void DeleteInstance() 
    {
        var __ptr = _NativeInstance;
        if (__ptr is not null)
        {
            Module1.delete(__ptr, 8u);
            _NativeInstance = default;
        }
    }    
    
    public NativeIteratorBase4(NativeIndexedMapOfHSensitive.Iterator* instance, Boolean deleteOnFinalize)
    {
        _NativeInstance = default;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    private void ReleaseNative()
    {
        // The pointer is cleared even when it is not owned, so a second Dispose, or the finalizer
        // after it, does nothing.
        if (this is not null && this._NativeInstance is not null)
        {
            if (this._DeleteOnFinalize)
            {
                this.DeleteInstance();
            }
            this._NativeInstance = default;
        }
    }

    public Boolean IsDisposed()
    {
        if (this is not null && this._NativeInstance is not null)
        {
            return false;
        }
        return true;
    }

    public override Boolean Equals(Object obj)
    {
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return (this._NativeInstance == ((NativeIteratorBase4)obj)._NativeInstance);
        }
        return false;
    }

    public override Int32 GetHashCode()
    {
        return (Int32)(Int64)this._NativeInstance;
    }

    protected virtual void Dispose(Boolean disposing)
    {
        this.ReleaseNative();
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~NativeIteratorBase4()
    {
        this.Dispose(false);
    }

    protected enum InitMode 
    {
        Uninitialized = 0
    }
}
