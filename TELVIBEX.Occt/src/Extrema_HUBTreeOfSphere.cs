/*
 * Holds a TreeNative pointer in a disposable base with an ownership flag, and exposes it through
 * the sealed Extrema_HUBTreeOfSphere. Releasing an owned handle runs two Module1 calls in
 * DeleteInstance. After either path the field is null.
 */
using System;

namespace TELVIBEX.Occt;
public abstract unsafe class TreeHandleBase : IDisposable
{

    protected TreeNative* _NativeInstance;
    protected bool _DeleteOnFinalize;

    public TreeHandleBase(TreeNative* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public TreeHandleBase(InitMode init)
    {
        _NativeInstance = null;
        _DeleteOnFinalize = true;
    }

    ~TreeHandleBase()
    {
        Dispose(false);
    }

    protected virtual void DeleteInstance()
    {
        TreeNative* nativePtr = _NativeInstance;
        if (nativePtr != null)
        {
            // The pointer is cast to opencascade.alc* for Module1.mdg, then passed with 4u to
            // Module1.delete. Both steps run only for an owned, non-null pointer.
            Module1.mdg((opencascade.alc*)nativePtr);
            Module1.delete(nativePtr, 4u);
            _NativeInstance = null;
        }
    }

    private void ReleaseNative()
    {
        if (_NativeInstance != null)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            // The field is cleared even when the handle does not own the pointer, so IsDisposed
            // reports true afterwards and the borrowed native object is never touched again.
            _NativeInstance = null;
        }
    }

    public bool IsDisposed()
    {
        // Returns true both after release and for a handle built with InitMode that never received
        // a pointer.
        return _NativeInstance == null;
    }

    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((TreeHandleBase)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return (int)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        ReleaseNative();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    public enum InitMode
    {
        Uninitialized = 0,
    }
}

public unsafe sealed class Extrema_HUBTreeOfSphere : TreeHandleBase
{

    /// <summary>
    /// Borrowing form: the native tree outlives this wrapper unless the two-argument constructor
    /// passes true.
    /// </summary>
    public Extrema_HUBTreeOfSphere(TreeNative* nativeInstance) : base(nativeInstance, false)
    {
    }

    public Extrema_HUBTreeOfSphere(TreeNative* nativeInstance, bool deleteOnFinalize) : base(nativeInstance, deleteOnFinalize)
    {
    }

    public TreeNative* NativeInstance
    {
        get
        {
            return _NativeInstance;
        }
    }

}
