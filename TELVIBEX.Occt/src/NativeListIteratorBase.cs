/*
 * Lifetime base for Graphic3d_ShaderAttributeList.Iterator. It holds the native iterator pointer
 * that More and IsEqual read, frees it through DeleteInstance when owned, and clears it on Dispose
 * or finalization. Because ReleaseNativeInstance nulls the pointer, IsDisposed then turns true and
 * the nested iterator's reads must not run afterwards.
 */
using System;

namespace TELVIBEX.Occt;

public abstract unsafe class NativeListIteratorBase : IDisposable
{
    protected NativeShaderAttributeList.Iterator* _NativeInstance;
    protected bool _DeleteOnFinalize = true;

    protected virtual void DeleteInstance()
    {
        var instance = _NativeInstance;
        if (instance != null)
        {
            // The pointer is nulled right after the free, so neither the release path nor a later
            // call deletes it again.
            NativeMethods.delete(instance, 8u);
            _NativeInstance = null;
        }
    }

    public NativeListIteratorBase(NativeShaderAttributeList.Iterator* instance, bool deleteOnFinalize)
    {
        _NativeInstance = instance;
        _DeleteOnFinalize = deleteOnFinalize;
    }

    public NativeListIteratorBase(InitMode init)
    {
    }

    ~NativeListIteratorBase()
    {
        Dispose(false);
    }

    private void ReleaseNativeInstance()
    {
        if (_NativeInstance != null)
        {
            if (_DeleteOnFinalize)
            {
                DeleteInstance();
            }
            _NativeInstance = null;
        }
    }

    public bool IsDisposed()
    {
        return _NativeInstance == null;
    }

    public override bool Equals(object obj)
    {
        if (GetType().IsInstanceOfType(obj))
        {
            GC.KeepAlive(this);
            return _NativeInstance == ((NativeListIteratorBase)obj)._NativeInstance;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // Drops the high half of a 64-bit pointer, so unrelated wrappers can collide, but equal
        // wrappers still hash alike.
        return (int)(nint)_NativeInstance;
    }

    protected virtual void Dispose(bool disposing)
    {
        ReleaseNativeInstance();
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
