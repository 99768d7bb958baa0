/*
 * Two abstract bases share one lifetime scheme: NativeMapBase4 holds an avg map pointer and
 * NativeMapIteratorBase4 an avg Iterator pointer. Each keeps a flag saying whether the wrapper
 * owns that pointer. Dispose and the finalizer both go through ReleaseNative, which frees the
 * native object only when owned and always clears the pointer, so release happens once. Each base
 * compares and hashes wrappers by pointer, and offers an InitMode constructor that leaves the
 * pointer null.
 */
namespace TELVIBEX.Occt;

using System;
using System.Diagnostics.CodeAnalysis;
using NativeMapOfOwners = global::avg;

public abstract unsafe partial class NativeMapBase4 :
    IDisposable
{
    protected unsafe NativeMapOfOwners* _NativeInstance;
    /// <summary>
    /// True means releasing the wrapper frees the native map; false means the map is only borrowed.
    /// </summary>
    protected Boolean _DeleteOnFinalize;

    /// <summary>
    /// Frees the native block and clears the pointer, so a repeat call finds null and does nothing.
    /// </summary>
    protected virtual unsafe void DeleteInstance()
    {
        var __ptr = _NativeInstance;
        if (__ptr != null)
        {
            global::Module1.delete(__ptr);
            _NativeInstance = null;
        }
    }

    public NativeMapBase4(NativeMapOfOwners* instance, Boolean deleteOnFinalize)
    {
        _NativeInstance = default;
        // The arguments overwrite these defaults at once; a null instance leaves the wrapper
        // already reporting disposed.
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
        if (this.GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            // The cast cannot fail here: IsInstanceOfType has confirmed that obj is of this
            // runtime type or derived from it.
            return (this._NativeInstance == ((NativeMapBase4)obj)._NativeInstance);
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

    ~NativeMapBase4()
    {
        // Runs only when Dispose was never called, since Dispose suppresses finalization.
        this.Dispose(false);
    }

    public NativeMapBase4(NativeMapBase4.InitMode init)
    {
        _NativeInstance = default;
        _DeleteOnFinalize = true;
    }

    public enum InitMode 
    {
        Uninitialized = 0
    }
}

public abstract unsafe class NativeMapIteratorBase4 :
    IDisposable
{
    protected unsafe NativeMapOfOwners.Iterator* _NativeInstance;
    protected Boolean _DeleteOnFinalize;
    
    protected virtual void DeleteInstance() 
    {
        var __ptr = _NativeInstance;
        if (__ptr is not null)
        {
            // The pointer is nulled right after deletion, so a repeated call does nothing.
            Module1.delete(__ptr, 16u);
            _NativeInstance = default;
        }
    }    
    
    public NativeMapIteratorBase4(NativeMapOfOwners.Iterator* instance, Boolean deleteOnFinalize)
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
            // Cleared whether or not it was owned, so later IsDisposed calls report true.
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
            return (this._NativeInstance == ((NativeMapIteratorBase4)obj)._NativeInstance);
        }
        return false;
    }

    public override Int32 GetHashCode()
    {
        // Only the low 32 bits of the pointer survive, e.g. 0x2_0000_0040 becomes 64; equal
        // pointers still hash alike.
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

    ~NativeMapIteratorBase4()
    {
        this.Dispose(false);
    }

    public NativeMapIteratorBase4(NativeMapIteratorBase4.InitMode init)
    {
        // With no pointer, the wrapper reports disposed until a subclass stores one.
        _NativeInstance = default;
        _DeleteOnFinalize = true;
    }

    public enum InitMode 
    {
        Uninitialized = 0
    }
}
