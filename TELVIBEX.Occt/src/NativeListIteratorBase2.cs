/*
 * Wraps a pointer to a native avh iterator with a flag saying whether the wrapper owns it or only
 * borrows it. The pointer is released once, through Dispose or the finalizer, and freed only when
 * owned. The constructor taking InitMode builds an empty owning wrapper whose pointer stays null
 * until a subclass assigns it. Equality and hash codes come from the pointer alone.
 */
namespace TELVIBEX.Occt;

using System;
using System.Diagnostics.CodeAnalysis;
using NativeTriangFrustumsIterator = global::avh;

public abstract unsafe class NativeListIteratorBase2 :
    IDisposable
{
    protected unsafe NativeTriangFrustumsIterator* _NativeInstance;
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
    
    public NativeListIteratorBase2(NativeTriangFrustumsIterator* instance, Boolean deleteOnFinalize)
    {
        _NativeInstance = default;
        _DeleteOnFinalize = true;
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    private void ReleaseNative()
    {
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
        // IsInstanceOfType is false for null or for an object of another type, so such arguments
        // compare unequal without a cast.
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return (this._NativeInstance == ((NativeListIteratorBase2)obj)._NativeInstance);
        }
        return false;
    }

    public override Int32 GetHashCode()
    {
        // The pointer is narrowed to its low 32 bits, e.g. 0x1_0000_0010 hashes to 16, so equal
        // pointers always hash alike.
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

    ~NativeListIteratorBase2()
    {
        this.Dispose(false);
    }

    public NativeListIteratorBase2(NativeListIteratorBase2.InitMode init)
    {
        _NativeInstance = default;
        _DeleteOnFinalize = true;
    }

    public enum InitMode 
    {
        Uninitialized = 0
    }
}
