/*
 * Owns or borrows a pointer to a native SelectMgr object and releases it at most once, through
 * Dispose or the finalizer. The native object is deleted only when the ownership flag is set.
 * Equality and hashing compare the wrapped pointer, not the wrapper.
 */
namespace TELVIBEX.Occt;

using System;
using System.Diagnostics.CodeAnalysis;

public abstract unsafe class NativeSelectMgrBase :
    IDisposable
{
    protected unsafe global::SelectMgr* _NativeInstance;
    protected Boolean _DeleteOnFinalize;

    protected virtual void DeleteInstance() 
    {
        var __ptr = _NativeInstance;
        if (__ptr is not null)
        {
            // The pointer is cleared right after deletion, so calling this method again does
            // nothing; subclasses may override it to free the object another way.
            Module1.delete(__ptr, 1u);
            _NativeInstance = default;
        }
    }    
    
    public NativeSelectMgrBase(global::SelectMgr* instance, Boolean deleteOnFinalize)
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
        // A wrapper made with a null pointer or by the InitMode constructor reports disposed from
        // the start.
        return true;
    }

    public override Boolean Equals(Object obj)
    {
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return (this._NativeInstance == ((NativeSelectMgrBase)obj)._NativeInstance);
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

    ~NativeSelectMgrBase()
    {
        // This base ignores the disposing flag, so the finalizer and Dispose free the native
        // object the same way.
        this.Dispose(false);
    }

    public NativeSelectMgrBase(NativeSelectMgrBase.InitMode init)
    {
        _NativeInstance = default;
        _DeleteOnFinalize = true;
    }

    public enum InitMode 
    {
        Uninitialized = 0
    }
}
