/*
 * Base wrapper for a native avf map pointer, with an ownership flag that decides whether releasing
 * the wrapper also frees the native map. Release happens once: Dispose suppresses finalization,
 * and both Dispose and the finalizer clear the pointer so later calls find null. Wrappers compare
 * equal and hash alike when they hold the same pointer.
 */
namespace TELVIBEX.Occt;

using System;
using System.Diagnostics.CodeAnalysis;
using NativeIndexedMapOfHSensitive = global::avf;

public abstract unsafe partial class NativeObjectBase7 :
    IDisposable
{
    protected unsafe NativeIndexedMapOfHSensitive* _NativeInstance;
    /// <summary>
    /// Set from the constructor argument. It is true for the InitMode constructor and false when
    /// the native map belongs to someone else.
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

    public NativeObjectBase7(NativeIndexedMapOfHSensitive* instance, Boolean deleteOnFinalize)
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
        // Reports true for a null pointer, which also covers wrappers built through the InitMode
        // constructor before a pointer is set.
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
            return (this._NativeInstance == ((NativeObjectBase7)obj)._NativeInstance);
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
        // SuppressFinalize after an explicit release keeps the finalizer from running a second,
        // redundant release.
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~NativeObjectBase7()
    {
        this.Dispose(false);
    }

    public NativeObjectBase7(NativeObjectBase7.InitMode init)
    {
        _NativeInstance = default;
        _DeleteOnFinalize = true;
    }

    public enum InitMode 
    {
        Uninitialized = 0
    }
}
